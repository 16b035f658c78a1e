/*
 * Builds the row layout for one planet item: a three-column grid whose labels bind to Name, When
 * and LookHint on each row's binding context. The hint column's style and font size come from
 * FindResource, which checks the page's resources before the application's.
 */
namespace SyneVan;

public partial class MainPage : ContentPage
{
    private DataTemplate CreatePlanetRowTemplate()
    {
        return new DataTemplate(() =>
        {
            // The name column is fixed at 76 units, the middle column takes the remaining width,
            // and the last column sizes to its hint text.
            var row = new Grid
            {
                ColumnDefinitions = new ColumnDefinitionCollection
                {
                    new ColumnDefinition(76),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto)
                },
                ColumnSpacing = 8
            };

            var nameLabel = new Label
            {
                FontFamily = "OpenSansSemibold",
                VerticalOptions = LayoutOptions.Center
            };
            Grid.SetColumn(nameLabel, 0);
            nameLabel.SetBinding(Label.TextProperty, new Binding("Name"));
            // A dynamic resource lets the color follow any runtime replacement of "BrandAmber".
            nameLabel.SetDynamicResource(Label.TextColorProperty, "BrandAmber");
            row.Children.Add(nameLabel);

            var whenLabel = new Label
            {
                VerticalOptions = LayoutOptions.Center
            };
            Grid.SetColumn(whenLabel, 1);
            whenLabel.SetBinding(Label.TextProperty, new Binding("When"));
            row.Children.Add(whenLabel);

            var hintLabel = new Label
            {
                VerticalOptions = LayoutOptions.Center,
                Style = (Style)FindResource("Caption"),
                FontSize = (double)FindResource("FontSizeMicro")
            };
            Grid.SetColumn(hintLabel, 2);
            hintLabel.SetBinding(Label.TextProperty, new Binding("LookHint"));
            row.Children.Add(hintLabel);

            return row;
        });
    }

    private object FindResource(string key)
    {
        if (Resources.TryGetValue(key, out var value))
            return value;
        // The indexer throws when neither dictionary contains the key.
        return Application.Current!.Resources[key];
    }
}
