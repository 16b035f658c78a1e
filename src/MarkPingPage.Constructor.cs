/*
 * Creates the page and loads its XAML-defined content.
 */
namespace SyneVan;

public partial class MarkPingPage : ContentPage
{
    public MarkPingPage()
    {
        // Named controls are null until this runs.
        InitializeComponent();
    }
}
