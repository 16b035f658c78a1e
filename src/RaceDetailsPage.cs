/*
 * Builds the race details page entirely in code: InitializeComponent creates every named control,
 * hooks its events to the page's handlers, and nests the controls into three styled section frames
 * inside one scroll view. Small static helpers supply the recurring pieces, such as labels styled
 * from application resources, captioned field headers, section headers and divider lines. Some
 * rows start hidden, including the regatta fields, the class-start hints, the sailing-instructions
 * view and the end-race button. Every field is null until InitializeComponent assigns it.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Storage;

namespace SyneVan;

public partial class RaceDetailsPage : ContentPage
{
    private Label ReadOnlyBanner;
    private Button StartNewRaceTopButton;
    private ActionButton SaveDetailsButton;
    private GraphicsView BasicsIcon;
    private GraphicsView RaceNameIcon;
    private Entry RaceNameEntry;
    private GraphicsView CourseIcon;
    private Picker CoursePicker;
    private Label NoWatchKeepingLabel;
    private GraphicsView RaceDateIcon;
    private DatePicker RaceDatePicker;
    private GraphicsView StartTimeIcon;
    private TimePicker StartTimePicker;
    private Grid RegattaGrid;
    private GraphicsView RaceEndDateIcon;
    private DatePicker RaceEndDatePicker;
    private GraphicsView RacesPerDayIcon;
    private Entry RacesPerDayEntry;
    private Label RegattaHintLabel;
    private HorizontalStackLayout ApNoteRow;
    private GraphicsView ApNotePennant;
    private Label ApNoteLabel;
    private Switch BoatCallSwitch;
    private Grid BoatCallTimeRow;
    private TimePicker BoatCallTimePicker;
    private Label BoatCallHintLabel;
    private GraphicsView SequenceIcon;
    private GraphicsView RatingListIcon;
    private Picker RatingListPicker;
    private Label ClassStartsLabel;
    private Switch ClassStartsSwitch;
    private VerticalStackLayout ClassStartsList;
    private Button AddClassStartButton;
    private Label ClassStartsHintLabel;
    private GraphicsView InformationIcon;
    private Entry DistanceEntry;
    private VerticalStackLayout DurationStack;
    private Entry DurationEntry;
    private Label SailingInstructionsLabel;
    private Grid SailingInstructionsView;
    private Label SailingInstructionsLink;
    private ActionButton EditSailingInstructionsButton;
    private Entry RaceEntryUrlEntry;
    private Label VoyageLabel;
    private Grid VoyageGrid;
    private Entry LastPortEntry;
    private Entry NextPortEntry;
    private Button EndRaceButton;
    private Button StartNewRaceButton;

    /// <summary>
    /// The order of each Children list is the on-screen order from top to bottom. Children passed
    /// through InColumn go in the second grid column, and all others stay in column 0. The top and
    /// bottom start buttons share OnStartNewRaceClicked.
    /// </summary>
    private void InitializeComponent()
    {
        Title = "Race details";
        var navBar = new NavBar();
        navBar.SetValue(NavBar.PageTitleProperty, "Race details");
        Shell.SetTitleView(this, navBar);

        // Top of the page: read-only banner and the race actions.
        ReadOnlyBanner = new Label { Style = StyleResource("RaceDetailsHint"), IsVisible = false };
        ReadOnlyBanner.SetDynamicResource(Label.TextColorProperty, "BrandAmber");

        StartNewRaceTopButton = new Button { Text = "Start race", IsVisible = false };
        StartNewRaceTopButton.Clicked += OnStartNewRaceClicked;

        SaveDetailsButton = new ActionButton();
        SaveDetailsButton.SetValue(ActionButton.KindProperty, ActionButton.ActionKind.Save);
        SaveDetailsButton.Clicked += OnSaveClicked;

        // Race section.
        BasicsIcon = new GraphicsView();
        RaceNameIcon = new GraphicsView();
        RaceNameEntry = new Entry { Placeholder = "Race name" };
        RaceNameEntry.SetValue(AutoCapitalize.WordsProperty, true);

        CourseIcon = new GraphicsView();
        CoursePicker = new Picker { HorizontalOptions = LayoutOptions.Fill };
        CoursePicker.SelectedIndexChanged += OnCourseChanged;
        NoWatchKeepingLabel = HintLabel("No watch rotation needed for this course — Watch system, Schedule and Watch chart are hidden on the Race hub.");
        NoWatchKeepingLabel.IsVisible = false;

        RaceDateIcon = new GraphicsView();
        RaceDatePicker = new DatePicker { HorizontalOptions = LayoutOptions.Fill };
        StartTimeIcon = new GraphicsView();
        StartTimePicker = new TimePicker { HorizontalOptions = LayoutOptions.Start };

        RaceEndDateIcon = new GraphicsView();
        RaceEndDatePicker = new DatePicker { HorizontalOptions = LayoutOptions.Fill };
        RacesPerDayIcon = new GraphicsView();
        RacesPerDayEntry = new Entry
        {
            Keyboard = Keyboard.Numeric,
            HorizontalTextAlignment = TextAlignment.Center,
            HorizontalOptions = LayoutOptions.Start,
        };
        RegattaGrid = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star) },
            ColumnSpacing = 12,
            IsVisible = false,
            Children =
            {
                new VerticalStackLayout
                {
                    Spacing = 4,
                    Children = { FieldHeader(RaceEndDateIcon, "Last day"), RaceEndDatePicker },
                },
                InColumn(new VerticalStackLayout
                {
                    Spacing = 4,
                    Children = { FieldHeader(RacesPerDayIcon, "Races per day"), RacesPerDayEntry },
                }, 1),
            },
        };
        RegattaHintLabel = MicroHintLabel("The date above is the first day and the time is the expected start each day. The race window ends on the last day.");
        RegattaHintLabel.IsVisible = false;

        ApNotePennant = new GraphicsView { WidthRequest = 26, HeightRequest = 15, VerticalOptions = LayoutOptions.Center };
        ApNoteLabel = new Label { Style = StyleResource("RaceDetailsHint"), VerticalOptions = LayoutOptions.Center };
        ApNoteLabel.SetDynamicResource(Label.TextColorProperty, "BrandAmber");
        ApNoteRow = new HorizontalStackLayout
        {
            Spacing = 8,
            IsVisible = false,
            Children = { ApNotePennant, ApNoteLabel },
        };

        BoatCallSwitch = InColumn(new Switch { VerticalOptions = LayoutOptions.Center }, 1);
        BoatCallSwitch.Toggled += OnBoatCallToggled;
        BoatCallTimePicker = InColumn(new TimePicker { HorizontalOptions = LayoutOptions.Start }, 1);
        var boatCallTimeLabel = FieldLabel("Boat call time");
        boatCallTimeLabel.VerticalOptions = LayoutOptions.Center;
        BoatCallTimeRow = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star) },
            ColumnSpacing = 12,
            Children = { boatCallTimeLabel, BoatCallTimePicker },
        };
        BoatCallHintLabel = MicroHintLabel("Taken as the race day, or the evening before if it is later in the day than the start.");

        var raceSection = new Frame
        {
            Style = StyleResource("RaceDetailsSection"),
            Content = new VerticalStackLayout
            {
                Spacing = 14,
                Children =
                {
                    SectionHeader(BasicsIcon, "RACE", "The essentials for this race."),
                    new VerticalStackLayout
                    {
                        Spacing = 4,
                        Children = { FieldHeader(RaceNameIcon, "Race name"), RaceNameEntry },
                    },
                    new VerticalStackLayout
                    {
                        Spacing = 4,
                        Children =
                        {
                            FieldHeader(CourseIcon, "Course"),
                            new Grid { Children = { CoursePicker, new PickerCaret() } },
                            NoWatchKeepingLabel,
                        },
                    },
                    new Grid
                    {
                        ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star) },
                        ColumnSpacing = 12,
                        Children =
                        {
                            new VerticalStackLayout
                            {
                                Spacing = 4,
                                Children = { FieldHeader(RaceDateIcon, "Race date"), RaceDatePicker },
                            },
                            InColumn(new VerticalStackLayout
                            {
                                Spacing = 4,
                                Children = { FieldHeader(StartTimeIcon, "Start time"), StartTimePicker },
                            }, 1),
                        },
                    },
                    RegattaGrid,
                    RegattaHintLabel,
                    ApNoteRow,
                    Divider(),
                    new Grid
                    {
                        ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
                        ColumnSpacing = 12,
                        Children =
                        {
                            new VerticalStackLayout
                            {
                                Spacing = 2,
                                Children =
                                {
                                    FieldLabel("Boat call (crew due aboard)"),
                                    HintLabel("Set a separate crew call time when everyone needs to be aboard before the gun."),
                                },
                            },
                            BoatCallSwitch,
                        },
                    },
                    BoatCallTimeRow,
                    BoatCallHintLabel,
                },
            },
        };

        // Start sequence section.
        SequenceIcon = new GraphicsView();
        RatingListIcon = new GraphicsView();
        RatingListPicker = new Picker { HorizontalOptions = LayoutOptions.Fill };
        RatingListPicker.SelectedIndexChanged += OnRatingListChanged;

        ClassStartsLabel = FieldLabel("Other classes have a different start");
        ClassStartsSwitch = InColumn(new Switch { VerticalOptions = LayoutOptions.Center }, 1);
        ClassStartsSwitch.Toggled += OnClassStartsToggled;
        ClassStartsList = new VerticalStackLayout { Spacing = 8 };

        AddClassStartButton = new Button
        {
            Text = "Add a class start",
            Style = StyleResource("SecondaryButton"),
            IsVisible = false,
        };
        AddClassStartButton.Clicked += OnAddClassStartClicked;

        ClassStartsHintLabel = MicroHintLabel("The Handicap ladder measures each boat's elapsed time from its own class gun. Classes with no row here start with us.");
        ClassStartsHintLabel.IsVisible = false;

        var sequenceSection = new Frame
        {
            Style = StyleResource("RaceDetailsSection"),
            Content = new VerticalStackLayout
            {
                Spacing = 12,
                Children =
                {
                    SectionHeader(SequenceIcon, "START SEQUENCE", "Set class ratings and class guns."),
                    new VerticalStackLayout
                    {
                        Spacing = 4,
                        Children =
                        {
                            FieldHeader(RatingListIcon, "Class ratings"),
                            new Grid { Children = { RatingListPicker, new PickerCaret() } },
                            HintLabel("The class bands this race uses to put each boat in a class. Make and edit lists in Settings ▸ Race."),
                        },
                    },
                    Divider(),
                    new Grid
                    {
                        ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
                        ColumnSpacing = 12,
                        Children =
                        {
                            new VerticalStackLayout
                            {
                                Spacing = 2,
                                Children =
                                {
                                    ClassStartsLabel,
                                    HintLabel("Add each class's individual gun time when the fleet does not start together."),
                                },
                            },
                            ClassStartsSwitch,
                        },
                    },
                    ClassStartsList,
                    AddClassStartButton,
                    ClassStartsHintLabel,
                },
            },
        };

        // Race information section.
        InformationIcon = new GraphicsView();
        DistanceEntry = new Entry
        {
            Keyboard = Keyboard.Numeric,
            Placeholder = "Optional",
            HorizontalTextAlignment = TextAlignment.Center,
            HorizontalOptions = LayoutOptions.Start,
        };
        DurationEntry = new Entry
        {
            Keyboard = Keyboard.Numeric,
            HorizontalTextAlignment = TextAlignment.Center,
            HorizontalOptions = LayoutOptions.Start,
        };
        DurationStack = InColumn(new VerticalStackLayout
        {
            Spacing = 4,
            Children = { FieldLabel("Duration (hours)"), DurationEntry },
        }, 1);

        SailingInstructionsLabel = FieldLabel("Sailing Instructions (optional)");
        SailingInstructionsLink = new Label
        {
            TextDecorations = TextDecorations.Underline,
            LineBreakMode = LineBreakMode.TailTruncation,
            VerticalOptions = LayoutOptions.Center,
        };
        SailingInstructionsLink.SetDynamicResource(Label.TextColorProperty, "BrandTeal");
        var openSailingInstructions = new TapGestureRecognizer();
        openSailingInstructions.Tapped += OnOpenSailingInstructionsTapped;
        SailingInstructionsLink.GestureRecognizers.Add(openSailingInstructions);

        EditSailingInstructionsButton = InColumn(new ActionButton(), 1);
        EditSailingInstructionsButton.SetValue(ActionButton.KindProperty, ActionButton.ActionKind.Edit);
        EditSailingInstructionsButton.Clicked += OnEditSailingInstructionsClicked;

        SailingInstructionsView = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
            ColumnSpacing = 8,
            IsVisible = false,
            Children = { SailingInstructionsLink, EditSailingInstructionsButton },
        };
        RaceEntryUrlEntry = new Entry { Placeholder = "https://...", Keyboard = Keyboard.Url };

        VoyageLabel = FieldLabel("Voyage (for the crew manifest at arrival)");
        LastPortEntry = new Entry { Placeholder = "From (e.g. Cowes)" };
        LastPortEntry.SetValue(AutoCapitalize.WordsProperty, true);
        NextPortEntry = InColumn(new Entry { Placeholder = "To (e.g. Cherbourg)" }, 1);
        NextPortEntry.SetValue(AutoCapitalize.WordsProperty, true);
        VoyageGrid = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star) },
            ColumnSpacing = 12,
            Children = { LastPortEntry, NextPortEntry },
        };

        var informationSection = new Frame
        {
            Style = StyleResource("RaceDetailsSection"),
            Content = new VerticalStackLayout
            {
                Spacing = 14,
                Children =
                {
                    SectionHeader(InformationIcon, "RACE INFORMATION", "Distance, documents and voyage details."),
                    new Grid
                    {
                        ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star) },
                        ColumnSpacing = 12,
                        Children =
                        {
                            new VerticalStackLayout
                            {
                                Spacing = 4,
                                Children = { FieldLabel("Distance (nm)"), DistanceEntry },
                            },
                            DurationStack,
                        },
                    },
                    new VerticalStackLayout
                    {
                        Spacing = 4,
                        Children = { SailingInstructionsLabel, SailingInstructionsView, RaceEntryUrlEntry },
                    },
                    new VerticalStackLayout
                    {
                        Spacing = 4,
                        Children = { VoyageLabel, VoyageGrid },
                    },
                },
            },
        };

        // Bottom of the page.
        EndRaceButton = new Button { Text = "End race now", IsVisible = false };
        EndRaceButton.Clicked += OnEndRaceClicked;

        StartNewRaceButton = new Button { Text = "Start race" };
        StartNewRaceButton.Clicked += OnStartNewRaceClicked;

        Content = new ScrollView
        {
            Content = new VerticalStackLayout
            {
                Padding = new Thickness(16),
                Spacing = 16,
                Children =
                {
                    ReadOnlyBanner,
                    StartNewRaceTopButton,
                    SaveDetailsButton,
                    raceSection,
                    sequenceSection,
                    informationSection,
                    EndRaceButton,
                    StartNewRaceButton,
                },
            },
        };
    }

    /// <summary>Looks up an application resource, as a static resource reference does.</summary>
    private static object? AppResource(string key) =>
        Application.Current is not null && Application.Current.Resources.TryGetValue(key, out var value)
            ? value
            : null;

    /// <summary>
    /// Returns null when the key is absent or the resource is not a Style, so the control keeps its
    /// default look.
    /// </summary>
    private static Style? StyleResource(string key) => AppResource(key) as Style;

    /// <summary>
    /// Sets the Grid.Column attached property and returns the same view, so the call can be used
    /// inline inside collection initializers.
    /// </summary>
    private static T InColumn<T>(T view, int column) where T : BindableObject
    {
        Grid.SetColumn(view, column);
        return view;
    }

    private static Label FieldLabel(string text) =>
        new Label { Text = text, Style = StyleResource("RaceDetailsFieldLabel") };

    private static Label HintLabel(string text) =>
        new Label { Text = text, Style = StyleResource("RaceDetailsHint") };

    private static Label MicroHintLabel(string text)
    {
        var label = HintLabel(text);
        // The cast throws if FontSizeMicro is missing or is not a boxed double.
        label.FontSize = (double)AppResource("FontSizeMicro")!;
        return label;
    }

    /// <summary>Small icon beside a field's caption.</summary>
    private static HorizontalStackLayout FieldHeader(GraphicsView icon, string text)
    {
        // This resizes the GraphicsView that is passed in, so each icon field is given its caption
        // size here.
        icon.WidthRequest = 18;
        icon.HeightRequest = 18;
        return new HorizontalStackLayout
        {
            Spacing = 5,
            Children = { icon, FieldLabel(text) },
        };
    }

    /// <summary>Large icon with a section heading and a hint under it.</summary>
    private static Grid SectionHeader(GraphicsView icon, string heading, string hint)
    {
        // 44 matches the fixed width of the first column, so the icon fills that column exactly.
        icon.WidthRequest = 44;
        icon.HeightRequest = 44;
        var titles = InColumn(new VerticalStackLayout
        {
            Spacing = 1,
            VerticalOptions = LayoutOptions.Center,
            Children =
            {
                new Label { Text = heading, Style = StyleResource("RaceDetailsHeading") },
                HintLabel(hint),
            },
        }, 1);
        return new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(new GridLength(44)), new ColumnDefinition(GridLength.Star) },
            ColumnSpacing = 10,
            Children = { icon, titles },
        };
    }

    private static BoxView Divider()
    {
        var line = new BoxView { HeightRequest = 1, Margin = new Thickness(0, 2) };
        // A dynamic resource lets the line colour follow later changes to BrandStroke, such as a
        // theme switch.
        line.SetDynamicResource(BoxView.ColorProperty, "BrandStroke");
        return line;
    }
}
