/*
 * Builds the template for a letter-grouped boat list: each group's Letter becomes a styled header,
 * and the group itself feeds a nested layout that renders each boat with the competitor template.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace SyneVan;

public partial class OtherBoatsPage : ContentPage
{
    /// <summary>
    /// Template for one letter section: a header carrying the group's letter,
    /// followed by a stacked list of the boats in that group.
    /// </summary>
    private DataTemplate CreateLetterSectionTemplate()
    {
        return new DataTemplate(() =>
        {
            var section = new VerticalStackLayout { Spacing = 10 };

            var header = new Label
            {
                Margin = new Thickness(4, 8, 0, 0)
            };
            header.SetBinding(Label.TextProperty, "Letter");
            // The style is applied only when the key resolves to a Style; otherwise the header
            // keeps its default look.
            if (LookupResource("SectionHeader") is Style headerStyle)
                header.Style = headerStyle;
            header.SetDynamicResource(Label.TextColorProperty, "BrandAqua");
            section.Children.Add(header);

            var boats = new VerticalStackLayout { Spacing = 10 };
            // Binding to "." uses the group object itself as the item source, so the group must be
            // enumerable.
            boats.SetBinding(BindableLayout.ItemsSourceProperty, ".");
            BindableLayout.SetItemTemplate(boats, CreateCompetitorTemplate());
            section.Children.Add(boats);

            return section;
        });
    }

    private object LookupResource(string key)
    {
        // Page resources take precedence over application resources; null means neither has the
        // key.
        if (Resources != null && Resources.TryGetValue(key, out var local))
            return local;
        if (Application.Current?.Resources != null && Application.Current.Resources.TryGetValue(key, out var shared))
            return shared;
        return null;
    }
}
