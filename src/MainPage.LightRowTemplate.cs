/*
 * Builds the row template for a list of lights. Each row is a three-column grid bound to the
 * item's Name, Light and Distance. Name takes the spare width and truncates, and the other two
 * columns size to their content. Fonts and styles are looked up by key, checking the page before
 * the application.
 */
namespace SyneVan;

public partial class MainPage : ContentPage
{
    private DataTemplate CreateLightRowTemplate()
    {
        // The factory runs for each row created, so the resource lookups repeat per row.
        return new DataTemplate(() =>
        {
            var grid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Auto)
                },
                ColumnSpacing = 10
            };

            var nameLabel = new Label
            {
                VerticalOptions = LayoutOptions.Center,
                LineBreakMode = LineBreakMode.TailTruncation
            };
            nameLabel.SetBinding(Label.TextProperty, new Binding("Name"));
            grid.Add(nameLabel, 0);

            var lightLabel = new Label
            {
                FontFamily = "OpenSansSemibold",
                FontSize = (double)FindTemplateResource("FontSizeCompact"),
                VerticalOptions = LayoutOptions.Center
            };
            lightLabel.SetBinding(Label.TextProperty, new Binding("Light"));
            // As a dynamic resource, the color follows later changes to BrandAqua, unlike the font
            // sizes, which are read once.
            lightLabel.SetDynamicResource(Label.TextColorProperty, "BrandAqua");
            grid.Add(lightLabel, 1);

            var distanceLabel = new Label
            {
                Style = (Style)FindTemplateResource("Caption"),
                FontSize = (double)FindTemplateResource("FontSizeMicro"),
                VerticalOptions = LayoutOptions.Center
            };
            distanceLabel.SetBinding(Label.TextProperty, new Binding("Distance"));
            grid.Add(distanceLabel, 2);

            return grid;
        });
    }

    private object FindTemplateResource(string key)
    {
        // A page resource overrides an application resource with the same key. If neither has the
        // key, the application indexer throws.
        if (Resources.TryGetValue(key, out var value))
            return value;
        return Application.Current!.Resources[key];
    }
}
