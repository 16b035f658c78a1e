/*
 * Constructs the ping page, loading its XAML-declared layout before any use.
 */
using SyneVan.Services;

namespace SyneVan;

public partial class GpsPingPage : ContentPage
{
    public GpsPingPage()
    {
        InitializeComponent();
    }
}
