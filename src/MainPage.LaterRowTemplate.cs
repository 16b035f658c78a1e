/*
 * Builds the row layout for a list of later entries: a two-column grid whose auto-sized left
 * column shows the bound TimeRange and whose remaining width shows the bound CrewNames. Label
 * styles are looked up by key, first in the page's own resources and then in the application's, so
 * a page-level style wins over a shared one.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace SyneVan
{
    public partial class MainPage : ContentPage
    {
        private DataTemplate CreateLaterRowTemplate()
        {
            // The factory runs once for each row created, so every row gets its own grid and
            // labels, and the bindings resolve against that row's item.
            return new DataTemplate(() =>
            {
                var grid = new Grid
                {
                    ColumnDefinitions =
                    {
                        new ColumnDefinition(GridLength.Auto),
                        new ColumnDefinition(GridLength.Star)
                    },
                    Padding = new Thickness(4, 6),
                    ColumnSpacing = 12
                };

                var timeLabel = new Label
                {
                    Style = FindStyleResource("TimeLabel"),
                    VerticalOptions = LayoutOptions.Center
                };
                timeLabel.SetBinding(Label.TextProperty, new Binding("TimeRange"));
                Grid.SetColumn(timeLabel, 0);
                grid.Children.Add(timeLabel);

                var crewLabel = new Label
                {
                    Style = FindStyleResource("Caption"),
                    VerticalOptions = LayoutOptions.Center
                };
                crewLabel.SetBinding(Label.TextProperty, new Binding("CrewNames"));
                Grid.SetColumn(crewLabel, 1);
                grid.Children.Add(crewLabel);

                return grid;
            });
        }

        private Style? FindStyleResource(string key)
        {
            // A key that holds a non-Style value falls through to the shared lookup.
            if (Resources.TryGetValue(key, out var local) && local is Style localStyle)
                return localStyle;

            // Comparing with true treats a missing Application.Current as not found.
            if (Application.Current?.Resources.TryGetValue(key, out var shared) == true && shared is Style sharedStyle)
                return sharedStyle;

            return null;
        }
    }
}
