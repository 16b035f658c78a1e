/*
 * Builds the item template for weather rows and resolves the named styles it uses. Each row is a
 * three-column grid of labels bound to the item's TimeLabel, TimeWidth, Description and WindLabel
 * properties. Styles are looked up by key, first in the page's resources and then in the
 * application's.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using Plugin.LocalNotification;
using ZXing.Net.Maui;

namespace SyneVan;

public partial class MainPage : ContentPage
{
    /// <summary>
    /// Row template: time on the left, description in the middle, wind on the right.
    /// </summary>
    private DataTemplate CreateWeatherRowTemplate()
    {
        // The factory runs once per realized item, so each row gets its own grid and labels rather
        // than sharing instances.
        return new DataTemplate(() =>
        {
            var grid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto)
                },
                Padding = new Thickness(4, 6),
                ColumnSpacing = 12
            };

            var timeLabel = new Label
            {
                Style = LookupStyle("TimeLabel"),
                VerticalOptions = LayoutOptions.Center
            };
            timeLabel.SetBinding(Label.TextProperty, new Binding("TimeLabel"));
            // The first column is Auto, so this bound width decides how wide the time column is in
            // each row.
            timeLabel.SetBinding(VisualElement.WidthRequestProperty, new Binding("TimeWidth"));
            Grid.SetColumn(timeLabel, 0);
            grid.Children.Add(timeLabel);

            var descriptionLabel = new Label
            {
                Style = LookupStyle("Caption"),
                VerticalOptions = LayoutOptions.Center,
                LineBreakMode = LineBreakMode.TailTruncation
            };
            descriptionLabel.SetBinding(Label.TextProperty, new Binding("Description"));
            Grid.SetColumn(descriptionLabel, 1);
            grid.Children.Add(descriptionLabel);

            var windLabel = new Label
            {
                Style = LookupStyle("TimeLabel"),
                VerticalOptions = LayoutOptions.Center
            };
            windLabel.SetBinding(Label.TextProperty, new Binding("WindLabel"));
            Grid.SetColumn(windLabel, 2);
            grid.Children.Add(windLabel);

            return grid;
        });
    }

    /// <summary>
    /// Returns null when the key is missing in both places or the value is not a Style, leaving the
    /// label unstyled.
    /// </summary>
    private Style? LookupStyle(string key)
    {
        if (Resources != null && Resources.TryGetValue(key, out var pageValue))
            return pageValue as Style;

        if (Application.Current?.Resources != null && Application.Current.Resources.TryGetValue(key, out var appValue))
            return appValue as Style;

        return null;
    }
}
