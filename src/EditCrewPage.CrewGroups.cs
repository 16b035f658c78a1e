/*
 * Builds in code the view for one crew group: a header showing the group's Letter above a stack
 * that lists the group's own items, each drawn as a crew card.
 */
namespace SyneVan;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class EditCrewPage : ContentPage
{
    private View CreateCrewGroupView()
    {
        var header = new Label { Margin = new Thickness(4, 8, 0, 0) };
        header.SetBinding(Label.TextProperty, "Letter");
        // Looks in the page's resources first, then the application's; if neither has the style,
        // the header keeps the default look.
        if (Resources.TryGetValue("SectionHeader", out var style)
            || Application.Current?.Resources.TryGetValue("SectionHeader", out style) == true)
        {
            header.Style = style as Style;
        }
        header.SetDynamicResource(Label.TextColorProperty, "BrandAqua");

        var items = new VerticalStackLayout { Spacing = 10 };
        // The "." path binds the group object itself as the source, so it must be enumerable.
        items.SetBinding(BindableLayout.ItemsSourceProperty, ".");
        BindableLayout.SetItemTemplate(items, new DataTemplate(CreateCrewItemView));

        return new VerticalStackLayout
        {
            Spacing = 10,
            Children = { header, items }
        };
    }

    /// <summary>One crew card, from the card template in EditCrewPage.CrewCardTemplate.cs.</summary>
    private object CreateCrewItemView() => new CrewTemplates.CrewCardTemplate { root = this }.LoadDataTemplate();

}
