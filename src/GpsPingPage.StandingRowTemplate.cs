using Microsoft.Maui.Storage;

namespace SyneVan;

public partial class GpsPingPage : ContentPage
{
    /// <summary>
    /// Each standing row is a two-column grid: the row text takes the remaining width and the gap text
    /// sizes to its content, so long text never pushes the gap off screen.
    /// </summary>
    static DataTemplate CreateStandingRowTemplate() => new(() =>
    {
        var textLabel = new Label
        {
            VerticalOptions = LayoutOptions.Center,
        };
        Grid.SetColumn(textLabel, 0);
        textLabel.SetBinding(Label.TextProperty, new Binding("Text"));

        var gapLabel = new Label
        {
            FontFamily = "OpenSansSemibold",
            VerticalOptions = LayoutOptions.Center,
        };
        Grid.SetColumn(gapLabel, 1);
        // Binds to GapText on the item, so every standing row must expose both Text and GapText.
        gapLabel.SetBinding(Label.TextProperty, new Binding("GapText"));

        return new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = GridLength.Auto },
            },
            Padding = new Thickness(10, 6),

            Children =
            {
                textLabel,
                gapLabel,
            },
        };
    });
}
