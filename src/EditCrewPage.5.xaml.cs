namespace SyneVan;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class EditCrewPage : ContentPage
{
    public EditCrewPage()
    {
        InitializeComponent();
    }

    private View CreateCrewGroupView()
    {
        var header = new Label { Margin = new Thickness(4, 8, 0, 0) };
        header.SetBinding(Label.TextProperty, "Letter");
        // Page resources win over application resources; without either, the header keeps its
        // default style.
        if (Resources.TryGetValue("SectionHeader", out var style)
            || Application.Current?.Resources.TryGetValue("SectionHeader", out style) == true)
        {
            header.Style = style as Style;
        }
        // Dynamic, so the color follows later changes to BrandAqua.
        header.SetDynamicResource(Label.TextColorProperty, "BrandAqua");

        var items = new VerticalStackLayout { Spacing = 10 };
        // "." binds the group itself, so each group must be an enumerable of crew entries.
        items.SetBinding(BindableLayout.ItemsSourceProperty, ".");
        BindableLayout.SetItemTemplate(items, new DataTemplate(CreateCrewItemView));

        return new VerticalStackLayout
        {
            Spacing = 10,
            Children = { header, items }
        };
    }

    private async void OnHeaderTapped(object sender, TappedEventArgs e)
    {
        if (sender is not BindableObject element) return;
        // Taps on anything not bound to a CrewRow are ignored.
        if (element.BindingContext is not Models.CrewRow row) return;

        var vm = element.BindingContext != null
            ? (Models.CrewRow)element.BindingContext
            : (Models.CrewRow)BindingContext;

        await Navigation.PushAsync(new CrewItemPage(vm.Letter, vm.CrewName));
    }

    private async void OnAddCrewTapped(object sender, TappedEventArgs e)
    {
        // No arguments opens the page for a new entry.
        await Navigation.PushAsync(new CrewItemPage());
    }

    private async void OnUsClcHeaderTapped(object sender, TappedEventArgs e)
    {
        await Navigation.PushAsync(new CrewItemPage("U", "US/USCG Sailing Master"));
    }

    private async void OnPhotoContestHeaderTapped(object sender, TappedEventArgs e)
    {
        await Navigation.PushAsync(new CrewItemPage("P", "Photo Contest Professional Judge"));
    }
}
