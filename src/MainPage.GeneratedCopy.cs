#pragma warning disable 1591

namespace SyneVan
{
    [global::Microsoft.Maui.Controls.Xaml.XamlFilePathAttribute("MainPage.xaml")]
    public partial class MainPage : global::Microsoft.Maui.Controls.ContentPage
    {
    }
}
