/*
 * Builds in code the data template for each competitor boat in the page's list: a card with a
 * tappable summary and an edit form, both bound to the same item. The item's IsEditing flag drives
 * visibility: the form binds it directly and the summary binds it through the InvertBool
 * converter. The form's entries and pickers bind to the item's Edit-prefixed properties. Taps,
 * class picks and the Save, Cancel and Delete buttons go to the page's own handlers. Styles, fonts
 * and converters are looked up in page resources first, then application resources.
 */
namespace SyneVan;

public partial class OtherBoatsPage : ContentPage
{
    // Card for one boat: a tappable summary, swapped for the edit form while the boat is being edited.
    private DataTemplate CreateCompetitorTemplate() => new DataTemplate(() =>
    {
        // If no "Card" resource exists, FindResource returns null, so the frame keeps its default
        // style.
        var card = new Frame
        {
            Style = (Style?)FindResource("Card"),
            Padding = new Thickness(12)
        };
        var body = new VerticalStackLayout { Spacing = 8 };

        // ── Summary ──────────────────────────────────────────────────────────
        var summary = new VerticalStackLayout { Spacing = 2 };
        summary.SetBinding(VisualElement.IsVisibleProperty,
            new Binding("IsEditing", converter: (IValueConverter?)FindResource("InvertBool")));
        var tap = new TapGestureRecognizer();
        // The gesture sits on the summary layout, so while IsEditing hides the summary, the row
        // cannot be tapped.
        tap.Tapped += OnRowTapped;
        summary.GestureRecognizers.Add(tap);

        // The unboxing cast throws if FontSizeBody is missing or not a double, because a null
        // value cannot unbox to double.
        var name = new Label { FontFamily = "OpenSansSemibold", FontSize = (double)FindResource("FontSizeBody")! };
        name.SetBinding(Label.TextProperty, new Binding("Name"));
        summary.Children.Add(name);

        var details = new Label { Style = (Style?)FindResource("Caption") };
        details.SetBinding(Label.TextProperty, new Binding("Summary"));
        summary.Children.Add(details);
        body.Children.Add(summary);

        // ── Edit form ────────────────────────────────────────────────────────
        var editor = new VerticalStackLayout { Spacing = 8 };
        editor.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsEditing"));

        var boatName = new Entry { Placeholder = "Boat name" };
        boatName.SetBinding(Entry.TextProperty, new Binding("EditName"));
        boatName.SetValue(AutoCapitalize.WordsProperty, true);
        editor.Children.Add(boatName);

        var boatType = new Entry { Placeholder = "Type / model (e.g. J/122)" };
        boatType.SetBinding(Entry.TextProperty, new Binding("EditBoatType"));
        boatType.SetValue(AutoCapitalize.WordsProperty, true);
        editor.Children.Add(boatType);

        var classRow = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star) },
            ColumnSpacing = 8
        };
        var classCell = new Grid();
        Grid.SetColumn(classCell, 0);
        var classPicker = new Picker { Title = "Class" };
        classPicker.SetBinding(Picker.ItemsSourceProperty, new Binding("ClassOptions"));
        classPicker.SetBinding(Picker.SelectedItemProperty, new Binding("EditClass", BindingMode.TwoWay));
        // This handler fires on every SelectedIndexChanged, including changes that come from the
        // EditClass binding, not only from user picks.
        classPicker.SelectedIndexChanged += OnEditClassPicked;
        classCell.Children.Add(classPicker);
        // Both children go in the single cell of classCell, so the caret is drawn over the picker.
        classCell.Children.Add(new PickerCaret());
        classRow.Children.Add(classCell);

        var sailNumber = new Entry { Placeholder = "Sail no (e.g. GBR 1234R)" };
        Grid.SetColumn(sailNumber, 1);
        sailNumber.SetBinding(Entry.TextProperty, new Binding("EditSailNumber"));
        classRow.Children.Add(sailNumber);
        editor.Children.Add(classRow);

        var ratingRow = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star) },
            ColumnSpacing = 8
        };
        var ratingTypeCell = new Grid();
        Grid.SetColumn(ratingTypeCell, 0);
        var ratingType = new Picker();
        // The index follows the order of the Items.Add calls below: 0 means IRC and 1 means PHRF,
        // so reordering them changes what a stored EditTypeIndex means.
        ratingType.SetBinding(Picker.SelectedIndexProperty, new Binding("EditTypeIndex"));
        ratingType.Items.Add("IRC");
        ratingType.Items.Add("PHRF");
        ratingTypeCell.Children.Add(ratingType);
        ratingTypeCell.Children.Add(new PickerCaret());
        ratingRow.Children.Add(ratingTypeCell);

        var rating = new Entry { Placeholder = "Rating (TCC or s/nm)", Keyboard = Keyboard.Numeric };
        Grid.SetColumn(rating, 1);
        rating.SetBinding(Entry.TextProperty, new Binding("EditRating"));
        ratingRow.Children.Add(rating);
        editor.Children.Add(ratingRow);

        var mastHeight = new Entry { Keyboard = Keyboard.Numeric };
        mastHeight.SetBinding(Entry.TextProperty, new Binding("EditMastHeight"));
        // The placeholder is bound rather than fixed, so its hint text comes from the item.
        mastHeight.SetBinding(Entry.PlaceholderProperty, new Binding("MastHeightPlaceholder"));
        editor.Children.Add(mastHeight);

        var buttons = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star) },
            ColumnSpacing = 6
        };
        // The column argument places the three buttons left to right in the equal-width columns:
        // Save in 0, Cancel in 1, Delete in 2.
        buttons.Children.Add(EditButton(ActionButton.ActionKind.Save, 0, OnSaveEditClicked));
        buttons.Children.Add(EditButton(ActionButton.ActionKind.Cancel, 1, OnCancelEditClicked));
        buttons.Children.Add(EditButton(ActionButton.ActionKind.Delete, 2, OnDeleteCompetitorClicked));
        editor.Children.Add(buttons);

        body.Children.Add(editor);
        card.Content = body;
        return card;
    });

    /// <summary>
    /// Creates a new compact ActionButton on each call, so every card gets its own buttons, each
    /// wired to the given handler and placed in the given grid column.
    /// </summary>
    private static ActionButton EditButton(ActionButton.ActionKind kind, int column, EventHandler clicked)
    {
        var button = new ActionButton();
        button.SetValue(ActionButton.KindProperty, kind);
        Grid.SetColumn(button, column);
        button.Clicked += clicked;
        button.SetValue(ActionButton.CompactProperty, true);
        return button;
    }

    /// <summary>
    /// Checks page resources before application resources, so a page key shadows an application key
    /// with the same name; returns null when neither has the key.
    /// </summary>
    private object? FindResource(string key)
    {
        if (Resources.TryGetValue(key, out var value)) return value;
        if (Application.Current?.Resources.TryGetValue(key, out value) == true) return value;
        return null;
    }
}
