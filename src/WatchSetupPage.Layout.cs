/*
 * Builds the whole Watch Setup view tree in code: five cards (start time, watch system, mid-race
 * change, specialists, reminders) stacked in a vertical layout inside a scroll view. The fields
 * keep the controls that the page's handlers later fill, show or hide, and many start hidden.
 */
namespace SyneVan;

public partial class WatchSetupPage : ContentPage
{
    private ScrollView PageScroll;
    private Label ReadOnlyBanner;
    private Button GenerateButton;
    private TimePicker WatchStartTimePicker;
    private Label SystemDetailsHeader;
    private Button ChangeSystemButton;
    private Label SystemNoneLabel;
    private Label SystemSummaryLabel;
    /// <summary>
    /// Hours, Rest and Shifts facts sit in columns 0, 2 and 4 of row 0, with divider lines in
    /// columns 1 and 3.
    /// </summary>
    private Grid SystemFactsGrid;
    private Grid HoursFact;
    private Label SystemHoursLabel;
    private Label SystemStandbyLabel;
    private BoxView FactsDivider1;
    private Grid RestFact;
    private Label SystemSleepPercentLabel;
    private Label SystemSleepSubLabel;
    private BoxView FactsDivider2;
    private Grid ShiftsFact;
    private Label SystemShiftTypeLabel;
    private Label SystemShiftTypeDetail;
    private VerticalStackLayout SystemFlagsStack;
    private Label SystemPairLabel;
    private Label SystemShortenNightLabel;
    private Switch SecondSystemSwitch;
    private VerticalStackLayout SecondSystemPanel;
    private VerticalStackLayout ChangeoverList;
    private Button AddChangeoverButton;
    private Frame SpecialistsCard;
    private Label SpecialistsHint;
    private Grid SpecialistsGrid;
    private Picker SkipperPicker;
    private Picker CrewBossPicker;
    private Frame RemindersCard;
    private Grid ReminderGrid;
    private Button AddCustomReminderButton;
    private VerticalStackLayout AddCustomReminderCard;
    private Entry NewReminderLabelEntry;
    private Entry NewReminderIntervalEntry;

    // ── Layout ───────────────────────────────────────────────────────────────

    private static object Resource(string key) => Application.Current!.Resources[key];

