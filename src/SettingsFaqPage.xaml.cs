/*
 * Code-behind for a page with no logic beyond loading its XAML.
 */
namespace SyneVan;

// FAQ: plain-English answers.
public partial class SettingsFaqPage : ContentPage
{
    public SettingsFaqPage()
    {
        // Builds the controls declared in the matching XAML markup.
        InitializeComponent();
    }
}
