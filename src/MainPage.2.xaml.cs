
namespace SyneVan;

public partial class MainPage : ContentPage
{
    /// <summary>
    /// The constructor only loads the XAML layout.
    /// </summary>
    public MainPage()
    {
        InitializeComponent();
    }
}
