/*
 * Builds the pre-race jobs page in code as one scrolling stack of cards: add a job, edit a job,
 * templates, the checklist, assigned jobs and hidden jobs. The add, edit, template, assigned and
 * hidden cards start hidden. The fields hold the controls that this partial class's handlers show,
 * hide and fill.
 */
namespace SyneVan;

public partial class RaceJobsPage : ContentPage
{
    private NavBar TitleBar;
    private ScrollView PageScroll;
    private Button AddJobButton;
    private Frame AddJobCard;
    private Label AddJobHeader;
    private Entry NewJobEntry;
    private CheckBox NewRecurringCheck;
    private Label RecurringCaption;
    private Button AddJobConfirmButton;
    private Frame EditJobCard;
    private Label EditJobHeader;
    private Entry EditJobEntry;
    private CheckBox EditRecurringCheck;
    private Label EditRecurringCaption;
    private VerticalStackLayout EditAssignBlock;
    private CheckBox EditAllCrewCheck;
    private FlexLayout EditCrewFlex;
    private Button TemplatesToggleButton;
    private Frame TemplatesCard;
    private Label TemplatesIntroLabel;
    private Label TemplatesEmptyHint;
    private VerticalStackLayout TemplatesContainer;
    private Button AddTemplateButton;
    private VerticalStackLayout AddTemplateCard;
    private Entry NewTemplateNameEntry;
    private Button ShareButton;
    private Button ClearAllButton;
    private HorizontalStackLayout ClearButtonsRow;
    private Button ClearDoneButton;
    private Button StartAgainButton;
    private Label OutstandingCaption;
    private Label MovingHintLabel;
    private Label EmptyHint;
    private Label AllAssignedHint;
    /// <summary>
    /// Rows come from the shared RowModeTemplateSelector, the same one AssignedJobsList uses.
    /// </summary>
    private VerticalStackLayout JobsList;
    private Frame AssignedJobsCard;
    private Label AssignedCaption;
    private HorizontalStackLayout OnlyMineRow;
    private CheckBox OnlyMineCheck;
    private Label AssignedNoneMineHint;
    private VerticalStackLayout AssignedJobsList;
    private Button HiddenJobsToggleButton;
    private Frame HiddenJobsCard;
    private Label HiddenJobsHeader;
    private VerticalStackLayout HiddenJobsContainer;

