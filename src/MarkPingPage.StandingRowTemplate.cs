namespace SyneVan;

public partial class MarkPingPage : ContentPage
{
    /// <summary>A list row: the item's text on the left, its delta on the right in the semibold face.</summary>
    static DataTemplate StandingRowTemplate() => new(() =>
    {
        var text = new Label { VerticalOptions = LayoutOptions.Center };
        Grid.SetColumn(text, 0);
        text.SetBinding(Label.TextProperty, "Text");

        // The "OpenSansSemibold" alias must match the one registered in MauiProgram, or the label
        // won't get the semibold face.
        var delta = new Label { FontFamily = "OpenSansSemibold", VerticalOptions = LayoutOptions.Center };
        Grid.SetColumn(delta, 1);
        delta.SetBinding(Label.TextProperty, "DeltaText");

        // The star column takes the leftover width, so the auto-sized delta column keeps its
        // natural width at the right edge.
        var row = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
            Padding = new Thickness(10, 6),
        };
        row.Children.Add(text);
        row.Children.Add(delta);
        return row;
    });
}
