/*
 * Builds the crew page's view tree in code: a letter index bar in the top grid row, with a
 * scrolling column below holding suggestions, an add-member form, hints, a legend, a sort header
 * and the grouped crew list. Controls are kept in fields for other handlers, so those fields stay
 * null until this builder has run.
 */
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Layouts;

namespace SyneVan;

public partial class EditCrewPage : ContentPage
{
    /// <summary>
    /// Set to the page itself and used as the binding source for the role checkboxes' items.
    /// </summary>
    private EditCrewPage EditCrewPageRoot = null!;
    private FlexLayout LetterIndexBar = null!;
    private ScrollView CrewScroll = null!;
    private VerticalStackLayout SuggestedCard = null!;
    private VerticalStackLayout SuggestedList = null!;
    private Button AddCrewButton = null!;
    private Button AddCrewMemberButton = null!;
    private Frame AddCrewCard = null!;
    private Button ChooseContactButton = null!;
    private Label ChosenContactLabel = null!;
    private FlexLayout NewRoleCheckboxes = null!;
    private CheckBox NewExcludeCheck = null!;
    private Label CrewViewHint = null!;
    private Label EmptyMetHint = null!;
    private Picker SortPicker = null!;
    private VerticalStackLayout CrewGroupsHost = null!;

    /// <summary>Looks a resource up the way a static resource reference does: the page's own first, then the app's.</summary>
    private object StaticResource(string key) =>
        Resources.TryGetValue(key, out var value) ? value : Application.Current!.Resources[key];

