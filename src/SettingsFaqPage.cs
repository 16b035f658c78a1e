using Microsoft.Maui.Controls;
using System;

namespace SyneVan
{
    [global::Microsoft.Maui.Controls.Xaml.XamlFilePathAttribute("SettingsFaqPage.xaml")]
    public partial class SettingsFaqPage : ContentPage
    {
        [System.CodeDom.Compiler.GeneratedCode("Microsoft.Maui.Controls.SourceGen", "1.0.0.0")]
        private global::Microsoft.Maui.Controls.Frame GarminFaqCard;

        public SettingsFaqPage()
        {
            InitializeComponent();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            DeviceWords.ApplyTo(this);

            // The watch help card is hidden when the user has no watch.
            try
            {
                GarminFaqCard.IsVisible = !AppSettings.MyWatchIsNone;
            }
            catch (Exception ex)
            {
                GarminFaqCard.IsVisible = true;
                CrashLog.Record("FAQ watch card", ex);
            }
        }
    }
}
