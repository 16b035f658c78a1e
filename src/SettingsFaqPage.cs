using Microsoft.Maui.Controls;
using System;

namespace SyneVan
{
    public partial class SettingsFaqPage : ContentPage
    {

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