    /// <summary>
    /// Style keys are read at once through StaticResource, so they must already exist in page or
    /// app resources.
    /// </summary>
    private void InitializeComponent()
    {
        EditCrewPageRoot = this;
        Title = "Crew";
        Resources.Add("InvertBool", new BoolNegationConverter());

        var navBar = new NavBar();
        navBar.SetValue(NavBar.PageTitleProperty, "Crew Directory");
        Shell.SetTitleView(this, navBar);

        // Letter index bar across the top
        LetterIndexBar = new FlexLayout
        {
            Direction = FlexDirection.Row,
            Wrap = FlexWrap.Wrap,
            AlignItems = FlexAlignItems.Start,
            JustifyContent = FlexJustify.Start,
            Padding = new Thickness(16, 6)
        };
        LetterIndexBar.SetDynamicResource(BackgroundColorProperty, "BrandNavyDeep");
        Grid.SetRow(LetterIndexBar, 0);

        // Suggested by your crew
        SuggestedList = new VerticalStackLayout { Spacing = 10 };
        BindableLayout.SetItemTemplate(SuggestedList, new DataTemplate(LoadSuggestionTemplate));
        SuggestedCard = new VerticalStackLayout
        {
            Spacing = 10,
            IsVisible = false,
            Children =
            {
                new Label { Text = "SUGGESTED BY YOUR CREW", Style = (Style)StaticResource("SectionHeader"), Margin = new Thickness(4, 0, 0, 0) },
                SuggestedList
            }
        };
        SuggestedCard.SetValue(ReadOnlyLock.HideProperty, true);

        AddCrewButton = new Button { Text = "+ Add a crew member" };
        AddCrewButton.Clicked += OnShowAddFormClicked;
        AddCrewButton.SetValue(ReadOnlyLock.HideProperty, true);
        AddCrewButton.Style = (Style)StaticResource("SecondaryButton");

        // Add crew member form
        var addHeaderIcon = new IconView { VerticalOptions = LayoutOptions.Center };
        addHeaderIcon.SetValue(IconView.IconProperty, MenuIcon.Plus);

        ChooseContactButton = new Button { Text = "Choose a contact…", Style = (Style)StaticResource("SecondaryButton") };
        ChooseContactButton.Clicked += OnChooseContactClicked;

        ChosenContactLabel = new Label { Text = "No contact chosen yet", Style = (Style)StaticResource("SubHeadline") };

        NewRoleCheckboxes = new FlexLayout
        {
            Direction = FlexDirection.Row,
            Wrap = FlexWrap.Wrap,
            AlignItems = FlexAlignItems.Start,
            JustifyContent = FlexJustify.Start
        };
        NewRoleCheckboxes.SetBinding(BindableLayout.ItemsSourceProperty, new Binding("newRoleOptions", source: EditCrewPageRoot));
        BindableLayout.SetItemTemplate(NewRoleCheckboxes, new DataTemplate(new NewRoleTemplate().LoadDataTemplate));

        NewExcludeCheck = new CheckBox { IsChecked = false, VerticalOptions = LayoutOptions.Center };

        var addCrewMemberButton = AddCrewMemberButton = new Button { Text = "Add Crew Member", MinimumWidthRequest = (double)StaticResource("ActionButtonWidth") };
        Grid.SetColumn(addCrewMemberButton, 0);
        addCrewMemberButton.Clicked += OnAddCrewClicked;

        var cancelAddButton = new ActionButton();
        cancelAddButton.SetValue(ActionButton.KindProperty, ActionButton.ActionKind.Cancel);
        Grid.SetColumn(cancelAddButton, 1);
        cancelAddButton.Clicked += OnCancelAddClicked;

        AddCrewCard = new Frame
        {
            Style = (Style)StaticResource("Card"),
            IsVisible = false,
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
                            addHeaderIcon,
                            new Label { Text = "ADD CREW MEMBER", Style = (Style)StaticResource("SectionHeader") }
                        }
                    },
                    ChooseContactButton,
                    ChosenContactLabel,
                    new Label { Text = "Roles", Style = (Style)StaticResource("Caption") },
                    NewRoleCheckboxes,
                    new HorizontalStackLayout
                    {
                        Spacing = 6,
                        Children =
                        {
                            NewExcludeCheck,
                            new Label { Text = "Exclude from watch systems", Style = (Style)StaticResource("Caption"), VerticalOptions = LayoutOptions.Center }
                        }
                    },
                    new Grid
                    {
                        ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Auto) },
                        ColumnSpacing = 8,
                        Children = { addCrewMemberButton, cancelAddButton }
                    }
                }
            }
        };
        AddCrewCard.SetValue(ReadOnlyLock.HideProperty, true);

        // Hints
        CrewViewHint = new Label
        {
            Text = "The crew you've sailed with on this boat. Tap the red + to keep someone's details in your own phone.",
            Style = (Style)StaticResource("Caption"),
            LineBreakMode = LineBreakMode.WordWrap,
            IsVisible = false,
            Margin = new Thickness(4, 0, 4, 0)
        };
        EmptyMetHint = new Label
        {
            Text = "Nobody yet — this fills in once you've sailed a race with the rest of the crew.",
            Style = (Style)StaticResource("Caption"),
            LineBreakMode = LineBreakMode.WordWrap,
            IsVisible = false,
            Margin = new Thickness(4, 0, 4, 0)
        };

        // Legend: red + and green tick
        Border NewLegendBadge(string colorKey, MenuIcon icon)
        {
            var badgeIcon = new IconView();
            badgeIcon.SetValue(IconView.IconProperty, icon);
            badgeIcon.SetValue(IconView.TintProperty, "White");
            badgeIcon.SetValue(IconView.SizeProperty, 12d);
            var badge = new Border
            {
                StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(8) },
                StrokeThickness = 0,
                WidthRequest = 20,
                HeightRequest = 20,
                Padding = new Thickness(0),
                Content = badgeIcon
            };
            badge.SetDynamicResource(BackgroundColorProperty, colorKey);
            return badge;
        }

        var legend = new FlexLayout
        {
            Direction = FlexDirection.Row,
            Wrap = FlexWrap.Wrap,
            AlignItems = FlexAlignItems.Center,
            JustifyContent = FlexJustify.Start,
            Margin = new Thickness(4, 0, 4, 0),
            Children =
            {
                new HorizontalStackLayout
                {
                    Spacing = 6,
                    Margin = new Thickness(0, 0, 20, 4),
                    Children =
                    {
                        NewLegendBadge("BrandCoral", MenuIcon.Plus),
                        new Label { Text = "Add to your contacts", Style = (Style)StaticResource("Caption"), VerticalOptions = LayoutOptions.Center }
                    }
                },
                new HorizontalStackLayout
                {
                    Spacing = 6,
                    Margin = new Thickness(0, 0, 0, 4),
                    Children =
                    {
                        NewLegendBadge("BrandGreen", MenuIcon.Check),
                        new Label { Text = "Already in your contacts", Style = (Style)StaticResource("Caption"), VerticalOptions = LayoutOptions.Center }
                    }
                }
            }
        };

        // Crew list header with sort picker
        var crewListHeader = new Label
        {
            Text = "CREW LIST",
            Style = (Style)StaticResource("SectionHeader"),
            VerticalOptions = LayoutOptions.Center,
            Margin = new Thickness(4, 0, 0, 0)
        };
        Grid.SetColumn(crewListHeader, 0);

        SortPicker = new Picker();
        SortPicker.SelectedIndexChanged += OnSortChanged;
        SortPicker.Items.Add("Sort: first name");
        SortPicker.Items.Add("Sort: surname");

        var sortHost = new Grid { WidthRequest = 160, Children = { SortPicker, new PickerCaret() } };
        Grid.SetColumn(sortHost, 1);
        sortHost.SetValue(ReadOnlyLock.KeepProperty, true);

        var crewListHeaderRow = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
            ColumnSpacing = 8,
            Children = { crewListHeader, sortHost }
        };

        CrewGroupsHost = new VerticalStackLayout { Spacing = 10 };
        BindableLayout.SetItemTemplate(CrewGroupsHost, new DataTemplate(CreateCrewGroupView));

        CrewScroll = new ScrollView
        {
            Content = new VerticalStackLayout
            {
                Padding = new Thickness(16, 12, 16, 16),
                Spacing = 16,
                Children =
                {
                    SuggestedCard,
                    AddCrewButton,
                    AddCrewCard,
                    CrewViewHint,
                    EmptyMetHint,
                    legend,
                    crewListHeaderRow,
                    CrewGroupsHost
                }
            }
        };
        Grid.SetRow(CrewScroll, 1);

        Content = new Grid
        {
            RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star) },
            Children = { LetterIndexBar, CrewScroll }
        };
    }
}
