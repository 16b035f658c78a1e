/*
 * Builds the row template for a list whose rows show a bound Name on the left and a compact "Bring
 * back" button on the right wired to OnBringBackClicked. The button's style and font size are
 * looked up on the page first, then in the application resources.
 */
namespace SyneVan;

public partial class SeasickLogPage
{
    DataTemplate CreateBringBackItemTemplate()
    {
        // The factory runs once for each row, so every row gets its own grid, label and button.
        return new DataTemplate(() =>
        {
            // The star column takes the leftover width, so long names shrink before the auto-sized
            // button does.
            var grid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto)
                },
                ColumnSpacing = 8
            };

            var nameLabel = new Label
            {
                VerticalOptions = LayoutOptions.Center
            };
            Grid.SetColumn(nameLabel, 0);
            nameLabel.SetBinding(Label.TextProperty, new Binding("Name"));
            grid.Children.Add(nameLabel);

            var bringBackButton = new Button
            {
                Text = "Bring back",
                Style = (Style)LookupTemplateResource("SecondaryButton"),
                Padding = new Thickness(8, 2),
                FontSize = (double)LookupTemplateResource("FontSizeMicro"),
                HeightRequest = 34,
                MinimumHeightRequest = 34
            };
            Grid.SetColumn(bringBackButton, 1);
            bringBackButton.Clicked += OnBringBackClicked;
            grid.Children.Add(bringBackButton);

            return grid;
        });
    }

    object LookupTemplateResource(string key)
    {
        if (Resources.TryGetValue(key, out var value))
            return value;
        // Reached only when the page lacks the key; a key absent here too makes the indexer throw,
        // and so does a failing cast at the caller.
        return Application.Current!.Resources[key];
    }
}
