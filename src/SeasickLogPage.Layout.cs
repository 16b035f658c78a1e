/*
 * Builds the seasick page's view tree in code: a scrolling stack of cards for who is below, watch
 * rebalancing, crew out for the race and the race's log. The labels, lists and buttons are kept in
 * fields so other code can fill, show or hide them.
 */
namespace SyneVan;

public partial class SeasickLogPage : ContentPage
{
    private Label ReadOnlyBanner = null!;
    private Frame CurrentCard = null!;
    private Label CurrentLabel = null!;
    private Label CurrentDetailLabel = null!;
    private Button LogSickButton = null!;
    private Label EmptyHint = null!;
    private Label RebalanceHintLabel = null!;
    private Button RebalanceButton = null!;
    private Button ViewChartButton = null!;
    private Frame UnavailableCard = null!;
    private VerticalStackLayout UnavailableList = null!;
    private Label NoLogLabel = null!;
    private VerticalStackLayout LogList = null!;

    /// <summary>
    /// The banner, empty hint, unavailable card and empty-log label start hidden.
    /// </summary>
    private void InitializeComponent()
    {
        Title = "Seasick";
        var navBar = new NavBar();
        navBar.SetValue(NavBar.PageTitleProperty, "Seasick");
        Shell.SetTitleView(this, navBar);

        var page = new VerticalStackLayout
        {
            Padding = new Thickness(16),
            Spacing = 16,
        };

        ReadOnlyBanner = new Label
        {
            Style = StaticStyle("Caption"),
            LineBreakMode = LineBreakMode.WordWrap,
            IsVisible = false,
        };
        ReadOnlyBanner.SetDynamicResource(Label.TextColorProperty, "BrandAmber");
        page.Children.Add(ReadOnlyBanner);

        // Who is below right now, and the button to log someone else.
        CurrentLabel = new Label
        {
            Text = "Everyone's on deck",
            FontFamily = "OpenSansSemibold",
            FontSize = (double)StaticResource("FontSizeSubtitle"),
            LineBreakMode = LineBreakMode.WordWrap,
        };
        CurrentDetailLabel = new Label
        {
            Text = "",
            Style = StaticStyle("Caption"),
            LineBreakMode = LineBreakMode.WordWrap,
        };
        LogSickButton = new Button
        {
            Text = "Log someone seasick",
            Margin = new Thickness(0, 4, 0, 0),
        };
        LogSickButton.Clicked += OnLogSickClicked;
        CurrentCard = new Frame
        {
            Style = StaticStyle("Card"),
            Content = new VerticalStackLayout
            {
                Spacing = 6,
                Children =
                {
                    SectionHeader(MenuIcon.Heart, "BELOW NOW"),
                    CurrentLabel,
                    CurrentDetailLabel,
                    LogSickButton,
                },
            },
        };
        page.Children.Add(CurrentCard);

        EmptyHint = new Label
        {
            Text = "Add race crew first (Race ▸ Race crew), then log who's below here.",
            Style = StaticStyle("Caption"),
            LineBreakMode = LineBreakMode.WordWrap,
            IsVisible = false,
        };
        page.Children.Add(EmptyHint);

        // Watch rebalancing and the watch chart.
        RebalanceHintLabel = new Label
        {
            Text = "Redraw the remaining watches around who's below. Nobody is moved before their own next changeover, and anyone logged sick is only left off the hours their spell covers.",
            Style = StaticStyle("Caption"),
            LineBreakMode = LineBreakMode.WordWrap,
        };
        RebalanceButton = new Button
        {
            Text = "Rebalance watches",
            Style = StaticStyle("SecondaryButton"),
        };
        RebalanceButton.Clicked += OnRebalanceClicked;
        ViewChartButton = new Button
        {
            Text = "View watch chart",
            Style = StaticStyle("SecondaryButton"),
        };
        ViewChartButton.Clicked += OnViewWatchChartClicked;
        ViewChartButton.SetValue(ReadOnlyLock.KeepProperty, true);
        page.Children.Add(new Frame
        {
            Style = StaticStyle("Card"),
            Content = new VerticalStackLayout
            {
                Spacing = 6,
                Children =
                {
                    SectionHeader(MenuIcon.Clock, "WATCHES"),
                    RebalanceHintLabel,
                    RebalanceButton,
                    ViewChartButton,
                },
            },
        });

        // Crew marked out for the whole race.
        UnavailableList = new VerticalStackLayout { Spacing = 6 };
        UnavailableCard = new Frame
        {
            Style = StaticStyle("Card"),
            IsVisible = false,
            Content = new VerticalStackLayout
            {
                Spacing = 8,
                Children =
                {
                    SectionHeader(MenuIcon.Warning, "MARKED OUT FOR THE RACE"),
                    new Label
                    {
                        Text = "Marked unavailable for the whole race, not for logged hours — from the old Sick tick, or reported from a watch. Bring them back and use the log instead.",
                        Style = StaticStyle("Caption"),
                        LineBreakMode = LineBreakMode.WordWrap,
                    },
                    UnavailableList,
                },
            },
        };
        page.Children.Add(UnavailableCard);

        // This race's seasick log.
        NoLogLabel = new Label
        {
            Text = "Nothing logged this race.",
            Style = StaticStyle("Caption"),
            IsVisible = false,
        };
        LogList = new VerticalStackLayout { Spacing = 8 };
        page.Children.Add(new Frame
        {
            Style = StaticStyle("Card"),
            Content = new VerticalStackLayout
            {
                Spacing = 8,
                Children =
                {
                    SectionHeader(MenuIcon.Doc, "SEASICK LOG"),
                    NoLogLabel,
                    LogList,
                },
            },
        });

        Content = new ScrollView { Content = page };
    }

    private HorizontalStackLayout SectionHeader(MenuIcon icon, string text)
    {
        var iconView = new IconView { VerticalOptions = LayoutOptions.Center };
        iconView.SetValue(IconView.IconProperty, icon);
        return new HorizontalStackLayout
        {
            Spacing = 8,
            Children =
            {
                iconView,
                new Label { Text = text, Style = StaticStyle("SectionHeader") },
            },
        };
    }

    private Style StaticStyle(string key) => (Style)StaticResource(key);

    /// <summary>
    /// Page resources win over application ones. A key missing from both throws
    /// KeyNotFoundException, so a misspelt style name fails while the layout is being built.
    /// </summary>
    private object StaticResource(string key)
    {
        if (Resources.TryGetValue(key, out var value))
        {
            return value;
        }
        if (Application.Current != null
            && Application.Current.Resources.TryGetValue(key, out value))
        {
            return value;
        }
        throw new KeyNotFoundException($"Resource \"{key}\" not found.");
    }
}
