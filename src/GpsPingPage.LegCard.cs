/*
 * Builds, in code, the view tree for one leg's card and returns it as the item view for a list of
 * legs. Each control binds by property name to the card's binding context, which MAUI passes down
 * from the returned Frame to every child. Button clicks go to handlers on the page. Styles, font
 * sizes and colours come through LegCardResource, which checks the page's resources before the
 * app's.
 */
namespace SyneVan;

public partial class GpsPingPage : ContentPage
{
    /// <summary>
    /// One leg's card, bound to a LegRow: name, started line and rounding note, with collapse and
    /// delete; then (unless collapsed) the boats, shown or hidden, the force-end button while a
    /// pass is unresolved, and the standings against us. Boat rows are BuildBoatRowView, standings rows
    /// CreateStandingRowTemplate.
    /// </summary>
    object CreateLegCard()
    {
        var name = new Label { FontFamily = "OpenSansSemibold" };
        // The `is double` pattern skips a missing key or a value of another type, so the label
        // then keeps its default size instead of throwing.
        if (LegCardResource("FontSizeBodyLg") is double bodyLg) name.FontSize = bodyLg;
        name.SetBinding(Label.TextProperty, "Name");

        // `as Style` gives null when the key is missing or holds something else, and a null Style
        // leaves the label with default styling.
        var created = new Label { Style = LegCardResource("Caption") as Style };
        created.SetBinding(Label.TextProperty, "CreatedLabel");

        var rounding = new Label
        {
            Style = LegCardResource("Caption") as Style,
            FontFamily = "OpenSansSemibold",
            LineBreakMode = LineBreakMode.WordWrap,
            Margin = new Thickness(0, 2, 0, 0),
        };
        // A dynamic resource, unlike a one-off lookup, keeps following the key if the resource
        // value is swapped at runtime, such as on a theme change.
        rounding.SetDynamicResource(Label.TextColorProperty, "BrandTeal");
        rounding.SetBinding(Label.TextProperty, "RoundingText");
        // The note's visibility is bound separately from its text, so the row decides when it
        // shows.
        rounding.SetBinding(VisualElement.IsVisibleProperty, "ShowRounding");

        // Zero padding with a fixed 30 by 30 size keeps the glyph button square and small beside
        // the delete button.
        var collapse = new Button
        {
            Style = LegCardResource("SecondaryButton") as Style,
            Padding = new Thickness(0),
            WidthRequest = 30,
            HeightRequest = 30,
            MinimumHeightRequest = 30,
        };
        collapse.SetBinding(Button.TextProperty, "CollapseGlyph");
        // The handler gets this button as sender, and the button inherits the card's binding
        // context, so a handler can reach that leg's row through it.
        collapse.Clicked += OnToggleCollapseClicked;

        var delete = new ActionButton { Kind = ActionButton.ActionKind.Delete, IconOnly = true, Compact = true };
        delete.Clicked += OnDeleteLegClicked;