    /// <summary>
    /// Adds JobViewTemplate and JobTemplateSelector to the page resources before any view is built,
    /// so both job lists share one selector. Keys missing from the page resources are taken from
    /// the application's resources.
    /// </summary>
    private void InitializeComponent()
    {
        // Page resources first, then the app's — the lookup order a
        // StaticResource follows before the page is parented.
        object Resource(string key) =>
            Resources.TryGetValue(key, out var value)
                ? value
                : Application.Current!.Resources[key];
        Style StyleOf(string key) => (Style)Resource(key);

        Grid TwoColumns(double spacing) => new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star)),
            ColumnSpacing = spacing
        };

        IconView Icon(MenuIcon icon, bool disc)
        {
            var view = new IconView();
            view.SetValue(IconView.IconProperty, icon);
            if (disc)
            {
                view.SetValue(IconView.SizeProperty, 44d);
                view.SetValue(IconView.DiscProperty, true);
            }
            return view;
        }

        Label Caption(string? text = null)
        {
            var label = new Label { Style = StyleOf("Caption") };
            if (text is not null)
                label.Text = text;
            return label;
        }

        Label SectionHeader(string text) =>
            new Label { Text = text, Style = StyleOf("SectionHeader") };

        ActionButton Action(ActionButton.ActionKind kind, EventHandler onClicked)
        {
            var button = new ActionButton();
            button.SetValue(ActionButton.KindProperty, kind);
            button.Clicked += onClicked;
            return button;
        }

        // The compact buttons in the checklist header rows.
        Button SmallButton(string text, string styleKey, EventHandler onClicked)
        {
            var button = new Button { Text = text };
            button.Clicked += onClicked;
            button.Style = StyleOf(styleKey);
            button.FontSize = (double)Resource("FontSizeLabel");
            button.Padding = new Thickness(10, 6);
            button.HeightRequest = 36;
            button.MinimumHeightRequest = 36;
            return button;
        }

        Title = "Pre-race jobs";
        TitleBar = new NavBar();
        TitleBar.SetValue(NavBar.PageTitleProperty, "Pre-race jobs");
        Shell.SetTitleView(this, TitleBar);

        var jobViewTemplate = new DataTemplate(CreateJobView);
        Resources.Add("JobViewTemplate", jobViewTemplate);
        var jobTemplateSelector = new RowModeTemplateSelector { ViewTemplate = jobViewTemplate };
        Resources.Add("JobTemplateSelector", jobTemplateSelector);

        var content = new VerticalStackLayout { Padding = new Thickness(16), Spacing = 16 };

        // ---- Add a job ----
        AddJobButton = new Button { Text = "+ Add a job" };
        AddJobButton.Clicked += OnShowAddFormClicked;
        AddJobButton.Style = StyleOf("SecondaryButton");
        content.Children.Add(AddJobButton);

        AddJobCard = new Frame { Style = StyleOf("Card"), IsVisible = false };
        var addGrid = TwoColumns(12);
        var addIcon = Icon(MenuIcon.Plus, disc: true);
        addIcon.VerticalOptions = LayoutOptions.Start;
        addGrid.Add(addIcon, 0);
        var addStack = new VerticalStackLayout { Spacing = 8 };
        AddJobHeader = SectionHeader("ADD A JOB");
        addStack.Children.Add(AddJobHeader);

        var newEntryRow = TwoColumns(8);
        newEntryRow.Add(Icon(MenuIcon.Checklist, disc: false), 0);
        NewJobEntry = new Entry { Placeholder = "e.g. check the reef lines" };
        NewJobEntry.SetValue(AutoCapitalize.SentenceProperty, true);
        newEntryRow.Add(NewJobEntry, 1);
        addStack.Children.Add(newEntryRow);

        var newRecurringRow = TwoColumns(6);
        NewRecurringCheck = new CheckBox { IsChecked = true, VerticalOptions = LayoutOptions.Center };
        newRecurringRow.Add(NewRecurringCheck, 0);
        RecurringCaption = Caption("Recurring — keep asking every race (untick for a one-off job that drops off once it's done)");
        RecurringCaption.VerticalOptions = LayoutOptions.Center;
        RecurringCaption.LineBreakMode = LineBreakMode.WordWrap;
        newRecurringRow.Add(RecurringCaption, 1);
        addStack.Children.Add(newRecurringRow);

        var addButtonsRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto)),
            ColumnSpacing = 8
        };
        AddJobConfirmButton = new Button { Text = "Add job" };
        AddJobConfirmButton.Clicked += OnAddClicked;
        AddJobConfirmButton.MinimumWidthRequest = (double)Resource("ActionButtonWidth");
        addButtonsRow.Add(AddJobConfirmButton, 0);
        addButtonsRow.Add(Action(ActionButton.ActionKind.Cancel, OnCancelAddClicked), 1);
        addStack.Children.Add(addButtonsRow);

        addGrid.Add(addStack, 1);
        AddJobCard.Content = addGrid;
        content.Children.Add(AddJobCard);

        // ---- Edit a job ----
        EditJobCard = new Frame { Style = StyleOf("Card"), IsVisible = false };
        var editGrid = TwoColumns(12);
        var editIcon = Icon(MenuIcon.Pencil, disc: true);
        editIcon.VerticalOptions = LayoutOptions.Start;
        editGrid.Add(editIcon, 0);
        var editStack = new VerticalStackLayout { Spacing = 8 };
        EditJobHeader = SectionHeader("EDIT JOB");
        editStack.Children.Add(EditJobHeader);

        var editEntryRow = TwoColumns(8);
        editEntryRow.Add(Icon(MenuIcon.Checklist, disc: false), 0);
        EditJobEntry = new Entry();
        EditJobEntry.SetValue(AutoCapitalize.SentenceProperty, true);
        editEntryRow.Add(EditJobEntry, 1);
        editStack.Children.Add(editEntryRow);

        var editRecurringRow = TwoColumns(6);
        EditRecurringCheck = new CheckBox { VerticalOptions = LayoutOptions.Center };
        editRecurringRow.Add(EditRecurringCheck, 0);
        EditRecurringCaption = Caption("Recurring — keep asking every race (untick for a one-off job that drops off once it's done)");
        EditRecurringCaption.VerticalOptions = LayoutOptions.Center;
        EditRecurringCaption.LineBreakMode = LineBreakMode.WordWrap;
        editRecurringRow.Add(EditRecurringCaption, 1);
        editStack.Children.Add(editRecurringRow);

        EditAssignBlock = new VerticalStackLayout { Spacing = 6 };
        EditAssignBlock.Children.Add(Caption("Assigned to"));
        var allCrewRow = new HorizontalStackLayout { Spacing = 6 };
        EditAllCrewCheck = new CheckBox();
        EditAllCrewCheck.CheckedChanged += OnAllCrewChanged;
        EditAllCrewCheck.VerticalOptions = LayoutOptions.Center;
        allCrewRow.Children.Add(EditAllCrewCheck);
        allCrewRow.Children.Add(new Label
        {
            Text = "All crew",
            FontFamily = "OpenSansSemibold",
            VerticalOptions = LayoutOptions.Center
        });
        EditAssignBlock.Children.Add(allCrewRow);
        EditCrewFlex = new FlexLayout
        {
            Direction = Microsoft.Maui.Layouts.FlexDirection.Row,
            Wrap = Microsoft.Maui.Layouts.FlexWrap.Wrap,
            AlignItems = Microsoft.Maui.Layouts.FlexAlignItems.Start,
            JustifyContent = Microsoft.Maui.Layouts.FlexJustify.Start
        };
        BindableLayout.SetItemTemplate(EditCrewFlex, new DataTemplate(CreateCrewChip));
        EditAssignBlock.Children.Add(EditCrewFlex);
        editStack.Children.Add(EditAssignBlock);

        var editButtonsRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star)),
            ColumnSpacing = 8
        };
        var saveButton = Action(ActionButton.ActionKind.Save, OnSaveEditClicked);
        saveButton.SetValue(ActionButton.CompactProperty, true);
        editButtonsRow.Add(saveButton, 0);
        var cancelEditButton = Action(ActionButton.ActionKind.Cancel, OnCancelEditClicked);
        cancelEditButton.SetValue(ActionButton.CompactProperty, true);
        editButtonsRow.Add(cancelEditButton, 1);
        var deleteButton = Action(ActionButton.ActionKind.Delete, OnDeleteClicked);
        deleteButton.SetValue(ActionButton.CompactProperty, true);
        editButtonsRow.Add(deleteButton, 2);
        editStack.Children.Add(editButtonsRow);

        editGrid.Add(editStack, 1);
        EditJobCard.Content = editGrid;
        content.Children.Add(EditJobCard);

        // ---- Templates ----
        TemplatesToggleButton = new Button();
        TemplatesToggleButton.Clicked += OnToggleTemplatesClicked;
        TemplatesToggleButton.Style = StyleOf("SecondaryButton");
        content.Children.Add(TemplatesToggleButton);

        TemplatesCard = new Frame { Style = StyleOf("Card"), IsVisible = false };
        var templatesStack = new VerticalStackLayout { Spacing = 8 };
        var templatesHeaderRow = new HorizontalStackLayout { Spacing = 8 };
        var templatesIcon = Icon(MenuIcon.Doc, disc: false);
        templatesIcon.VerticalOptions = LayoutOptions.Center;
        templatesHeaderRow.Children.Add(templatesIcon);
        templatesHeaderRow.Children.Add(SectionHeader("TEMPLATES"));
        templatesStack.Children.Add(templatesHeaderRow);

        TemplatesIntroLabel = Caption("Load a ready-made set of jobs onto the checklist below. Load more than one if you like — nothing already on the list is touched, and a template that is already on the list shows Unload, which takes it off again.");
        TemplatesIntroLabel.LineBreakMode = LineBreakMode.WordWrap;
        templatesStack.Children.Add(TemplatesIntroLabel);

        TemplatesEmptyHint = Caption("No templates yet.");
        TemplatesEmptyHint.IsVisible = false;
        templatesStack.Children.Add(TemplatesEmptyHint);

        TemplatesContainer = new VerticalStackLayout { Spacing = 8 };
        templatesStack.Children.Add(TemplatesContainer);

        AddTemplateButton = new Button { Text = "+ Add a template" };
        AddTemplateButton.Clicked += OnShowAddTemplateClicked;
        AddTemplateButton.Style = StyleOf("SecondaryButton");
        templatesStack.Children.Add(AddTemplateButton);

        AddTemplateCard = new VerticalStackLayout { Spacing = 8, IsVisible = false };
        NewTemplateNameEntry = new Entry { Placeholder = "e.g. Delivery, Night racing" };
        NewTemplateNameEntry.SetValue(AutoCapitalize.SentenceProperty, true);
        AddTemplateCard.Children.Add(NewTemplateNameEntry);
        var addTemplateButtons = new HorizontalStackLayout { Spacing = 8 };
        var addTemplateConfirm = new Button { Text = "Add" };
        addTemplateConfirm.Clicked += OnAddTemplateClicked;
        addTemplateConfirm.MinimumWidthRequest = (double)Resource("ActionButtonWidth");
        addTemplateButtons.Children.Add(addTemplateConfirm);
        addTemplateButtons.Children.Add(Action(ActionButton.ActionKind.Cancel, OnCancelAddTemplateClicked));
        AddTemplateCard.Children.Add(addTemplateButtons);
        templatesStack.Children.Add(AddTemplateCard);

        TemplatesCard.Content = templatesStack;
        content.Children.Add(TemplatesCard);

        // ---- Checklist ----
        var checklistCard = new Frame { Style = StyleOf("Card") };
        var checklistStack = new VerticalStackLayout { Spacing = 8 };
        var checklistHeader = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)),
            RowDefinitions = new RowDefinitionCollection(
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto)),
            ColumnSpacing = 8,
            RowSpacing = 6
        };
        var checklistIcon = Icon(MenuIcon.Checklist, disc: true);
        checklistIcon.VerticalOptions = LayoutOptions.Center;
        checklistIcon.Margin = new Thickness(0, 0, 4, 0);
        Grid.SetRowSpan(checklistIcon, 2);
        checklistHeader.Add(checklistIcon, 0, 0);
        var checklistTitle = SectionHeader("CHECKLIST");
        checklistTitle.VerticalOptions = LayoutOptions.Center;
        Grid.SetRowSpan(checklistTitle, 2);
        checklistHeader.Add(checklistTitle, 1, 0);
        ShareButton = SmallButton("Share full list", "TintButtonBlue", OnShareClicked);
        checklistHeader.Add(ShareButton, 2, 0);
        ClearAllButton = SmallButton("Clear all", "DangerButton", OnClearAllClicked);
        checklistHeader.Add(ClearAllButton, 2, 1);
        checklistStack.Children.Add(checklistHeader);

        ClearButtonsRow = new HorizontalStackLayout { Spacing = 8 };
        ClearDoneButton = SmallButton("Remove done", "DangerButton", OnClearDoneClicked);
        ClearButtonsRow.Children.Add(ClearDoneButton);
        StartAgainButton = SmallButton("Start again", "SecondaryButton", OnStartAgainClicked);
        StartAgainButton.IsVisible = false;
        ClearButtonsRow.Children.Add(StartAgainButton);
        checklistStack.Children.Add(ClearButtonsRow);

        OutstandingCaption = Caption();
        checklistStack.Children.Add(OutstandingCaption);

        MovingHintLabel = Caption();
        MovingHintLabel.SetDynamicResource(Label.TextColorProperty, "BrandTeal");
        MovingHintLabel.LineBreakMode = LineBreakMode.WordWrap;
        MovingHintLabel.IsVisible = false;
        checklistStack.Children.Add(MovingHintLabel);

        EmptyHint = Caption("No jobs yet. Add the things to sort before the gun — recurring jobs come round each race with the ticks cleared.");
        EmptyHint.LineBreakMode = LineBreakMode.WordWrap;
        EmptyHint.IsVisible = false;
        checklistStack.Children.Add(EmptyHint);

        AllAssignedHint = Caption();
        AllAssignedHint.LineBreakMode = LineBreakMode.WordWrap;
        AllAssignedHint.IsVisible = false;
        checklistStack.Children.Add(AllAssignedHint);

        JobsList = new VerticalStackLayout { Spacing = 10 };
        BindableLayout.SetItemTemplateSelector(JobsList, jobTemplateSelector);
        checklistStack.Children.Add(JobsList);

        checklistCard.Content = checklistStack;
        content.Children.Add(checklistCard);

        // ---- Assigned jobs ----
        AssignedJobsCard = new Frame { Style = StyleOf("Card"), IsVisible = false };
        var assignedStack = new VerticalStackLayout { Spacing = 8 };
        var assignedHeader = TwoColumns(8);
        var assignedIcon = Icon(MenuIcon.Crew, disc: true);
        assignedIcon.VerticalOptions = LayoutOptions.Center;
        assignedIcon.Margin = new Thickness(0, 0, 4, 0);
        assignedHeader.Add(assignedIcon, 0);
        var assignedTitles = new VerticalStackLayout { Spacing = 2, VerticalOptions = LayoutOptions.Center };
        assignedTitles.Children.Add(SectionHeader("ASSIGNED JOBS"));
        AssignedCaption = Caption();
        assignedTitles.Children.Add(AssignedCaption);
        assignedHeader.Add(assignedTitles, 1);
        assignedStack.Children.Add(assignedHeader);

        OnlyMineRow = new HorizontalStackLayout { Spacing = 6, IsVisible = false };
        OnlyMineCheck = new CheckBox();
        OnlyMineCheck.CheckedChanged += OnOnlyMineChanged;
        OnlyMineCheck.VerticalOptions = LayoutOptions.Center;
        OnlyMineRow.Children.Add(OnlyMineCheck);
        var onlyMineLabel = Caption("Only show jobs assigned to me");
        onlyMineLabel.VerticalOptions = LayoutOptions.Center;
        OnlyMineRow.Children.Add(onlyMineLabel);
        assignedStack.Children.Add(OnlyMineRow);

        AssignedNoneMineHint = Caption("None of the assigned jobs are on you. Untick the box above to see them all.");
        AssignedNoneMineHint.LineBreakMode = LineBreakMode.WordWrap;
        AssignedNoneMineHint.IsVisible = false;
        assignedStack.Children.Add(AssignedNoneMineHint);

        AssignedJobsList = new VerticalStackLayout { Spacing = 10 };
        BindableLayout.SetItemTemplateSelector(AssignedJobsList, jobTemplateSelector);
        assignedStack.Children.Add(AssignedJobsList);

        AssignedJobsCard.Content = assignedStack;
        content.Children.Add(AssignedJobsCard);

        // ---- Hidden jobs ----
        HiddenJobsToggleButton = new Button();
        HiddenJobsToggleButton.Clicked += OnToggleHiddenJobsClicked;
        HiddenJobsToggleButton.Style = StyleOf("SecondaryButton");
        HiddenJobsToggleButton.IsVisible = false;
        content.Children.Add(HiddenJobsToggleButton);

        HiddenJobsCard = new Frame { Style = StyleOf("Card"), IsVisible = false };
        var hiddenStack = new VerticalStackLayout { Spacing = 8 };
        var hiddenHeaderRow = new HorizontalStackLayout { Spacing = 8 };
        var hiddenIcon = Icon(MenuIcon.Checklist, disc: false);
        hiddenIcon.VerticalOptions = LayoutOptions.Center;
        hiddenHeaderRow.Children.Add(hiddenIcon);
        HiddenJobsHeader = SectionHeader("HIDDEN JOBS");
        hiddenHeaderRow.Children.Add(HiddenJobsHeader);
        hiddenStack.Children.Add(hiddenHeaderRow);
        var hiddenCaption = Caption("Taken off the checklist above, not deleted — bring any of these back.");
        hiddenCaption.LineBreakMode = LineBreakMode.WordWrap;
        hiddenStack.Children.Add(hiddenCaption);
        HiddenJobsContainer = new VerticalStackLayout { Spacing = 8 };
        hiddenStack.Children.Add(HiddenJobsContainer);
        HiddenJobsCard.Content = hiddenStack;
        content.Children.Add(HiddenJobsCard);

        PageScroll = new ScrollView { Content = content };
        Content = PageScroll;
    }
}
