/*
 * Builds the page's controls in code, with the add-leg form, status hint and empty hint starting
 * hidden.
 */
using System.Diagnostics.CodeAnalysis;

namespace SyneVan;

public partial class GpsPingPage : ContentPage
{
    Button AddLegButton;
    Frame AddLegCard;
    Entry NewLegNameEntry;
    Label StatusHint;
    Label EmptyHint;
    VerticalStackLayout LegsList;

    /// <summary>
    /// Tells the nullable checker that these six fields are set once this method returns.
    /// </summary>
    [MemberNotNull(nameof(AddLegButton), nameof(AddLegCard), nameof(NewLegNameEntry),
        nameof(StatusHint), nameof(EmptyHint), nameof(LegsList))]
    void InitializeComponent()
    {
        Title = "GPS ping";
        Shell.SetTitleView(this, new NavBar { PageTitle = "GPS ping" });

        // ── Intro ────────────────────────────────────────────
        var intro = new Label
        {
            Text = "Start a leg, then tap each boat the instant it passes you going the other way. Every tap logs where you are right then. Once you round the mark and sail back over that water, the app times how long each one takes, then corrects that time for handicap to say who is actually ahead.",
            Style = (Style)Application.Current!.Resources["Caption"],
            LineBreakMode = LineBreakMode.WordWrap,
        };

        var scope = new Label
        {
            Text = "Only for boats on the leg ahead of you. A boat still finishing the leg behind passes water you have already sailed, and the app never logged when you were last there, so there is nothing to time it against.",
            Style = (Style)Application.Current!.Resources["Caption"],
            LineBreakMode = LineBreakMode.WordWrap,
        };

        AddLegButton = new Button { Text = "+ Add a leg" };
        AddLegButton.Clicked += OnShowAddFormClicked;

        // ── New leg form ─────────────────────────────────────
        var header = new HorizontalStackLayout
        {
            Spacing = 8,
            Children =
            {
                new IconView { Icon = MenuIcon.Plus, VerticalOptions = LayoutOptions.Center },
                new Label
                {
                    Text = "NEW LEG",
                    Style = (Style)Application.Current!.Resources["SectionHeader"],
                },
            },
        };

        NewLegNameEntry = new Entry { Placeholder = "e.g. Beat 2, Run 1, Lap 3" };
        NewLegNameEntry.SetValue(AutoCapitalize.WordsProperty, true);

        var addButton = new Button
        {
            Text = "Add",
            MinimumWidthRequest = (double)Application.Current!.Resources["ActionButtonWidth"],
        };
        addButton.Clicked += OnAddLegClicked;

        var cancelButton = new ActionButton { Kind = ActionButton.ActionKind.Cancel };
        cancelButton.Clicked += OnCancelAddClicked;

        var buttons = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition { Width = GridLength.Auto },
            },
            ColumnSpacing = 8,
        };
        buttons.Add(addButton, column: 0);
        buttons.Add(cancelButton, column: 1);

        AddLegCard = new Frame
        {
            Style = (Style)Application.Current!.Resources["Card"],
            IsVisible = false,
            Content = new VerticalStackLayout
            {
                Spacing = 10,
                Children = { header, NewLegNameEntry, buttons },
            },
        };

        // ── Status, empty hint and the leg list ──────────────
        StatusHint = new Label
        {
            Style = (Style)Application.Current!.Resources["Caption"],
            IsVisible = false,
            LineBreakMode = LineBreakMode.WordWrap,
        };
        StatusHint.SetDynamicResource(Label.TextColorProperty, "BrandAmber");

        EmptyHint = new Label
        {
            Text = "No legs logged yet — add one as you start up (or down) a leg with boats coming the other way.",
            Style = (Style)Application.Current!.Resources["Caption"],
            HorizontalOptions = LayoutOptions.Center,
            IsVisible = false,
        };

        LegsList = new VerticalStackLayout { Spacing = 16 };

        Content = new ScrollView
        {
            Content = new VerticalStackLayout
            {
                Padding = new Thickness(16),
                Spacing = 16,
                Children =
                {
                    intro,
                    scope,
                    AddLegButton,
                    AddLegCard,
                    StatusHint,
                    EmptyHint,
                    LegsList,
                },
            },
        };
    }
}