    /// <summary>
    /// Assigns every field above, so it must run before any of them is read.
    /// </summary>
    private void InitializeComponent()
    {
        Title = "Watch Setup";
        var navBar = new NavBar();
        navBar.SetValue(NavBar.PageTitleProperty, "Watch Setup");
        Shell.SetTitleView(this, navBar);

        var content = new VerticalStackLayout { Padding = new Thickness(16), Spacing = 16 };

        ReadOnlyBanner = new Label
        {
            Style = (Style)Resource("Caption"),
            LineBreakMode = LineBreakMode.WordWrap,
            IsVisible = false,
        };
        ReadOnlyBanner.SetDynamicResource(Label.TextColorProperty, "BrandAmber");
        content.Add(ReadOnlyBanner);

        GenerateButton = new Button { Text = "Generate schedule" };
        GenerateButton.Clicked += OnGenerateClicked;
        content.Add(GenerateButton);

        // ── Watch start time card ────────────────────────────────────────────

        WatchStartTimePicker = new TimePicker { HorizontalOptions = LayoutOptions.Start };
        var startGrid = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star) },
            ColumnSpacing = 12,
        };
        startGrid.Add(new IconView { Icon = MenuIcon.Clock, Size = 44, Disc = true, VerticalOptions = LayoutOptions.Start }, 0);
        startGrid.Add(new VerticalStackLayout
        {
            Spacing = 2,
            Children =
            {
                new Label { Text = "WATCH SYSTEM START AT", Style = (Style)Resource("SectionHeader") },
                WatchStartTimePicker,
                new Label
                {
                    Text = "Time of day the first watch begins. If it's earlier in the day than the race start, it's taken as the next day. Defaults to the race start.",
                    Style = (Style)Resource("Caption"),
                    FontSize = (double)Resource("FontSizeMicro"),
                    LineBreakMode = LineBreakMode.WordWrap,
                },
            },
        }, 1);
        content.Add(new Frame { Style = (Style)Resource("Card"), Content = startGrid });

        // ── Watch system card ────────────────────────────────────────────────

        SystemDetailsHeader = new Label
        {
            Text = "Watch system",
            FontFamily = "OpenSansSemibold",
            FontSize = (double)Resource("FontSizeTitle"),
            LineBreakMode = LineBreakMode.WordWrap,
            VerticalOptions = LayoutOptions.Center,
        };
        SystemDetailsHeader.SetDynamicResource(Label.TextColorProperty, "BrandTeal");

        ChangeSystemButton = new Button
        {
            Text = "Change",
            Style = (Style)Resource("TintButtonPurple"),
            FontSize = (double)Resource("FontSizeLabel"),
            Padding = new Thickness(12, 4),
            HeightRequest = 34,
            MinimumHeightRequest = 34,
            VerticalOptions = LayoutOptions.Start,
        };
        ChangeSystemButton.Clicked += OnChangeSystemClicked;
        ChangeSystemButton.SetValue(ReadOnlyLock.KeepProperty, true);

        var systemHeaderGrid = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
            ColumnSpacing = 8,
        };
        systemHeaderGrid.Add(SystemDetailsHeader, 0);
        systemHeaderGrid.Add(ChangeSystemButton, 1);

        SystemNoneLabel = new Label
        {
            Text = "No system chosen yet — tap Change to pick one.",
            Style = (Style)Resource("Caption"),
        };
        SystemSummaryLabel = new Label
        {
            Style = (Style)Resource("Caption"),
            LineBreakMode = LineBreakMode.WordWrap,
            IsVisible = false,
        };

        var systemGrid = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star) },
            ColumnSpacing = 12,
        };
        systemGrid.Add(new IconView { Icon = MenuIcon.Crew, Size = 44, Disc = true, VerticalOptions = LayoutOptions.Start }, 0);
        systemGrid.Add(new VerticalStackLayout
        {
            Spacing = 4,
            Children = { systemHeaderGrid, SystemNoneLabel, SystemSummaryLabel },
        }, 1);

        SystemFactsGrid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
            },
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
            },
            ColumnSpacing = 10,
            RowSpacing = 0,
            IsVisible = false,
        };
        SystemFactsGrid.SizeChanged += OnSystemFactsSizeChanged;

        // Hours
        SystemHoursLabel = new Label
        {
            FontFamily = "OpenSansSemibold",
            FontSize = (double)Resource("FontSizeLabel"),
            LineBreakMode = LineBreakMode.WordWrap,
        };
        SystemStandbyLabel = new Label
        {
            Style = (Style)Resource("Caption"),
            FontSize = (double)Resource("FontSizeMicro"),
            LineBreakMode = LineBreakMode.WordWrap,
            IsVisible = false,
        };
        HoursFact = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star) },
            ColumnSpacing = 8,
        };
        HoursFact.Add(new IconView
        {
            Icon = MenuIcon.Clock,
            Size = 22,
            VerticalOptions = LayoutOptions.Start,
            Margin = new Thickness(0, 2, 0, 0),
        }, 0);
        HoursFact.Add(new VerticalStackLayout
        {
            Spacing = 0,
            Children =
            {
                new Label { Text = "Hours", Style = (Style)Resource("Caption"), FontSize = (double)Resource("FontSizeMicro") },
                SystemHoursLabel,
                SystemStandbyLabel,
            },
        }, 1);
        SystemFactsGrid.Add(HoursFact, 0, 0);

        FactsDivider1 = new BoxView { WidthRequest = 1, VerticalOptions = LayoutOptions.Fill };
        FactsDivider1.SetDynamicResource(BoxView.ColorProperty, "BrandStroke");
        SystemFactsGrid.Add(FactsDivider1, 1, 0);

        // Rest
        SystemSleepPercentLabel = new Label
        {
            FontFamily = "OpenSansSemibold",
            FontSize = (double)Resource("FontSizeLabel"),
            LineBreakMode = LineBreakMode.WordWrap,
        };
        SystemSleepSubLabel = new Label
        {
            Text = "per day",
            Style = (Style)Resource("Caption"),
            FontSize = (double)Resource("FontSizeMicro"),
        };
        RestFact = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star) },
            ColumnSpacing = 8,
        };
        RestFact.Add(new IconView
        {
            Icon = MenuIcon.Moon,
            Size = 22,
            VerticalOptions = LayoutOptions.Start,
            Margin = new Thickness(0, 2, 0, 0),
        }, 0);
        RestFact.Add(new VerticalStackLayout
        {
            Spacing = 0,
            Children =
            {
                new Label { Text = "Rest", Style = (Style)Resource("Caption"), FontSize = (double)Resource("FontSizeMicro") },
                SystemSleepPercentLabel,
                SystemSleepSubLabel,
            },
        }, 1);
        SystemFactsGrid.Add(RestFact, 2, 0);

        FactsDivider2 = new BoxView { WidthRequest = 1, VerticalOptions = LayoutOptions.Fill };
        FactsDivider2.SetDynamicResource(BoxView.ColorProperty, "BrandStroke");
        SystemFactsGrid.Add(FactsDivider2, 3, 0);

        // Shifts
        SystemShiftTypeLabel = new Label
        {
            FontFamily = "OpenSansSemibold",
            FontSize = (double)Resource("FontSizeLabel"),
            LineBreakMode = LineBreakMode.WordWrap,
        };
        SystemShiftTypeLabel.SetDynamicResource(Label.TextColorProperty, "BrandTeal");
        SystemShiftTypeDetail = new Label
        {
            Style = (Style)Resource("Caption"),
            FontSize = (double)Resource("FontSizeMicro"),
            LineBreakMode = LineBreakMode.WordWrap,
        };
        ShiftsFact = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star) },
            ColumnSpacing = 8,
        };
        ShiftsFact.Add(new IconView
        {
            Icon = MenuIcon.Rotate,
            Size = 22,
            VerticalOptions = LayoutOptions.Start,
            Margin = new Thickness(0, 2, 0, 0),
        }, 0);
        ShiftsFact.Add(new VerticalStackLayout
        {
            Spacing = 0,
            Children =
            {
                new Label { Text = "Shifts", Style = (Style)Resource("Caption"), FontSize = (double)Resource("FontSizeMicro") },
                SystemShiftTypeLabel,
                SystemShiftTypeDetail,
            },
        }, 1);
        SystemFactsGrid.Add(ShiftsFact, 4, 0);

        SystemPairLabel = new Label
        {
            Text = "✓ Crew in pairs",
            Style = (Style)Resource("Caption"),
            IsVisible = false,
        };
        SystemPairLabel.SetDynamicResource(Label.TextColorProperty, "BrandAqua");
        SystemShortenNightLabel = new Label
        {
            Text = "✓ Shorten night watches",
            Style = (Style)Resource("Caption"),
            IsVisible = false,
        };
        SystemShortenNightLabel.SetDynamicResource(Label.TextColorProperty, "BrandAqua");
        SystemFlagsStack = new VerticalStackLayout
        {
            Spacing = 2,
            IsVisible = false,
            Children = { SystemPairLabel, SystemShortenNightLabel },
        };

        content.Add(new Frame
        {
            Style = (Style)Resource("Card"),
            Content = new VerticalStackLayout
            {
                Spacing = 12,
                Children = { systemGrid, SystemFactsGrid, SystemFlagsStack },
            },
        });

        // ── Mid-race system change card ──────────────────────────────────────

        SecondSystemSwitch = new Switch { VerticalOptions = LayoutOptions.Start };
        SecondSystemSwitch.Toggled += OnSecondSystemToggled;

        var secondSystemGrid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
            },
            ColumnSpacing = 12,
        };
        secondSystemGrid.Add(new IconView { Icon = MenuIcon.Shuffle, Size = 44, Disc = true, VerticalOptions = LayoutOptions.Start }, 0);
        secondSystemGrid.Add(new VerticalStackLayout
        {
            Spacing = 4,
            Children =
            {
                new Label { Text = "CHANGE SYSTEM MID-RACE", Style = (Style)Resource("SectionHeader") },
                new Label
                {
                    Text = "Run a second pattern for the rest of the race — e.g. a hard rotation while the fleet is close, easing off once it spreads out.",
                    Style = (Style)Resource("Caption"),
                    FontSize = (double)Resource("FontSizeMicro"),
                    LineBreakMode = LineBreakMode.WordWrap,
                },
            },
        }, 1);
        secondSystemGrid.Add(SecondSystemSwitch, 2);

        ChangeoverList = new VerticalStackLayout { Spacing = 4 };
        AddChangeoverButton = new Button
        {
            Text = "+ Add another switch-over",
            Style = (Style)Resource("SecondaryButton"),
            HorizontalOptions = LayoutOptions.Start,
            FontSize = (double)Resource("FontSizeLabel"),
            Padding = new Thickness(12, 4),
            HeightRequest = 34,
            MinimumHeightRequest = 34,
            Margin = new Thickness(0, 6, 0, 0),
        };
        AddChangeoverButton.Clicked += OnAddChangeoverClicked;
        SecondSystemPanel = new VerticalStackLayout
        {
            Spacing = 6,
            IsVisible = false,
            Children = { ChangeoverList, AddChangeoverButton },
        };

        content.Add(new Frame
        {
            Style = (Style)Resource("Card"),
            Content = new VerticalStackLayout
            {
                Spacing = 6,
                Children = { secondSystemGrid, SecondSystemPanel },
            },
        });

        // ── Watch specialists card ───────────────────────────────────────────

        SpecialistsHint = new Label
        {
            Style = (Style)Resource("Caption"),
            LineBreakMode = LineBreakMode.WordWrap,
            Text = "Tick who fills each role this race — one per watch keeps them on opposite watches. Choose which roles show in Settings.",
        };
        var specialistsHeaderGrid = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star) },
            ColumnSpacing = 12,
        };
        specialistsHeaderGrid.Add(new IconView { Icon = MenuIcon.Star, Size = 44, Disc = true, VerticalOptions = LayoutOptions.Start }, 0);
        specialistsHeaderGrid.Add(new VerticalStackLayout
        {
            Spacing = 4,
            Children =
            {
                new Label { Text = "WATCH SPECIALISTS", Style = (Style)Resource("SectionHeader") },
                SpecialistsHint,
            },
        }, 1);

        SpecialistsGrid = new Grid { RowSpacing = 2, ColumnSpacing = 4 };

        var specialistsDivider = new BoxView { HeightRequest = 1, Margin = new Thickness(0, 8, 0, 4) };
        specialistsDivider.SetDynamicResource(BoxView.ColorProperty, "BrandStroke");

        SkipperPicker = new Picker { VerticalOptions = LayoutOptions.Center };
        SkipperPicker.SelectedIndexChanged += OnSkipperChanged;
        CrewBossPicker = new Picker { VerticalOptions = LayoutOptions.Center };
        CrewBossPicker.SelectedIndexChanged += OnCrewBossChanged;

        var leadersGrid = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star) },
            RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto) },
            ColumnSpacing = 12,
            RowSpacing = 6,
        };
        leadersGrid.Add(new Label
        {
            Text = "Skipper",
            VerticalOptions = LayoutOptions.Center,
            FontSize = (double)Resource("FontSizeSubtitle"),
        }, 0, 0);
        leadersGrid.Add(new Grid { Children = { SkipperPicker, new PickerCaret() } }, 1, 0);
        leadersGrid.Add(new Label
        {
            Text = "Crew Boss",
            VerticalOptions = LayoutOptions.Center,
            FontSize = (double)Resource("FontSizeSubtitle"),
        }, 0, 1);
        leadersGrid.Add(new Grid { Children = { CrewBossPicker, new PickerCaret() } }, 1, 1);

        SpecialistsCard = new Frame
        {
            Style = (Style)Resource("Card"),
            Content = new VerticalStackLayout
            {
                Spacing = 8,
                Children = { specialistsHeaderGrid, SpecialistsGrid, specialistsDivider, leadersGrid },
            },
        };
        content.Add(SpecialistsCard);

        // ── Reminders card ───────────────────────────────────────────────────

        ReminderGrid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
            },
            RowSpacing = 10,
            ColumnSpacing = 10,
        };

        AddCustomReminderButton = new Button
        {
            Text = "+ Add a custom reminder",
            Style = (Style)Resource("SecondaryButton"),
        };
        AddCustomReminderButton.Clicked += OnShowAddCustomReminderClicked;

        NewReminderLabelEntry = new Entry { Placeholder = "e.g. Check bilge, log position" };
        NewReminderLabelEntry.SetValue(AutoCapitalize.SentenceProperty, true);

        NewReminderIntervalEntry = new Entry
        {
            Text = "4",
            Keyboard = Keyboard.Numeric,
            WidthRequest = 56,
            HorizontalTextAlignment = TextAlignment.Center,
        };
        var intervalGrid = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
            ColumnSpacing = 8,
        };
        intervalGrid.Add(new Label { Text = "Every (hours)", VerticalOptions = LayoutOptions.Center }, 0);
        intervalGrid.Add(NewReminderIntervalEntry, 1);

        var addReminderButton = new Button
        {
            Text = "Add",
            MinimumWidthRequest = (double)Resource("ActionButtonWidth"),
        };
        addReminderButton.Clicked += OnAddCustomReminderClicked;
        var cancelReminderButton = new ActionButton { Kind = ActionButton.ActionKind.Cancel };
        cancelReminderButton.Clicked += OnCancelAddCustomReminderClicked;

        AddCustomReminderCard = new VerticalStackLayout
        {
            Spacing = 8,
            IsVisible = false,
            Children =
            {
                NewReminderLabelEntry,
                intervalGrid,
                new HorizontalStackLayout
                {
                    Spacing = 8,
                    Children = { addReminderButton, cancelReminderButton },
                },
            },
        };

        RemindersCard = new Frame
        {
            Style = (Style)Resource("Card"),
            Content = new VerticalStackLayout
            {
                Spacing = 10,
                Children =
                {
                    new HorizontalStackLayout
                    {
                        Spacing = 8,
                        Children =
                        {
                            new IconView { Icon = MenuIcon.Bell, VerticalOptions = LayoutOptions.Center },
                            new Label { Text = "REMINDERS", Style = (Style)Resource("SectionHeader") },
                        },
                    },
                    new Label
                    {
                        Text = "Reminders that will show for everyone. Individual crew reminders can be set on each crew login in crew menu.",
                        Style = (Style)Resource("Caption"),
                        LineBreakMode = LineBreakMode.WordWrap,
                    },
                    ReminderGrid,
                    AddCustomReminderButton,
                    AddCustomReminderCard,
                },
            },
        };
        content.Add(RemindersCard);

        PageScroll = new ScrollView { Content = content };
        Content = PageScroll;
    }
}
