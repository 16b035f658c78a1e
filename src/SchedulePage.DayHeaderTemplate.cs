/*
 * Builds the group-header template for the schedule list; the factory runs once per header, so
 * each header gets its own row holding an icon and a label bound to the group's Day value.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace SyneVan;

public partial class SchedulePage : ContentPage
{
    // Group header for the schedule list: calendar icon beside the day label.
    private static DataTemplate CreateDayHeaderTemplate() => new DataTemplate(() =>
    {
        var header = new HorizontalStackLayout
        {
            Spacing = 8,
            Margin = new Thickness(16, 16, 16, 6),
        };

        var icon = new IconView();
        icon.SetValue(IconView.IconProperty, MenuIcon.Calendar);
        icon.SetValue(IconView.SizeProperty, 18d);
        icon.SetValue(IconView.TintProperty, "BrandTeal");
        icon.VerticalOptions = LayoutOptions.Center;
        header.Children.Add(icon);

        var dayLabel = new Label
        {
            VerticalOptions = LayoutOptions.Center,
        };
        // The "Day" path resolves against whatever object the header is bound to.
        dayLabel.SetBinding(Label.TextProperty, "Day");
        // A dynamic resource reapplies the style whenever the "SectionHeader" resource entry
        // changes at runtime.
        dayLabel.SetDynamicResource(VisualElement.StyleProperty, "SectionHeader");
        header.Children.Add(dayLabel);

        return header;
    });
}
