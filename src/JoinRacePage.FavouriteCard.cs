/*
 * Builds, in code, the item template for a list of favourite clubs. Each item is a bordered card
 * that shows the bound item's Name and optional Area, a Remove button and a chevron icon, and the
 * whole card can be tapped. Taps go to OnFavouriteTapped and button clicks to
 * OnRemoveFavouriteClicked. Styles and sizes come from LookupResource, which checks the page's
 * resources before the application's.
 */
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace SyneVan;

public partial class JoinRacePage : ContentPage
{
    private DataTemplate CreateFavouriteClubTemplate() => new DataTemplate(() =>
    {
        var card = new Frame
        {
            Padding = new Thickness(12d),
            HasShadow = false
        };
        // SetDynamicResource keeps these colours following later changes to the resource, instead
        // of reading the value once.
        card.SetDynamicResource(Microsoft.Maui.Controls.Frame.BorderColorProperty, "BrandStroke");
        card.SetDynamicResource(VisualElement.BackgroundColorProperty, "BrandSurfaceAlt");

        var tap = new TapGestureRecognizer();
        // The same page handler is attached to the card created for each item.
        tap.Tapped += OnFavouriteTapped;
        card.GestureRecognizers.Add(tap);

        var grid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto)
            },
            ColumnSpacing = 10d
        };

        var texts = new VerticalStackLayout { Spacing = 2d };
        Grid.SetColumn(texts, 0);

        var nameLabel = new Label
        {
            FontFamily = "OpenSansSemibold",
            LineBreakMode = LineBreakMode.WordWrap
        };
        nameLabel.SetBinding(Label.TextProperty, "Name");
        texts.Children.Add(nameLabel);

        var areaLabel = new Label();
        areaLabel.SetBinding(Label.TextProperty, "Area");
        // Binding IsVisible to HasArea removes the caption row entirely when there is no area.
        areaLabel.SetBinding(VisualElement.IsVisibleProperty, "HasArea");
        areaLabel.Style = (Style)LookupResource("Caption")!;
        areaLabel.LineBreakMode = LineBreakMode.WordWrap;
        texts.Children.Add(areaLabel);

        grid.Children.Add(texts);

        var removeButton = new Button { Text = "Remove" };
        Grid.SetColumn(removeButton, 1);
        removeButton.Clicked += OnRemoveFavouriteClicked;
        removeButton.VerticalOptions = LayoutOptions.Center;
        removeButton.Style = (Style)LookupResource("SecondaryButton")!;
        removeButton.Padding = new Thickness(8d, 2d);
        // FontSizeMicro must resolve to a boxed double, because unboxing null or another type
        // throws.
        removeButton.FontSize = (double)LookupResource("FontSizeMicro")!;
        removeButton.HeightRequest = 30d;
        removeButton.MinimumHeightRequest = 30d;
        SemanticProperties.SetHint(removeButton, "Take this club off your list");
        grid.Children.Add(removeButton);

        var chevron = new IconView();
        Grid.SetColumn(chevron, 2);
        chevron.SetValue(IconView.IconProperty, MenuIcon.Chevron);
        chevron.SetValue(IconView.TintProperty, "BrandMuted");
        chevron.VerticalOptions = LayoutOptions.Center;
        grid.Children.Add(chevron);

        card.Content = grid;
        return card;
    });

    private object? LookupResource(string key)
    {
        if (Resources.TryGetValue(key, out var value))
            return value;
        // A page-level key hides an application-level one. The result is null when neither has the
        // key or there is no current Application.
        return Application.Current?.Resources.TryGetValue(key, out value) == true ? value : null;
    }
}
