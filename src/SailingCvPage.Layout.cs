/*
 * Builds the Sailing CV page entirely in code: InitializeComponent creates each control, keeps the
 * ones the page's handlers update in fields, and stacks the cards into RootStack inside a
 * ScrollView. Event wiring happens as each control is created. Several sections start hidden (the
 * view-only note, the bio editor, the race form, the Cancel edit button, the filter panel and the
 * empty-races note) and are shown by other page logic. Styles and font sizes are looked up from
 * application resources once, at build time.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace SyneVan;

/// <summary>
/// The Sailing CV screen. From top to bottom it shows a header card with your
/// name and roles, an "About" card for a short bio, a Qualifications card, an
/// Experience summary, the add/edit race form, the filterable Races list and a
/// Share CV button.
/// </summary>
public partial class SailingCvPage : ContentPage
{
    /// <summary>
    /// Each field is only assigned by InitializeComponent, so none may be read before it runs.
    /// </summary>
    private VerticalStackLayout RootStack = null!;
    private Label NameLabel = null!;
    private Label RolesLabel = null!;
    private Label ViewOnlyNote = null!;
    private Frame AboutCard = null!;
    private Label BioLabel = null!;
    private ActionButton EditBioButton = null!;
    private Editor BioEditor = null!;
    private Grid BioEditButtons = null!;
    private Frame QualificationsCard = null!;
    private Label NoQualificationsLabel = null!;
    private VerticalStackLayout QualificationsList = null!;
    private Button AddQualificationButton = null!;
    private VerticalStackLayout SummaryList = null!;
    private Button ShowRaceFormButton = null!;
    private Frame RaceFormFrame = null!;
    private Label AddRaceHeader = null!;
    private Picker RaceNamePicker = null!;
    private Entry RaceYearEntry = null!;
    private Picker RaceBoatPicker = null!;
    private Picker RaceBoatTypePicker = null!;
    private Picker RaceRolePicker = null!;
    private Entry RaceLengthEntry = null!;
    private Entry RaceCountEntry = null!;
    private Entry RaceOverallPosEntry = null!;
    private Entry RaceOverallFleetEntry = null!;
    private Entry RaceClassPosEntry = null!;
    private Entry RaceClassFleetEntry = null!;
    private Button AddRaceButton = null!;
    private ActionButton CancelEditButton = null!;
    private Button FilterButton = null!;
    private VerticalStackLayout FilterPanel = null!;
    private Picker FilterTypePicker = null!;
    private Picker FilterYearPicker = null!;
    private Picker FilterBoatPicker = null!;
    private Switch FilterPodiumSwitch = null!;
    private Label FilterCountLabel = null!;
    private Label NoRacesLabel = null!;
    private VerticalStackLayout RacesList = null!;
    private Button ShareButton = null!;

    /// <summary>
    /// Controls are added in the order they appear on screen.
    /// </summary>
    private void InitializeComponent()
    {
        Title = "Sailing CV";
        var navBar = new NavBar();
        navBar.SetValue(NavBar.PageTitleProperty, "Sailing CV");
        Shell.SetTitleView(this, navBar);

        RootStack = new VerticalStackLayout { Padding = new Thickness(20), Spacing = 16 };

        // ---- Header: name, roles and the view-only note ----

        NameLabel = new Label { Text = "", FontFamily = "OpenSansSemibold", FontSize = FontSizeResource("FontSizeSubtitle") };
        RolesLabel = new Label { Text = "", Style = StyleResource("Caption"), LineBreakMode = LineBreakMode.WordWrap };
        ViewOnlyNote = new Label { Text = "", Style = StyleResource("Caption") };
        ViewOnlyNote.SetDynamicResource(Label.TextColorProperty, "BrandAmber");
        ViewOnlyNote.LineBreakMode = LineBreakMode.WordWrap;
        ViewOnlyNote.IsVisible = false;
        var headerCard = new Frame
        {
            Style = StyleResource("Card"),
            Content = new VerticalStackLayout { Spacing = 4, Children = { NameLabel, RolesLabel, ViewOnlyNote } },
        };
        RootStack.Children.Add(headerCard);

        // ---- About ----

        BioLabel = new Label { Text = "", FontSize = FontSizeResource("FontSizeBody"), LineBreakMode = LineBreakMode.WordWrap };

        EditBioButton = new ActionButton();
        EditBioButton.SetValue(ActionButton.KindProperty, ActionButton.ActionKind.Edit);
        EditBioButton.SetValue(ActionButton.TextProperty, "Edit about");
        EditBioButton.Clicked += OnEditBioClicked;
        EditBioButton.HorizontalOptions = LayoutOptions.End;

        BioEditor = new Editor
        {
            Placeholder = "A short paragraph about you — experience, what you're looking for, qualifications (RYA Yachtmaster, STCW…).",
            AutoSize = EditorAutoSizeOption.TextChanges,
            MinimumHeightRequest = 90,
            IsVisible = false,
        };

        var cancelBioButton = new ActionButton();
        cancelBioButton.SetValue(ActionButton.KindProperty, ActionButton.ActionKind.Cancel);
        Grid.SetColumn(cancelBioButton, 0);
        cancelBioButton.Clicked += OnCancelBioClicked;

        var saveBioButton = new ActionButton();
        saveBioButton.SetValue(ActionButton.KindProperty, ActionButton.ActionKind.Save);
        Grid.SetColumn(saveBioButton, 1);
        saveBioButton.Clicked += OnSaveBioClicked;

        BioEditButtons = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Auto)),
            ColumnSpacing = 8,
            IsVisible = false,
            Children = { cancelBioButton, saveBioButton },
        };

        AboutCard = new Frame
        {
            Style = StyleResource("Card"),
            Content = new VerticalStackLayout
            {
                Spacing = 8,
                Children = { SectionHeading(MenuIcon.PersonEdit, "ABOUT"), BioLabel, EditBioButton, BioEditor, BioEditButtons },
            },
        };
        RootStack.Children.Add(AboutCard);

        // ---- Qualifications ----

        NoQualificationsLabel = new Label { Text = "None added yet.", Style = StyleResource("Caption") };
        QualificationsList = new VerticalStackLayout { Spacing = 6 };
        AddQualificationButton = new Button { Text = "+ Add qualification" };
        AddQualificationButton.Clicked += OnAddQualificationClicked;
        AddQualificationButton.Style = StyleResource("SecondaryButton");
        AddQualificationButton.HorizontalOptions = LayoutOptions.End;

        QualificationsCard = new Frame
        {
            Style = StyleResource("Card"),
            Content = new VerticalStackLayout
            {
                Spacing = 8,
                Children = { SectionHeading(MenuIcon.Rosette, "QUALIFICATIONS"), NoQualificationsLabel, QualificationsList, AddQualificationButton },
            },
        };
        RootStack.Children.Add(QualificationsCard);

        // ---- Experience ----

        SummaryList = new VerticalStackLayout { Spacing = 4 };
        var experienceCard = new Frame
        {
            Style = StyleResource("Card"),
            Content = new VerticalStackLayout
            {
                Spacing = 6,
                Children = { SectionHeading(MenuIcon.Trophy, "EXPERIENCE"), SummaryList },
            },
        };
        RootStack.Children.Add(experienceCard);

        // ---- Add / edit a race ----

        ShowRaceFormButton = new Button { Text = "+ Add a race" };
        ShowRaceFormButton.Clicked += OnShowRaceFormClicked;
        ShowRaceFormButton.Style = StyleResource("SecondaryButton");
        RootStack.Children.Add(ShowRaceFormButton);

        AddRaceHeader = new Label { Text = "ADD A RACE", Style = StyleResource("SectionHeader") };

        RaceNamePicker = BrandPicker("Race name (e.g. Rolex Fastnet)", OnRaceNamePicked);
        var raceNameCell = PickerWithCaret(RaceNamePicker);
        Grid.SetColumn(raceNameCell, 0);
        RaceYearEntry = new Entry { Placeholder = "Year", Keyboard = Keyboard.Numeric, WidthRequest = 72 };
        Grid.SetColumn(RaceYearEntry, 1);
        var nameRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto)),
            ColumnSpacing = 8,
            Children = { raceNameCell, RaceYearEntry },
        };

        RaceBoatPicker = BrandPicker("Boat (optional)", OnRaceBoatPicked);
        var raceBoatCell = PickerWithCaret(RaceBoatPicker);
        Grid.SetColumn(raceBoatCell, 0);
        RaceBoatTypePicker = BrandPicker("Boat type (e.g. J/122)", OnRaceBoatTypePicked);
        var raceBoatTypeCell = PickerWithCaret(RaceBoatTypePicker);
        Grid.SetColumn(raceBoatTypeCell, 1);
        var boatRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star)),
            ColumnSpacing = 8,
            Children = { raceBoatCell, raceBoatTypeCell },
        };

        RaceRolePicker = BrandPicker("Role (optional)", OnRaceRolePicked);
        var roleRow = PickerWithCaret(RaceRolePicker);

        RaceLengthEntry = new Entry { Placeholder = "Length (nm)", Keyboard = Keyboard.Numeric };
        Grid.SetColumn(RaceLengthEntry, 0);
        RaceCountEntry = new Entry { Placeholder = "Other races not listed (e.g. 6)", Keyboard = Keyboard.Numeric };
        Grid.SetColumn(RaceCountEntry, 1);
        var lengthRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star)),
            ColumnSpacing = 8,
            Children = { RaceLengthEntry, RaceCountEntry },
        };

        var overallCaption = new Label { Text = "Overall (position / fleet)", Style = StyleResource("Caption") };
        RaceOverallPosEntry = new Entry { Placeholder = "e.g. 11", Keyboard = Keyboard.Numeric };
        RaceOverallFleetEntry = new Entry { Placeholder = "e.g. 48", Keyboard = Keyboard.Numeric };
        var overallRow = PositionRow(RaceOverallPosEntry, RaceOverallFleetEntry);

        var classCaption = new Label { Text = "Class (position / fleet)", Style = StyleResource("Caption") };
        RaceClassPosEntry = new Entry { Placeholder = "e.g. 3", Keyboard = Keyboard.Numeric };
        RaceClassFleetEntry = new Entry { Placeholder = "e.g. 12", Keyboard = Keyboard.Numeric };
        var classRow = PositionRow(RaceClassPosEntry, RaceClassFleetEntry);

        AddRaceButton = new Button { Text = "Add race" };
        Grid.SetColumn(AddRaceButton, 0);
        AddRaceButton.Clicked += OnAddManualRaceClicked;
        AddRaceButton.Style = StyleResource("SecondaryButton");

        CancelEditButton = new ActionButton();
        CancelEditButton.SetValue(ActionButton.KindProperty, ActionButton.ActionKind.Cancel);
        Grid.SetColumn(CancelEditButton, 1);
        CancelEditButton.Clicked += OnCancelEditClicked;
        CancelEditButton.IsVisible = false;

        var raceButtonsRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto)),
            ColumnSpacing = 8,
            Children = { AddRaceButton, CancelEditButton },
        };

        RaceFormFrame = new Frame
        {
            Style = StyleResource("Card"),
            IsVisible = false,
            Content = new VerticalStackLayout
            {
                Spacing = 8,
                Children =
                {
                    AddRaceHeader, nameRow, boatRow, roleRow, lengthRow,
                    overallCaption, overallRow, classCaption, classRow, raceButtonsRow,
                },
            },
        };
        RootStack.Children.Add(RaceFormFrame);

        // ---- Races, with the filter ----

        var sailboatIcon = new IconView();
        sailboatIcon.SetValue(IconView.IconProperty, MenuIcon.Sailboat);
        var racesTitle = new Label { Text = "RACES", Style = StyleResource("SectionHeader"), VerticalOptions = LayoutOptions.Center };
        var racesHeading = new HorizontalStackLayout { Spacing = 8, Children = { sailboatIcon, racesTitle } };

        FilterButton = new Button { Text = "Filter" };
        FilterButton.Clicked += OnFilterClicked;
        FilterButton.HorizontalOptions = LayoutOptions.Start;

        FilterTypePicker = BrandPicker("Race type", OnFilterChanged);
        var filterTypeCell = PickerWithCaret(FilterTypePicker);
        Grid.SetColumn(filterTypeCell, 0);
        FilterYearPicker = BrandPicker("Year", OnFilterChanged);
        var filterYearCell = PickerWithCaret(FilterYearPicker);
        Grid.SetColumn(filterYearCell, 1);
        var filterTypeYearRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star)),
            ColumnSpacing = 8,
            Children = { filterTypeCell, filterYearCell },
        };

        FilterBoatPicker = BrandPicker("Boat", OnFilterChanged);
        var filterBoatRow = PickerWithCaret(FilterBoatPicker);

        var podiumLabel = new Label { Text = "Podium finishes only", VerticalOptions = LayoutOptions.Center };
        FilterPodiumSwitch = new Switch();
        Grid.SetColumn(FilterPodiumSwitch, 1);
        FilterPodiumSwitch.Toggled += OnFilterChanged;
        var podiumRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto)),
            ColumnSpacing = 8,
            Children = { podiumLabel, FilterPodiumSwitch },
        };

        FilterCountLabel = new Label { Style = StyleResource("Caption") };

        FilterPanel = new VerticalStackLayout
        {
            Spacing = 8,
            IsVisible = false,
            Children = { filterTypeYearRow, filterBoatRow, podiumRow, FilterCountLabel },
        };

        NoRacesLabel = new Label
        {
            Text = "No races logged yet. Finished races land here once they're archived from the Race hub (End race / Start new race).",
            Style = StyleResource("Caption"),
            LineBreakMode = LineBreakMode.WordWrap,
            IsVisible = false,
        };

        RacesList = new VerticalStackLayout { Spacing = 8 };

        var racesCard = new Frame
        {
            Style = StyleResource("Card"),
            Content = new VerticalStackLayout
            {
                Spacing = 8,
                Children = { racesHeading, FilterButton, FilterPanel, NoRacesLabel, RacesList },
            },
        };
        RootStack.Children.Add(racesCard);

        // ---- Share ----

        ShareButton = new Button { Text = "Share CV" };
        ShareButton.Clicked += OnShareClicked;
        ShareButton.Style = StyleResource("TintButtonBlue");
        RootStack.Children.Add(ShareButton);

        Content = new ScrollView { Content = RootStack };
    }

    // ---- Layout helpers ----

    private static object? Resource(string key) =>
        Application.Current?.Resources.TryGetValue(key, out var value) == true ? value : null;

    /// <summary>
    /// Returns null when the key is absent or holds something other than a Style, leaving the
    /// control with its default look.
    /// </summary>
    private static Style? StyleResource(string key) => Resource(key) as Style;

    /// <summary>
    /// Only a boxed double matches here, so a missing key or a size stored as another type such as
    /// int yields 0.
    /// </summary>
    private static double FontSizeResource(string key) => Resource(key) is double size ? size : 0d;

    /// <summary>A card heading: a 38-point disc icon beside a section title.</summary>
    private static HorizontalStackLayout SectionHeading(MenuIcon icon, string title)
    {
        var iconView = new IconView();
        iconView.SetValue(IconView.IconProperty, icon);
        // Sets the icon to 38 points, drawn on a disc.
        iconView.SetValue(IconView.SizeProperty, 38d);
        iconView.SetValue(IconView.DiscProperty, true);
        var label = new Label { Text = title, Style = StyleResource("SectionHeader"), VerticalOptions = LayoutOptions.Center };
        return new HorizontalStackLayout { Spacing = 12, Children = { iconView, label } };
    }

    /// <summary>
    /// Subscribes the caller's handler before returning, so the picker is wired when it is placed
    /// in a row.
    /// </summary>
    private static Picker BrandPicker(string title, EventHandler selected)
    {
        var picker = new Picker { Title = title };
        picker.SelectedIndexChanged += selected;
        // A dynamic resource keeps the text colour in step if BrandOffWhite is replaced in the
        // resource dictionary later.
        picker.SetDynamicResource(Picker.TextColorProperty, "BrandOffWhite");
        return picker;
    }

    /// <summary>
    /// With no row or column definitions, both children share one cell, so the caret is drawn over
    /// the picker. Callers set Grid.Column on this wrapper, not on the picker.
    /// </summary>
    private static Grid PickerWithCaret(Picker picker) =>
        new Grid { Children = { picker, new PickerCaret() } };

    /// <summary>A "position of fleet" row: two numeric entries with "of" between them.</summary>
    private static Grid PositionRow(Entry position, Entry fleet)
    {
        // Sets Grid.Column directly on the caller's entries.
        Grid.SetColumn(position, 0);
        var of = new Label { Text = "of", VerticalOptions = LayoutOptions.Center, Style = StyleResource("Caption") };
        Grid.SetColumn(of, 1);
        Grid.SetColumn(fleet, 2);
        // The fourth Star column holds no child and takes up the spare width, keeping position,
        // "of" and fleet packed to the left at their natural sizes.
        return new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star)),
            ColumnSpacing = 6,
            Children = { position, of, fleet },
        };
    }
}
