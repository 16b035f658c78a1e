/*
 * Builds the Race Entry page's view tree in code: a three-row grid holding a collapsible import
 * card, a collapsible find card with an "Entered only" switch below it, and a scrolling competitor
 * list. InitializeComponent creates every named field that the rest of the page reads and wires
 * each control's events to the page's handlers. Boat rows come from BindableLayout on
 * BoatRowsHost, using BoatRowTemplate, which keeps a reference back to the page so each row's
 * checkboxes reach the page's handlers. Styles and sizes are looked up in the page's resources
 * first, then in the application's.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.Maui.Layouts;

namespace SyneVan;

public partial class RaceEntryPage : ContentPage
{
    // The views InitializeComponent builds and the page's code reaches for.
    private Frame ImportCard;
    private Label ImportChevron, ImportMappedHint, FindChevron, NoSearchMatchHint, PlanningBanner, IntroLabel, NoBoatsHint;
    private VerticalStackLayout ImportBody, FindBody, BoatRowsHost;
    private Button ImportMappedButton;
    private Entry BoatSearchEntry;
    private Picker ClassFilterPicker;
    private FlexLayout LetterIndexBar;
    private Switch EnteredOnlySwitch;
    private ScrollView BoatScroll;

    /// <summary>
    /// These attributes let nullable analysis treat every listed field as set once this method
    /// returns, so the constructor must call it before anything reads them.
    /// </summary>
    [MemberNotNull(nameof(ImportCard))]
    [MemberNotNull(nameof(ImportChevron))]
    [MemberNotNull(nameof(ImportBody))]
    [MemberNotNull(nameof(ImportMappedButton))]
    [MemberNotNull(nameof(ImportMappedHint))]
    [MemberNotNull(nameof(FindChevron))]
    [MemberNotNull(nameof(FindBody))]
    [MemberNotNull(nameof(BoatSearchEntry))]
    [MemberNotNull(nameof(ClassFilterPicker))]
    [MemberNotNull(nameof(LetterIndexBar))]
    [MemberNotNull(nameof(NoSearchMatchHint))]
    [MemberNotNull(nameof(EnteredOnlySwitch))]
    [MemberNotNull(nameof(BoatScroll))]
    [MemberNotNull(nameof(PlanningBanner))]
    [MemberNotNull(nameof(IntroLabel))]
    [MemberNotNull(nameof(NoBoatsHint))]
    [MemberNotNull(nameof(BoatRowsHost))]
    private void InitializeComponent()
    {
        Title = "Race Entry";
        var navBar = new NavBar();
        navBar.SetValue(NavBar.PageTitleProperty, "Race Entry");
        Shell.SetTitleView(this, navBar);

        var pageGrid = new Grid
        {
            RowDefinitions = new RowDefinitionCollection(
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star)),
        };

        // Import card (row 0)
        var importHeader = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)),
        };
        importHeader.SetDynamicResource(VisualElement.BackgroundColorProperty, "BrandSurface");
        var importTap = new TapGestureRecognizer();
        importTap.Tapped += OnImportToggleTapped;
        importHeader.GestureRecognizers.Add(importTap);

        var importTitle = new HorizontalStackLayout { Spacing = 8 };
        Grid.SetColumn(importTitle, 0);
        var importIcon = new IconView { VerticalOptions = LayoutOptions.Center };
        importIcon.SetValue(IconView.IconProperty, MenuIcon.Doc);
        importTitle.Children.Add(importIcon);
        importTitle.Children.Add(new Label
        {
            Text = "IMPORT RACE ENTRY",
            Style = FindStaticResource<Style>("SectionHeader"),
        });
        importHeader.Children.Add(importTitle);

        ImportChevron = new Label
        {
            Text = "▸",
            FontSize = FindStaticResource<double>("FontSizeBodyLg"),
            VerticalOptions = LayoutOptions.Center,
        };
        Grid.SetColumn(ImportChevron, 1);
        ImportChevron.SetDynamicResource(Label.TextColorProperty, "BrandMuted");
        importHeader.Children.Add(ImportChevron);

        ImportBody = new VerticalStackLayout { Spacing = 8, IsVisible = false };
        ImportBody.Children.Add(new Label
        {
            Text = "Pick a CSV or Excel (.xlsx) file with columns like Name, Sail no, Class, Type (IRC/PHRF), Rating. Imported boats are added to this race.",
            Style = FindStaticResource<Style>("Caption"),
            LineBreakMode = LineBreakMode.WordWrap,
        });

        var quickImportButton = new Button
        {
            Text = "Quick import",
            Style = FindStaticResource<Style>("TintButtonTeal"),
        };
        quickImportButton.Clicked += OnImportCsvClicked;
        ImportBody.Children.Add(quickImportButton);

        ImportMappedButton = new Button
        {
            Text = "Import with column mapping…",
            Style = FindStaticResource<Style>("TintButtonTeal"),
        };
        ImportMappedButton.Clicked += OnImportMappedClicked;
        ImportBody.Children.Add(ImportMappedButton);

        ImportMappedHint = new Label
        {
            Text = "Column-mapped import isn't available yet while planning ahead — use Quick import above.",
            Style = FindStaticResource<Style>("Caption"),
            LineBreakMode = LineBreakMode.WordWrap,
            IsVisible = false,
        };
        ImportBody.Children.Add(ImportMappedHint);

        var importStack = new VerticalStackLayout { Spacing = 8 };
        importStack.Children.Add(importHeader);
        importStack.Children.Add(ImportBody);

        ImportCard = new Frame
        {
            Style = FindStaticResource<Style>("Card"),
            Padding = new Thickness(12, 10),
            Margin = new Thickness(16, 12, 16, 0),
            Content = importStack,
        };
        Grid.SetRow(ImportCard, 0);
        pageGrid.Children.Add(ImportCard);

        // Find card and "Entered only" switch (row 1)
        var findSection = new VerticalStackLayout { Spacing = 0 };
        Grid.SetRow(findSection, 1);

        var findHeader = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)),
        };
        findHeader.SetDynamicResource(VisualElement.BackgroundColorProperty, "BrandSurface");
        var findTap = new TapGestureRecognizer();
        findTap.Tapped += OnFindToggleTapped;
        findHeader.GestureRecognizers.Add(findTap);

        var findTitle = new HorizontalStackLayout { Spacing = 8 };
        Grid.SetColumn(findTitle, 0);
        var findIcon = new IconView { VerticalOptions = LayoutOptions.Center };
        findIcon.SetValue(IconView.IconProperty, MenuIcon.Fleet);
        findTitle.Children.Add(findIcon);
        findTitle.Children.Add(new Label
        {
            Text = "FIND A BOAT",
            Style = FindStaticResource<Style>("SectionHeader"),
        });
        findHeader.Children.Add(findTitle);

        FindChevron = new Label
        {
            Text = "▸",
            FontSize = FindStaticResource<double>("FontSizeBodyLg"),
            VerticalOptions = LayoutOptions.Center,
        };
        Grid.SetColumn(FindChevron, 1);
        FindChevron.SetDynamicResource(Label.TextColorProperty, "BrandMuted");
        findHeader.Children.Add(FindChevron);

        FindBody = new VerticalStackLayout { Spacing = 6, IsVisible = false };

        var searchGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(new GridLength(24)),
                new ColumnDefinition(GridLength.Star)),
            RowDefinitions = new RowDefinitionCollection(
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto)),
            ColumnSpacing = 8,
            RowSpacing = 6,
        };

        var searchIcon = new IconView { VerticalOptions = LayoutOptions.Center };
        Grid.SetRow(searchIcon, 0);
        Grid.SetColumn(searchIcon, 0);
        searchIcon.SetValue(IconView.IconProperty, MenuIcon.Search);
        searchGrid.Children.Add(searchIcon);

        BoatSearchEntry = new Entry { Placeholder = "Search by boat name or sail number…" };
        Grid.SetRow(BoatSearchEntry, 0);
        Grid.SetColumn(BoatSearchEntry, 1);
        BoatSearchEntry.SetValue(ReadOnlyLock.KeepProperty, true);
        BoatSearchEntry.TextChanged += OnBoatSearchChanged;
        searchGrid.Children.Add(BoatSearchEntry);

        var filterIcon = new IconView { VerticalOptions = LayoutOptions.Center };
        Grid.SetRow(filterIcon, 1);
        Grid.SetColumn(filterIcon, 0);
        filterIcon.SetValue(IconView.IconProperty, MenuIcon.Filter);
        searchGrid.Children.Add(filterIcon);

        var classFilterHolder = new Grid();
        Grid.SetRow(classFilterHolder, 1);
        Grid.SetColumn(classFilterHolder, 1);
        ClassFilterPicker = new Picker();
        ClassFilterPicker.SetValue(ReadOnlyLock.KeepProperty, true);
        ClassFilterPicker.SelectedIndexChanged += OnClassFilterChanged;
        classFilterHolder.Children.Add(ClassFilterPicker);
        classFilterHolder.Children.Add(new PickerCaret());
        searchGrid.Children.Add(classFilterHolder);
        FindBody.Children.Add(searchGrid);

        LetterIndexBar = new FlexLayout
        {
            Direction = FlexDirection.Column,
            Wrap = FlexWrap.Wrap,
            AlignItems = FlexAlignItems.End,
            JustifyContent = FlexJustify.End,
            Margin = new Thickness(0, 4, 0, 0),
        };
        FindBody.Children.Add(LetterIndexBar);

        NoSearchMatchHint = new Label
        {
            Text = "No boats match.",
            Style = FindStaticResource<Style>("Caption"),
            HorizontalOptions = LayoutOptions.Center,
            IsVisible = false,
        };
        FindBody.Children.Add(NoSearchMatchHint);

        var findStack = new VerticalStackLayout { Spacing = 6 };
        findStack.Children.Add(findHeader);
        findStack.Children.Add(FindBody);

        var findCard = new Frame
        {
            Style = FindStaticResource<Style>("Card"),
            Padding = new Thickness(12, 10),
            Margin = new Thickness(16, 12, 16, 0),
            Content = findStack,
        };
        findSection.Children.Add(findCard);

        var enteredOnlyRow = new HorizontalStackLayout
        {
            Margin = new Thickness(20, 8, 16, 0),
            Spacing = 8,
            VerticalOptions = LayoutOptions.Center,
        };
        EnteredOnlySwitch = new Switch { VerticalOptions = LayoutOptions.Center };
        EnteredOnlySwitch.SetValue(ReadOnlyLock.KeepProperty, true);
        EnteredOnlySwitch.Toggled += OnEnteredOnlyToggled;
        enteredOnlyRow.Children.Add(EnteredOnlySwitch);
        enteredOnlyRow.Children.Add(new Label
        {
            Text = "Entered only",
            VerticalOptions = LayoutOptions.Center,
        });
        findSection.Children.Add(enteredOnlyRow);
        pageGrid.Children.Add(findSection);

        // Competitor list (row 2)
        BoatScroll = new ScrollView();
        Grid.SetRow(BoatScroll, 2);

        var listStack = new VerticalStackLayout
        {
            Padding = new Thickness(16, 16, 16, 16),
            Spacing = 16,
        };

        PlanningBanner = new Label
        {
            Style = FindStaticResource<Style>("Caption"),
            LineBreakMode = LineBreakMode.WordWrap,
            IsVisible = false,
        };
        PlanningBanner.SetDynamicResource(Label.TextColorProperty, "BrandAmber");
        listStack.Children.Add(PlanningBanner);

        IntroLabel = new Label
        {
            Text = "The entry list for THIS race. Import the organiser's CSV, tick which boats are sailing, and mark up to three as Home rivals (the ones the Home page tracks against).",
            Style = FindStaticResource<Style>("Caption"),
            LineBreakMode = LineBreakMode.WordWrap,
        };
        listStack.Children.Add(IntroLabel);

        var competitorsHeader = new HorizontalStackLayout { Spacing = 10 };
        var crewIcon = new IconView { VerticalOptions = LayoutOptions.Center };
        crewIcon.SetValue(IconView.IconProperty, MenuIcon.Crew);
        crewIcon.SetValue(IconView.SizeProperty, 34.0);
        crewIcon.SetValue(IconView.DiscProperty, true);
        competitorsHeader.Children.Add(crewIcon);
        competitorsHeader.Children.Add(new Label
        {
            Text = "COMPETITORS",
            Style = FindStaticResource<Style>("SectionHeader"),
            VerticalOptions = LayoutOptions.Center,
        });
        listStack.Children.Add(competitorsHeader);

        var competitorsStack = new VerticalStackLayout { Spacing = 6 };

        var columnHeaders = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(new GridLength(72)),
                new ColumnDefinition(new GridLength(112))),
            ColumnSpacing = 8,
        };
        columnHeaders.Children.Add(CreateColumnHeader("Boat name", 0, LayoutOptions.Start));
        columnHeaders.Children.Add(CreateColumnHeader("In race", 1, LayoutOptions.Center));
        columnHeaders.Children.Add(CreateColumnHeader("Home page rival", 2, LayoutOptions.Center));
        competitorsStack.Children.Add(columnHeaders);

        var divider = new BoxView { HeightRequest = 1 };
        divider.SetDynamicResource(BoxView.ColorProperty, "BrandStroke");
        competitorsStack.Children.Add(divider);

        NoBoatsHint = new Label
        {
            Text = "No boats yet — import a CSV above, or add some in Boat Directory (where you can also add a practice fleet to try the handicap ladder).",
            Style = FindStaticResource<Style>("Caption"),
            HorizontalOptions = LayoutOptions.Center,
            IsVisible = false,
        };
        competitorsStack.Children.Add(NoBoatsHint);

        BoatRowsHost = new VerticalStackLayout { Spacing = 0 };
        var boatRowTemplate = new BoatRowTemplate { root = this };
        BindableLayout.SetItemTemplate(BoatRowsHost, new DataTemplate(boatRowTemplate.LoadDataTemplate));
        competitorsStack.Children.Add(BoatRowsHost);
        listStack.Children.Add(competitorsStack);

        var manageDirectoryButton = new Button
        {
            Text = "Edit boats in Boat Directory",
            Style = FindStaticResource<Style>("TintButtonViolet"),
        };
        manageDirectoryButton.Clicked += OnManageBoatDirectoryClicked;
        manageDirectoryButton.SetValue(ReadOnlyLock.KeepProperty, true);
        listStack.Children.Add(manageDirectoryButton);

        BoatScroll.Content = listStack;
        pageGrid.Children.Add(BoatScroll);

        Content = pageGrid;
    }

    /// <summary>
    /// The column index must fall within the header grid's (*, 72, 112) columns, which match
    /// BoatRowTemplate's grid so each heading sits over its checkbox column.
    /// </summary>
    private Label CreateColumnHeader(string text, int column, LayoutOptions horizontalOptions)
    {
        var header = new Label
        {
            Text = text,
            FontFamily = "OpenSansSemibold",
            FontSize = FindStaticResource<double>("FontSizeLabel"),
            HorizontalOptions = horizontalOptions,
            VerticalOptions = LayoutOptions.End,
        };
        Grid.SetColumn(header, column);
        header.SetDynamicResource(Label.TextColorProperty, "BrandMuted");
        return header;
    }

    /// <summary>
    /// If the key is in neither dictionary, the application indexer throws. A stored value of
    /// another type makes the cast throw, so "FontSizeBodyLg" must be stored as a double.
    /// </summary>
    private T FindStaticResource<T>(string key) =>
        Resources.TryGetValue(key, out var value) ? (T)value : (T)Application.Current!.Resources[key];

    /// <summary>
    /// One boat in the competitor list, in the header's three columns (*, 72, 112): the name with
    /// its sail number and class under it when it has them, "In race", and "Home page rival".
    /// The boxes bind both ways, so the page's cap check can untick a rival by clearing IsMain.
    /// </summary>
    private sealed class BoatRowTemplate
    {
        /// <summary>
        /// Every row built by this template attaches its checkbox events to this page, so it must
        /// be set before the first row loads.
        /// </summary>
        internal RaceEntryPage root;

        /// <summary>
        /// The DataTemplate calls this to build a fresh grid for each bound item.
        /// </summary>
        internal object LoadDataTemplate()
        {
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitionCollection(
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(new GridLength(72)),
                    new ColumnDefinition(new GridLength(112))),
                ColumnSpacing = 8,
                Padding = new Thickness(0, 4),
            };

            var name = new Label { LineBreakMode = LineBreakMode.TailTruncation, VerticalOptions = LayoutOptions.Center };
            name.SetBinding(Label.TextProperty, "Name");
            var detail = new Label { IsVisible = false, FontSize = AppFonts.Size("FontSizeMicro") };
            detail.SetDynamicResource(Label.TextColorProperty, "BrandMuted");
            // Sail number and class are both optional; the line shows whichever the boat has.
            detail.BindingContextChanged += (_, _) =>
            {
                // If SailNumber is "GBR 12" and Class is blank, the line reads "GBR 12" and shows.
                // With both blank the text is empty and the label stays hidden.
                if (detail.BindingContext is not BoatRow row) return;
                var text = string.Join(" · ", new[] { row.SailNumber, row.Class }.Where(t => !string.IsNullOrWhiteSpace(t)));
                detail.Text = text;
                detail.IsVisible = text.Length > 0;
            };
            var nameStack = new VerticalStackLayout { Spacing = 0, VerticalOptions = LayoutOptions.Center, Children = { name, detail } };
            grid.Add(nameStack, 0, 0);

            var inRace = new CheckBox { HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center };
            // CheckedChanged also fires when the binding itself changes IsChecked, so the handler
            // sees changes made in code as well as taps.
            inRace.SetBinding(CheckBox.IsCheckedProperty, "InThisRace", BindingMode.TwoWay);
            // When CanEdit is false, both boxes are disabled.
            inRace.SetBinding(VisualElement.IsEnabledProperty, "CanEdit");
            inRace.CheckedChanged += root.OnInThisRaceChanged;
            grid.Add(inRace, 1, 0);

            var rival = new CheckBox { HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center };
            rival.SetBinding(CheckBox.IsCheckedProperty, "IsMain", BindingMode.TwoWay);
            rival.SetBinding(VisualElement.IsEnabledProperty, "CanEdit");
            rival.CheckedChanged += root.OnIsMainChanged;
            grid.Add(rival, 2, 0);

            return grid;
        }
    }
}