        var header = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
            },
            ColumnSpacing = 8,
        };
        // The star column takes all width left over after the two Auto columns, which shrink to
        // fit the buttons, so long names wrap or clip here and not under the buttons.
        header.Add(new VerticalStackLayout { Spacing = 0, Children = { name, created, rounding } }, 0, 0);
        header.Add(collapse, 1, 0);
        header.Add(delete, 2, 0);

        // ── Boats ──
        var boatsTitle = new Label
        {
            Text = "BOATS",
            Style = LegCardResource("SectionHeader") as Style,
            Margin = new Thickness(0, 4, 0, 0),
            VerticalOptions = LayoutOptions.Center,
        };
        var boatsToggle = new Button
        {
            Style = LegCardResource("SecondaryButton") as Style,
            Padding = new Thickness(10, 4),
            HeightRequest = 30,
            MinimumHeightRequest = 30,
            VerticalOptions = LayoutOptions.Center,
            HorizontalOptions = LayoutOptions.End,
        };
        if (LegCardResource("FontSizeCaption") is double caption) boatsToggle.FontSize = caption;
        boatsToggle.SetBinding(Button.TextProperty, "BoatsToggleLabel");
        boatsToggle.Clicked += OnToggleBoatsClicked;
        var boatsHeader = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
        };
        boatsHeader.Add(boatsTitle, 0, 0);
        boatsHeader.Add(boatsToggle, 1, 0);

        var noBoats = new Label
        {
            Text = "No boats ticked \"In race\" — tick some on the Race Entry page.",
            Style = LegCardResource("Caption") as Style,
            LineBreakMode = LineBreakMode.WordWrap,
        };
        noBoats.SetBinding(VisualElement.IsVisibleProperty, "ShowNoCompetitorsHint");

        var boats = new VerticalStackLayout { Spacing = 6 };
        // BindableLayout adds one child per item in Boats and rebuilds them when an observable
        // collection changes. Each child's binding context is its item.
        boats.SetBinding(BindableLayout.ItemsSourceProperty, "Boats");
        boats.SetBinding(VisualElement.IsVisibleProperty, "ShowBoatsList");
        // This DataTemplate constructor calls BuildBoatRowView once per boat, so every row gets
        // its own fresh view.
        BindableLayout.SetItemTemplate(boats, new DataTemplate(BuildBoatRowView));

        var forceEnd = new Button
        {
            Text = "Force end (use readings so far)",
            Style = LegCardResource("SecondaryButton") as Style,
        };
        forceEnd.SetBinding(VisualElement.IsVisibleProperty, "ShowForceEnd");
        forceEnd.Clicked += OnForceEndClicked;

        // ── Standings ──
        var podium = new IconView { Icon = MenuIcon.Podium, VerticalOptions = LayoutOptions.Center };
        var standingsTitle = new Label
        {
            Text = "STANDINGS (VS US)",
            Style = LegCardResource("SectionHeader") as Style,
            Margin = new Thickness(0, 4, 0, 0),
        };
        standingsTitle.SetBinding(VisualElement.IsVisibleProperty, "ShowStandings");
        var standingsNote = new Label
        {
            Text = "On corrected time — boats above you are ahead once handicap is allowed for, boats below are behind.",
            Style = LegCardResource("Caption") as Style,
            LineBreakMode = LineBreakMode.WordWrap,
        };
        standingsNote.SetBinding(VisualElement.IsVisibleProperty, "ShowStandings");
        var standings = new VerticalStackLayout { Spacing = 4 };
        standings.SetBinding(BindableLayout.ItemsSourceProperty, "Standings");
        // Title, note and list all bind to ShowStandings, so they appear and hide together.
        standings.SetBinding(VisualElement.IsVisibleProperty, "ShowStandings");
        // CreateStandingRowTemplate runs once per card, and every standings row of that card
        // shares the template it returns.
        BindableLayout.SetItemTemplate(standings, CreateStandingRowTemplate());

        var content = new VerticalStackLayout
        {
            Spacing = 10,
            Children =
            {
                boatsHeader,
                noBoats,
                boats,
                forceEnd,
                new HorizontalStackLayout { Spacing = 8, Children = { podium, standingsTitle } },
                standingsNote,
                standings,
            },
        };
        // Only this block is tied to ShowContent, so collapsing a leg still leaves its header,
        // with the name and both buttons, on screen.
        content.SetBinding(VisualElement.IsVisibleProperty, "ShowContent");

        return new Frame
        {
            Style = LegCardResource("Card") as Style,
            Content = new VerticalStackLayout { Spacing = 10, Children = { header, content } },
        };
    }

    // Page resources first, then the app's; null when neither has the key.
    object? LegCardResource(string key)
    {
        // The page is checked first, so a page resource can override an app resource with the same
        // key. For example, a page-level "Caption" style wins over the app's.
        if (Resources.TryGetValue(key, out var value)) return value;
        // Application.Current can be null, for example outside a running app, so it is checked
        // before use and the method falls through to null.
        if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out value)) return value;
        return null;
    }
}
