/*
 * Builds one boat row in code rather than XAML, binding the Name, StatusText, GapText, InkColor
 * and RowBg properties of whatever object becomes the row's binding context. All three labels
 * share InkColor, so one value tints the whole row's text. Taps go to OnPingBoatTapped.
 */
using Microsoft.Maui.Controls.Shapes;

namespace SyneVan;

public partial class GpsPingPage : ContentPage
{
    /// <summary>Build a 2-column grid: name + status (left) and gap (right), colored by ink.</summary>
    private View BuildBoatRowView()
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection
            {
                new(GridLength.Star),
                new(GridLength.Auto),
            },
        };

        // With no column set, this stack lands in column 0, the Star column, and shows the name
        // above the status.
        var leftStack = new VerticalStackLayout { Spacing = 0 };
        var nameLabel = new Label { FontFamily = "OpenSansSemibold" };
        nameLabel.SetBinding(Label.TextProperty, "Name");
        nameLabel.SetBinding(Label.TextColorProperty, "InkColor");
        leftStack.Add(nameLabel);
        // The Caption style is read once, when the row is built, from the application resources.
        var statusLabel = new Label
        {
            Style = (Style)Microsoft.Maui.Controls.Application.Current!.Resources["Caption"],
            LineBreakMode = LineBreakMode.WordWrap,
        };
        statusLabel.SetBinding(Label.TextProperty, "StatusText");
        statusLabel.SetBinding(Label.TextColorProperty, "InkColor");
        leftStack.Add(statusLabel);
        grid.Add(leftStack);

        var rightLabel = new Label
        {
            FontFamily = "OpenSansSemibold",
            VerticalOptions = LayoutOptions.Center,
        };
        // Column 1 is Auto, so the gap keeps its own width and the status text wraps in the space
        // left over.
        Grid.SetColumn(rightLabel, 1);
        rightLabel.SetBinding(Label.TextProperty, "GapText");
        rightLabel.SetBinding(Label.TextColorProperty, "InkColor");
        grid.Add(rightLabel);

        // Tap any row to open the boat.
        var tap = new TapGestureRecognizer();
        tap.Tapped += OnPingBoatTapped;

        var border = new Border
        {
            StrokeThickness = 1,
            Padding = new Thickness(10, 8),
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(10) },
            GestureRecognizers = { tap },
            Content = grid,
        };
        // A dynamic resource, unlike the Caption lookup, so the stroke follows later changes to
        // BrandStroke.
        border.SetDynamicResource(Border.StrokeProperty, "BrandStroke");
        border.SetBinding(VisualElement.BackgroundColorProperty, "RowBg");
        return border;
    }
}
