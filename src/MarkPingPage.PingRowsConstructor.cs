/*
 * Builds the page by loading its markup-defined layout when constructed.
 */
namespace SyneVan;

public partial class MarkPingPage : ContentPage
{
    public MarkPingPage()
    {
        // Named elements from the markup exist only after this call.
        InitializeComponent();
    }
}
