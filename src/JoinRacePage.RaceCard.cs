/*
 * Builds, in code, a tappable card that shows one race: a wrapping title, a time line and an
 * optional detail line, with a chevron beside them. The labels bind to Title, When, Detail and
 * HasDetail on whatever binding context the card gets, and a tap is passed to OnRaceTapped.
 * FindStyle resolves the caption style by key, first from the page and then from the application.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace SyneVan;

public partial class JoinRacePage : ContentPage
{
    /// <summary>
    /// Each call makes a new card, so every item that uses this template gets its own view and tap
    /// handler.
    /// </summary>
    private object LoadRaceTemplate()
    {
        var card = new Frame
        {
            Padding = new Thickness(12d),
            HasShadow = false
        };
        // Colours are dynamic resources, so changing BrandStroke or BrandSurfaceAlt restyles
        // existing cards.
        card.SetDynamicResource(Microsoft.Maui.Controls.Frame.BorderColorProperty, "BrandStroke");
        card.SetDynamicResource(VisualElement.BackgroundColorProperty, "BrandSurfaceAlt");

        var tap = new TapGestureRecognizer();
        tap.Tapped += OnRaceTapped;
        card.GestureRecognizers.Add(tap);

        // The star column takes the width left after the Auto column sizes to the chevron.
        var grid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            },
            ColumnSpacing = 10d
        };

        var texts = new VerticalStackLayout
        {
            Spacing = 2d
        };
        Grid.SetColumn(texts, 0);

        var title = new Label
        {
            FontFamily = "OpenSansSemibold",
            LineBreakMode = LineBreakMode.WordWrap
        };
        title.SetBinding(Label.TextProperty, "Title");
        texts.Children.Add(title);

        var when = new Label
        {
            Style = FindStyle("Caption"),
            LineBreakMode = LineBreakMode.WordWrap
        };
        when.SetBinding(Label.TextProperty, "When");
        texts.Children.Add(when);

        var detail = new Label
        {
            Style = FindStyle("Caption"),
            LineBreakMode = LineBreakMode.WordWrap
        };
        detail.SetBinding(Label.TextProperty, "Detail");
        // The detail line is hidden whenever HasDetail is false.
        detail.SetBinding(VisualElement.IsVisibleProperty, "HasDetail");
        texts.Children.Add(detail);

        grid.Children.Add(texts);

        var chevron = new IconView
        {
            VerticalOptions = LayoutOptions.Center
        };
        Grid.SetColumn(chevron, 1);
        chevron.SetValue(IconView.IconProperty, MenuIcon.Chevron);
        chevron.SetValue(IconView.TintProperty, "BrandMuted");
        grid.Children.Add(chevron);

        card.Content = grid;
        return card;
    }

    private Style? FindStyle(string key)
    {
        // A page style overrides an application style with the same key; a missing key or a value
        // that is not a Style gives null.
        if (Resources.TryGetValue(key, out var local))
            return local as Style;
        if (Application.Current?.Resources.TryGetValue(key, out var shared) == true)
            return shared as Style;
        return null;
    }
}
