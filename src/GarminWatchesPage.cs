/*
 * Supplies the page's item template, in which each item becomes a stack of two word-wrapped labels
 * bound to its Name and Why values.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace SyneVan;

public partial class GarminWatchesPage : ContentPage
{
    // Criteria maxima:
    // • SyneVan fit   – 35 pts
    // • Offshore suit – 25 pts
    // • Features      – 15 pts
    // • Price & looks – 25 pts
    // Total possible  – 100 pts

    private DataTemplate LoadDataTemplate()
    {
        // The factory runs once for each displayed item, so every item gets its own layout and
        // labels.
        return new DataTemplate(() =>
        {
            var layout = new VerticalStackLayout { Spacing = 2 };

            var nameLabel = new Label { FontFamily = "OpenSansSemibold", LineBreakMode = LineBreakMode.WordWrap };
            nameLabel.SetBinding(Label.TextProperty, new Binding("Name"));
            layout.Children.Add(nameLabel);

            // The Caption style is looked up in the page's own resources first, then in the
            // application's, and the lookup throws if neither has it.
            var whyLabel = new Label
            {
                Style = Resources.TryGetValue("Caption", out var caption)
                    ? (Style)caption
                    : (Style)Application.Current!.Resources["Caption"],
                LineBreakMode = LineBreakMode.WordWrap
            };
            whyLabel.SetBinding(Label.TextProperty, new Binding("Why"));
            layout.Children.Add(whyLabel);

            return layout;
        });
    }
}
