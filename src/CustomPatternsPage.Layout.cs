/*
 * Builds the custom-patterns page in code. It has an add button, a hidden card holding the
 * new-pattern form, a hidden share row and the list of saved patterns. Each control is kept in a
 * field and registered by name in the page's name scope, and its StyleId defaults to that name.
 * The handlers wired here change what is visible later.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;

namespace SyneVan;

public partial class CustomPatternsPage : ContentPage
{
    /// <summary>
    /// Every field is assigned in InitializeComponent, so none is usable before it runs.
    /// </summary>
    Button AddPatternButton = null!;
    Frame AddPatternCard = null!;
    Entry NewCodeEntry = null!;
    Entry NewOnHoursEntry = null!;
    Entry NewOffHoursEntry = null!;
    Entry NewSummaryEntry = null!;
    CheckBox NewRequiresRollingCheck = null!;
    VerticalStackLayout NewPairCrewSection = null!;
    CheckBox NewPairCrewCheck = null!;
    CheckBox NewStandbyCheck = null!;
    Entry NewStandbyEntry = null!;
    Label NewStandbyPositionLabel = null!;
    Picker NewStandbyPositionPicker = null!;
    Label NewStandbySplitBeforeLabel = null!;
    Entry NewStandbySplitBeforeEntry = null!;
    Label NewStandbySplitAfterLabel = null!;
    Grid NewStandbyDayNightRow = null!;
    CheckBox NewStandbyDayNightCheck = null!;
    CheckBox NewNightModeCheck = null!;
    Picker NewNightModePicker = null!;
    CheckBox NewDogWatchesCheck = null!;
    Label NewDogWatchHoursLabel = null!;
    Entry NewDogWatchHoursEntry = null!;
    Label NewShortenNightGateLabel = null!;
    Label NewNightModeGateLabel = null!;
    Label ValidationMessage = null!;
    VerticalStackLayout ShareRow = null!;
    Button ShareSystemsButton = null!;
    Label ShareStatusLabel = null!;
    CollectionView PatternsList = null!;

    void InitializeComponent()
    {
        Title = "My Patterns";
        var navBar = new NavBar();
        navBar.SetValue(NavBar.PageTitleProperty, "My Patterns");
        Shell.SetTitleView(this, navBar);

        var root = new VerticalStackLayout { Padding = new Thickness(16), Spacing = 16 };

        AddPatternButton = new Button { Text = "+ Add a pattern", Style = FindStyle("SecondaryButton") };
        AddPatternButton.Clicked += OnShowAddFormClicked;
        root.Children.Add(AddPatternButton);

        // Add / edit form
        var form = new VerticalStackLayout { Spacing = 10 };

        var addIcon = new IconView { VerticalOptions = LayoutOptions.Center };
        addIcon.SetValue(IconView.IconProperty, MenuIcon.Plus);
        form.Children.Add(new HorizontalStackLayout
        {
            Spacing = 8,
            Children =
            {
                addIcon,
                new Label { Text = "ADD CUSTOM PATTERN", Style = FindStyle("SectionHeader") },
            },
        });

        form.Children.Add(CaptionLabel("Name (e.g. 4x4, Custom 5-7)"));
        NewCodeEntry = new Entry { Placeholder = "Name" };
        NewCodeEntry.SetValue(AutoCapitalize.WordsProperty, true);
        form.Children.Add(NewCodeEntry);

        var hoursGrid = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star) },
            ColumnSpacing = 10,
        };
        NewOnHoursEntry = new Entry { Keyboard = Keyboard.Numeric };
        hoursGrid.Add(new VerticalStackLayout
        {
            Spacing = 4,
            Children = { CaptionLabel("ON hours"), NewOnHoursEntry },
        }, 0);
        NewOffHoursEntry = new Entry { Keyboard = Keyboard.Numeric };
        hoursGrid.Add(new VerticalStackLayout
        {
            Spacing = 4,
            Children = { CaptionLabel("OFF hours"), NewOffHoursEntry },
        }, 1);
        form.Children.Add(hoursGrid);

        form.Children.Add(CaptionLabel("Summary (shown on the suggestions card)"));
        NewSummaryEntry = new Entry
        {
            Placeholder = "Brief description",
            ClearButtonVisibility = ClearButtonVisibility.WhileEditing,
        };
        form.Children.Add(NewSummaryEntry);

        NewRequiresRollingCheck = new CheckBox();
        NewRequiresRollingCheck.CheckedChanged += OnNewRollingCheckChanged;
        form.Children.Add(CheckRow(NewRequiresRollingCheck, new Label { Text = "Rolling shifts" }, new Thickness(0, 4, 0, 0)));
        form.Children.Add(WrappedCaption("Rotates one crew member on and off every hour rather than swapping the whole watch at once. Maintains deck continuity and prevents the same pairs from sharing identical shifts."));

        NewPairCrewCheck = new CheckBox();
        NewPairCrewSection = new VerticalStackLayout
        {
            Spacing = 4,
            Margin = new Thickness(24, 0, 0, 0),
            IsVisible = false,
            Children =
            {
                CheckRow(NewPairCrewCheck, new Label { Text = "Crew in pairs" }, new Thickness(0, 4, 0, 0)),
                WrappedCaption("Pairs crew members (pairing experienced and non-specialist crew where possible) to share a single slot. Both members start and finish shifts together, halving individual handovers while ensuring two crew change at once."),
            },
        };
        form.Children.Add(NewPairCrewSection);

        // Standby
        NewStandbyCheck = new CheckBox();
        NewStandbyCheck.CheckedChanged += OnNewStandbyCheckChanged;
        form.Children.Add(CheckRow(NewStandbyCheck, new Label { Text = "Standby hours" }, new Thickness(0)));
        NewStandbyEntry = new Entry { Keyboard = Keyboard.Numeric, Placeholder = "Hours", IsEnabled = false };
        form.Children.Add(NewStandbyEntry);

        NewStandbyPositionLabel = CaptionLabel("Standby position");
        NewStandbyPositionLabel.IsVisible = false;
        form.Children.Add(NewStandbyPositionLabel);
        NewStandbyPositionPicker = new Picker { IsVisible = false };
        NewStandbyPositionPicker.Items.Add("After — stay on call once off watch");
        NewStandbyPositionPicker.Items.Add("Before — pre-alerted ahead of watch");
        NewStandbyPositionPicker.Items.Add("Split — some before, some after");
        form.Children.Add(new Grid { NewStandbyPositionPicker, new PickerCaret() });

        NewStandbySplitBeforeLabel = CaptionLabel("Hours before (of the total above)");
        NewStandbySplitBeforeLabel.IsVisible = false;
        form.Children.Add(NewStandbySplitBeforeLabel);
        NewStandbySplitBeforeEntry = new Entry { Keyboard = Keyboard.Numeric, Placeholder = "Hours before", IsVisible = false };
        form.Children.Add(NewStandbySplitBeforeEntry);
        NewStandbySplitAfterLabel = CaptionLabel();
        NewStandbySplitAfterLabel.IsVisible = false;
        form.Children.Add(NewStandbySplitAfterLabel);

        NewStandbyDayNightCheck = new CheckBox();
        NewStandbyDayNightRow = CheckRow(NewStandbyDayNightCheck,
            WrappedCaption("Count standby as on-watch by day and fully off by night"), new Thickness(0));
        NewStandbyDayNightRow.IsVisible = false;
        form.Children.Add(NewStandbyDayNightRow);

        // Night watches
        NewNightModeCheck = new CheckBox();
        NewNightModeCheck.CheckedChanged += OnNewNightModeCheckChanged;
        form.Children.Add(CheckRow(NewNightModeCheck, new Label { Text = "Shorten night watches" }, new Thickness(0, 4, 0, 0)));
        NewNightModePicker = new Picker { IsVisible = false };
        form.Children.Add(new Grid { NewNightModePicker, new PickerCaret() });
        form.Children.Add(WrappedCaption("Night watch settings:\nShorten on, add to off: Reduces night watch duration and increases rest time.\nShorten both: Compresses the night cycle for more frequent watch changes."));

        // Dog watches
        NewDogWatchesCheck = new CheckBox();
        NewDogWatchesCheck.CheckedChanged += OnNewDogWatchesCheckChanged;
        form.Children.Add(CheckRow(NewDogWatchesCheck, new Label { Text = "Dog watches" }, new Thickness(0, 4, 0, 0)));
        form.Children.Add(WrappedCaption("Splits the evening watch so daily rotations shift and night shifts are shared evenly."));
        NewDogWatchHoursLabel = CaptionLabel("Length of each dog watch (hours)");
        NewDogWatchHoursLabel.IsVisible = false;
        form.Children.Add(NewDogWatchHoursLabel);
        NewDogWatchHoursEntry = new Entry { Keyboard = Keyboard.Numeric, Placeholder = "Hours", IsVisible = false };
        form.Children.Add(NewDogWatchHoursEntry);

        NewShortenNightGateLabel = WrappedCaption("Night-watch options need OFF hours to be a whole multiple of ON hours (e.g. 4 on / 8 off).");
        NewShortenNightGateLabel.SetDynamicResource(Label.TextColorProperty, "BrandAmber");
        NewShortenNightGateLabel.IsVisible = false;
        form.Children.Add(NewShortenNightGateLabel);

        NewNightModeGateLabel = WrappedCaption(null);
        NewNightModeGateLabel.SetDynamicResource(Label.TextColorProperty, "BrandAmber");
        NewNightModeGateLabel.IsVisible = false;
        form.Children.Add(NewNightModeGateLabel);

        ValidationMessage = new Label { IsVisible = false, LineBreakMode = LineBreakMode.WordWrap };
        ValidationMessage.SetDynamicResource(Label.TextColorProperty, "BrandCoral");
        form.Children.Add(ValidationMessage);

        var formButtons = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Auto) },
            ColumnSpacing = 8,
        };
        var saveButton = new ActionButton();
        saveButton.SetValue(ActionButton.KindProperty, ActionButton.ActionKind.Save);
        saveButton.Clicked += OnAddInlineClicked;
        formButtons.Add(saveButton, 0);
        var cancelButton = new ActionButton();
        cancelButton.SetValue(ActionButton.KindProperty, ActionButton.ActionKind.Cancel);
        cancelButton.Clicked += OnCancelAddClicked;
        formButtons.Add(cancelButton, 1);
        form.Children.Add(formButtons);

        AddPatternCard = new Frame { Style = FindStyle("Card"), IsVisible = false, Content = form };
        root.Children.Add(AddPatternCard);

        // Saved patterns
        var listIcon = new IconView { VerticalOptions = LayoutOptions.Center };
        listIcon.SetValue(IconView.IconProperty, MenuIcon.Clock);
        root.Children.Add(new HorizontalStackLayout
        {
            Spacing = 8,
            Children =
            {
                listIcon,
                new Label { Text = "MY PATTERNS", Style = FindStyle("SectionHeader"), Margin = new Thickness(4, 0, 0, 0) },
            },
        });

        ShareSystemsButton = new Button
        {
            Text = "Send my systems to the boat",
            Style = FindStyle("SecondaryButton"),
            HorizontalOptions = LayoutOptions.Start,
        };
        ShareSystemsButton.Clicked += OnShareSystemsClicked;
        ShareStatusLabel = WrappedCaption(null);
        ShareRow = new VerticalStackLayout
        {
            Spacing = 6,
            IsVisible = false,
            Children = { ShareSystemsButton, ShareStatusLabel },
        };
        ShareRow.SetValue(ReadOnlyLock.KeepProperty, true);
        root.Children.Add(ShareRow);

        var emptyHint = CaptionLabel("Tap the + button to create one.");
        emptyHint.HorizontalTextAlignment = TextAlignment.Center;
        PatternsList = new CollectionView
        {
            ItemsLayout = new LinearItemsLayout(ItemsLayoutOrientation.Vertical) { ItemSpacing = 10 },
            EmptyView = new VerticalStackLayout
            {
                Padding = new Thickness(24),
                VerticalOptions = LayoutOptions.Center,
                Spacing = 6,
                Children =
                {
                    new Label { Text = "No custom patterns yet", Style = FindStyle("SubHeadline"), HorizontalOptions = LayoutOptions.Center },
                    emptyHint,
                },
            },
            ItemTemplate = BuildPatternTemplate(),
        };
        root.Children.Add(PatternsList);

        var names = NameScope.GetNameScope(this) ?? new NameScope();
        NameScope.SetNameScope(this, names);
        foreach (var (name, element) in new (string, Element)[]
        {
            ("AddPatternButton", AddPatternButton),
            ("AddPatternCard", AddPatternCard),
            ("NewCodeEntry", NewCodeEntry),
            ("NewOnHoursEntry", NewOnHoursEntry),
            ("NewOffHoursEntry", NewOffHoursEntry),
            ("NewSummaryEntry", NewSummaryEntry),
            ("NewRequiresRollingCheck", NewRequiresRollingCheck),
            ("NewPairCrewSection", NewPairCrewSection),
            ("NewPairCrewCheck", NewPairCrewCheck),
            ("NewStandbyCheck", NewStandbyCheck),
            ("NewStandbyEntry", NewStandbyEntry),
            ("NewStandbyPositionLabel", NewStandbyPositionLabel),
            ("NewStandbyPositionPicker", NewStandbyPositionPicker),
            ("NewStandbySplitBeforeLabel", NewStandbySplitBeforeLabel),
            ("NewStandbySplitBeforeEntry", NewStandbySplitBeforeEntry),
            ("NewStandbySplitAfterLabel", NewStandbySplitAfterLabel),
            ("NewStandbyDayNightRow", NewStandbyDayNightRow),
            ("NewStandbyDayNightCheck", NewStandbyDayNightCheck),
            ("NewNightModeCheck", NewNightModeCheck),
            ("NewNightModePicker", NewNightModePicker),
            ("NewDogWatchesCheck", NewDogWatchesCheck),
            ("NewDogWatchHoursLabel", NewDogWatchHoursLabel),
            ("NewDogWatchHoursEntry", NewDogWatchHoursEntry),
            ("NewShortenNightGateLabel", NewShortenNightGateLabel),
            ("NewNightModeGateLabel", NewNightModeGateLabel),
            ("ValidationMessage", ValidationMessage),
            ("ShareRow", ShareRow),
            ("ShareSystemsButton", ShareSystemsButton),
            ("ShareStatusLabel", ShareStatusLabel),
            ("PatternsList", PatternsList),
        })
        {
            names.RegisterName(name, element);
            element.StyleId ??= name;
        }

        Content = new ScrollView { Content = root };
    }

    /// <summary>
    /// Returns null when there is no current application, the key is missing or the resource is not
    /// a Style, so the control falls back to default styling.
    /// </summary>
    static Style? FindStyle(string key) =>
        Application.Current?.Resources.TryGetValue(key, out var value) == true ? value as Style : null;

    static Label CaptionLabel(string? text = null) =>
        new Label { Text = text, Style = FindStyle("Caption") };

    static Label WrappedCaption(string? text)
    {
        var label = CaptionLabel(text);
        label.LineBreakMode = LineBreakMode.WordWrap;
        return label;
    }

    // A checkbox with its label beside it.
    static Grid CheckRow(CheckBox check, Label label, Thickness margin)
    {
        // The Auto column fits the checkbox and the star column gives the label the remaining
        // width, so wrapped captions wrap instead of overflowing.
        var row = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star) },
            ColumnSpacing = 6,
            Margin = margin,
        };
        check.VerticalOptions = LayoutOptions.Center;
        label.VerticalOptions = LayoutOptions.Center;
        row.Add(check, 0);
        row.Add(label, 1);
        return row;
    }
}
