/*
 * Builds, in code, a row view showing a helmsman's running total: a grid of labels bound to Name,
 * Total, Since and IsCurrent on whatever binding context the host gives the row. ApplyCaptionStyle
 * gives the two small caption labels a shared look.
 */
using System.Collections.ObjectModel;
using Microsoft.Maui.Controls.Shapes;

namespace SyneVan;

public partial class HelmTrackerPage : ContentPage
{
    private View CreateTotalRow()
    {
        // Column 0 stretches and column 1 sizes to its content, so the total and the since text
        // stay flush right. The rows hold the caption, then name with total, then since.
        var grid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
            },
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
            },
        };

        var currentCaption = new Label { Text = "Current helmsman" };
        // The path resolves against the row's inherited BindingContext, so the caption appears
        // only while IsCurrent is true.
        currentCaption.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsCurrent"));
        ApplyCaptionStyle(currentCaption);
        grid.Add(currentCaption, 0, 0);

        var nameLabel = new Label { VerticalOptions = LayoutOptions.Center };
        nameLabel.SetBinding(Label.TextProperty, new Binding("Name"));
        grid.Add(nameLabel, 0, 1);

        var totalLabel = new Label
        {
            FontFamily = "OpenSansSemibold",
            HorizontalOptions = LayoutOptions.End,
            VerticalOptions = LayoutOptions.Center,
        };
        totalLabel.SetBinding(Label.TextProperty, new Binding("Total"));
        // A dynamic resource, unlike a one-time lookup, updates the colour if the BrandAqua entry
        // is replaced later.
        totalLabel.SetDynamicResource(Label.TextColorProperty, "BrandAqua");
        grid.Add(totalLabel, 1, 1);

        var sinceLabel = new Label();
        sinceLabel.SetBinding(Label.TextProperty, new Binding("Since"));
        // This shares the caption's IsCurrent binding, so both extra lines show or hide together.
        sinceLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsCurrent"));
        ApplyCaptionStyle(sinceLabel);
        sinceLabel.HorizontalOptions = LayoutOptions.End;
        grid.Add(sinceLabel, 1, 2);

        return grid;
    }

    private void ApplyCaptionStyle(Label label)
    {
        // Each lookup is optional: a missing resource, or one of another type, fails the pattern
        // match and leaves the label's default.
        if (FindResource("Caption") is Style style)
            label.Style = style;
        if (FindResource("FontSizeMicro") is double size)
            label.FontSize = size;
    }
}
