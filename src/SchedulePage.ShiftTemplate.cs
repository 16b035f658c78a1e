/*
 * Builds the item template for the schedule's shift rows, where every item becomes a padded row
 * holding a bordered, tappable card. Data triggers restyle the card from the item's IsNow and
 * IsPast flags. Inside the card, a four-column grid lays out a colored part bar, a part icon, the
 * time and crew text, and an optional tag badge, all bound to item properties. Named styles and
 * sizes come from LookupResource, which searches the page's resources before the application's.
 */
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Controls.Shapes;

namespace SyneVan;

public partial class SchedulePage : ContentPage
{
    private DataTemplate CreateShiftTemplate() => new DataTemplate(() =>
    {
        var row = new Grid
        {
            Padding = new Thickness(16, 4, 16, 4)
        };

        var card = new Border
        {
            StrokeThickness = 1
        };

        // The DynamicResource values keep the amber stroke and alternate surface in step with
        // resource changes, and the setters are undone when IsNow turns false.
        var nowTrigger = new DataTrigger(typeof(Border))
        {
            Binding = new Binding("IsNow"),
            Value = true
        };
        nowTrigger.Setters.Add(new Setter
        {
            Property = Border.StrokeProperty,
            Value = new DynamicResource("BrandAmber")
        });
        nowTrigger.Setters.Add(new Setter
        {
            Property = VisualElement.BackgroundColorProperty,
            Value = new DynamicResource("BrandSurfaceAlt")
        });
        card.Triggers.Add(nowTrigger);

        // Past shifts are only dimmed to 55% opacity, so they stay visible and can still be
        // tapped.
        var pastTrigger = new DataTrigger(typeof(Border))
        {
            Binding = new Binding("IsPast"),
            Value = true
        };
        pastTrigger.Setters.Add(new Setter
        {
            Property = VisualElement.OpacityProperty,
            Value = 0.55
        });
        card.Triggers.Add(pastTrigger);

        // A new recognizer is made for each row the template creates, and every one of them goes
        // to the same OnShiftTapped handler.
        var tap = new TapGestureRecognizer();
        tap.Tapped += OnShiftTapped;
        card.GestureRecognizers.Add(tap);

        // The Auto columns size to the bar, icon and tag, while the Star column gives the
        // remaining width to the details, so long crew lists wrap there.
        var content = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            },
            Padding = new Thickness(8, 10, 14, 10),
            ColumnSpacing = 10
        };

        var partBar = new Border
        {
            WidthRequest = 5,
            StrokeThickness = 0,
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(3) },
            VerticalOptions = LayoutOptions.Fill
        };
        partBar.SetBinding(VisualElement.BackgroundColorProperty, new Binding("PartColor"));
        Grid.SetColumn(partBar, 0);
        content.Children.Add(partBar);

        var partIcon = new IconView();
        Grid.SetColumn(partIcon, 1);
        partIcon.SetBinding(IconView.IconProperty, new Binding("PartIcon"));
        partIcon.SetBinding(IconView.TintProperty, new Binding("PartTintKey"));
        partIcon.SetValue(IconView.SizeProperty, 22d);
        partIcon.VerticalOptions = LayoutOptions.Center;
        content.Children.Add(partIcon);

        var details = new VerticalStackLayout
        {
            Spacing = 2,
            VerticalOptions = LayoutOptions.Center
        };
        Grid.SetColumn(details, 2);

        var timeLabel = new Label();
        timeLabel.SetBinding(Label.TextProperty, new Binding("TimeRange"));
        // If the key isn't found, the cast yields null and the label keeps its default look.
        timeLabel.Style = LookupResource("TimeLabel") as Style;
        details.Children.Add(timeLabel);

        var crewLabel = new Label
        {
            LineBreakMode = LineBreakMode.WordWrap
        };
        crewLabel.SetBinding(Label.TextProperty, new Binding("CrewNames"));
        details.Children.Add(crewLabel);

        content.Children.Add(details);

        var tag = new Border
        {
            StrokeThickness = 0,
            Padding = new Thickness(8, 3),
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(8) },
            VerticalOptions = LayoutOptions.Center
        };
        Grid.SetColumn(tag, 3);
        // The badge is shown only when HasTag is true; otherwise it is hidden.
        tag.SetBinding(VisualElement.IsVisibleProperty, new Binding("HasTag"));
        tag.SetBinding(VisualElement.BackgroundColorProperty, new Binding("NowTagBg"));

        var tagLabel = new Label
        {
            FontFamily = "OpenSansSemibold"
        };
        tagLabel.SetBinding(Label.TextProperty, new Binding("NowTag"));
        tagLabel.SetBinding(Label.TextColorProperty, new Binding("NowTagColor"));
        // The pattern match applies the size only when the resource is a double; any other value
        // or a missing key leaves the default font size.
        if (LookupResource("FontSizeMicro") is double microSize)
            tagLabel.FontSize = microSize;
        tag.Content = tagLabel;

        content.Children.Add(tag);

        card.Content = content;
        row.Children.Add(card);
        return row;
    });

    /// <summary>
    /// Page resources are checked first, so a page key overrides an application key with the same
    /// name; null comes back when neither has it.
    /// </summary>
    private object? LookupResource(string key)
    {
        if (Resources.TryGetValue(key, out var value))
            return value;
        // Comparing with true turns the nullable result into false when Application.Current is
        // null, so the lookup falls through to null.
        if (Application.Current?.Resources.TryGetValue(key, out value) == true)
            return value;
        return null;
    }
}
