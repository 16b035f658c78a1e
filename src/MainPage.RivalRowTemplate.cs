/*
 * Builds in code the view for one rival-list entry, binding to each item's Name and Delta and
 * sending taps on the name to OnRivalRowTapped. Sizes and styles are read once at build time,
 * while the teal colour is a dynamic resource and so follows later resource changes.
 */
using Microsoft.Maui.Controls;

namespace SyneVan;

public partial class MainPage : ContentPage
{
    /// <summary>
    /// Row template for the rival list: a "vs RIVAL" tag beside the
    /// rival's tappable name, with the score delta underneath.
    /// </summary>
    private View LoadRivalRowTemplate()
    {
        // A missing key or a non-double FontSizeMicro value throws at this cast.
        var rivalTag = new Label
        {
            Text = "vs RIVAL",
            FontFamily = "OpenSansSemibold",
            FontSize = (double)LookupStaticResource("FontSizeMicro"),
            VerticalOptions = LayoutOptions.Center,
        };
        Grid.SetColumn(rivalTag, 0);
        rivalTag.SetDynamicResource(Label.TextColorProperty, "BrandTeal");

        var rivalName = new Label
        {
            TextDecorations = TextDecorations.Underline,
            VerticalOptions = LayoutOptions.Center,
        };
        Grid.SetColumn(rivalName, 1);
        // The binding has no source, so it resolves against the BindingContext each list row
        // receives.
        rivalName.SetBinding(Label.TextProperty, new Binding("Name"));
        rivalName.SetDynamicResource(Label.TextColorProperty, "BrandTeal");

        // Only the name label is tappable; taps on the tag or delta do nothing.
        var rivalTap = new TapGestureRecognizer();
        rivalTap.Tapped += OnRivalRowTapped;
        rivalName.GestureRecognizers.Add(rivalTap);

        var header = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
            },
            ColumnSpacing = 8,
        };
        header.Children.Add(rivalTag);
        header.Children.Add(rivalName);

        var delta = new Label
        {
            Style = (Style)LookupStaticResource("Caption"),
            LineBreakMode = LineBreakMode.WordWrap,
        };
        delta.SetBinding(Label.TextProperty, new Binding("Delta"));

        var row = new VerticalStackLayout { Spacing = 0 };
        row.Children.Add(header);
        row.Children.Add(delta);
        return row;
    }

    /// <summary>
    /// Resolves a theme resource from the page first, then the application.
    /// </summary>
    private object LookupStaticResource(string key)
    {
        // A page key shadows an application key of the same name; if neither has it, the indexer
        // below throws.
        if (Resources.TryGetValue(key, out var value))
            return value;
        return Application.Current!.Resources[key];
    }
}
