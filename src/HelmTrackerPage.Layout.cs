/*
 * Builds the helm tracker page in code: a current-helm card, a crew hint, a threshold card with
 * five-minute step buttons, a totals card and a log card, stacked in a scroll view.
 */
using System.Diagnostics;

namespace SyneVan;

public partial class HelmTrackerPage : ContentPage
{

    private Frame CurrentCard = null!;
    private Label CurrentHelmLabel = null!;
    private IconView ElapsedIcon = null!;
    private Label ElapsedLabel = null!;
    private Label WarningLabel = null!;
    private Button ChangeHelmButton = null!;
    private Button TakeOffButton = null!;
    private Label EmptyHint = null!;
    private Entry ThresholdEntry = null!;
    private Button ThresholdUpButton = null!;
    private Button ThresholdDownButton = null!;
    private Label ThresholdLockedNote = null!;
    private Label NoTotalsLabel = null!;
    private VerticalStackLayout TotalsList = null!;
    private Label NoLogLabel = null!;
    private VerticalStackLayout LogList = null!;
    private Button FullLogButton = null!;

    /// <summary>
    /// Fetches styles and sizes from application resources with direct casts, so a missing key or
    /// wrong type throws here.
    /// </summary>
    private void InitializeComponent()
    {
        static Style StyleResource(string key) => (Style)Microsoft.Maui.Controls.Application.Current!.Resources[key];
        static double SizeResource(string key) => (double)Microsoft.Maui.Controls.Application.Current!.Resources[key];

        Title = "Helm";
        var navBar = new NavBar();
        navBar.SetValue(NavBar.PageTitleProperty, "Helm");
        Shell.SetTitleView(this, navBar);

        // ── ON THE HELM ─────────────────────────────────────────────────

        CurrentHelmLabel = new Label
        {
            Text = "Nobody on the helm",
            FontFamily = "OpenSansSemibold",
            FontSize = SizeResource("FontSizeSubtitle"),
        };
        ElapsedIcon = new IconView
        {
            Icon = MenuIcon.Stopwatch,
            Size = 16,
            VerticalOptions = LayoutOptions.Center,
            IsVisible = false,
        };
        ElapsedLabel = new Label
        {
            Text = "",
            Style = StyleResource("Caption"),
            VerticalOptions = LayoutOptions.Center,
        };
        WarningLabel = new Label
        {
            Text = "",
            FontFamily = "OpenSansSemibold",
            FontSize = SizeResource("FontSizeLabel"),
            IsVisible = false,
        };
        WarningLabel.SetDynamicResource(Label.TextColorProperty, "BrandCoral");
        ChangeHelmButton = new Button
        {
            Text = "Change helm",
            Margin = new Thickness(0, 4, 0, 0),
        };
        ChangeHelmButton.Clicked += OnChangeHelmClicked;
        TakeOffButton = new Button
        {
            Text = "Take off the helm",
            Style = StyleResource("SecondaryButton"),
            IsVisible = false,
        };
        TakeOffButton.Clicked += OnTakeOffClicked;

        CurrentCard = new Frame
        {
            Style = StyleResource("Card"),
            Content = new VerticalStackLayout
            {
                Spacing = 6,
                Children =
                {
                    new HorizontalStackLayout
                    {
                        Spacing = 8,
                        Children =
                        {
                            new IconView { Icon = MenuIcon.Wheel, VerticalOptions = LayoutOptions.Center },
                            new Label { Text = "ON THE HELM", Style = StyleResource("SectionHeader") },
                        },
                    },
                    CurrentHelmLabel,
                    new HorizontalStackLayout
                    {
                        Spacing = 6,
                        Children = { ElapsedIcon, ElapsedLabel },
                    },
                    WarningLabel,
                    ChangeHelmButton,
                    TakeOffButton,
                },
            },
        };

        EmptyHint = new Label
        {
            Text = "Add race crew first (Race ▸ Race crew), then log who takes the helm here.",
            Style = StyleResource("Caption"),
            LineBreakMode = LineBreakMode.WordWrap,
            IsVisible = false,
        };

        // ── THRESHOLD ───────────────────────────────────────────────────

        ThresholdEntry = new Entry
        {
            Keyboard = Keyboard.Numeric,
            WidthRequest = 64,
            HorizontalTextAlignment = TextAlignment.Center,
            VerticalOptions = LayoutOptions.Center,
        };
        ThresholdEntry.Completed += OnThresholdChanged;
        ThresholdEntry.Unfocused += OnThresholdChanged;

        ThresholdUpButton = new Button
        {
            Text = "",
            Style = StyleResource("SecondaryButton"),
            WidthRequest = 36,
            HeightRequest = 26,
            MinimumWidthRequest = 36,
            MinimumHeightRequest = 26,
            Padding = new Thickness(0),
            CornerRadius = 8,
        };
        SemanticProperties.SetDescription(ThresholdUpButton, "Five minutes more");
        ThresholdUpButton.Clicked += OnThresholdUpClicked;

        ThresholdDownButton = new Button
        {
            Text = "",
            Style = StyleResource("SecondaryButton"),
            WidthRequest = 36,
            HeightRequest = 26,
            MinimumWidthRequest = 36,
            MinimumHeightRequest = 26,
            Padding = new Thickness(0),
            CornerRadius = 8,
        };
        SemanticProperties.SetDescription(ThresholdDownButton, "Five minutes less");
        ThresholdDownButton.Clicked += OnThresholdDownClicked;

        var thresholdGrid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
            },
            ColumnSpacing = 10,
            VerticalOptions = LayoutOptions.Center,
        };
        thresholdGrid.Add(new IconView
        {
            Icon = MenuIcon.Bell,
            Size = 40,
            Disc = true,
            VerticalOptions = LayoutOptions.Center,
        }, 0);
        thresholdGrid.Add(new VerticalStackLayout
        {
            Spacing = 2,
            VerticalOptions = LayoutOptions.Center,
            Children =
            {
                new Label
                {
                    Text = "Warn after (minutes on helm)",
                    LineBreakMode = LineBreakMode.WordWrap,
                },
                new Label
                {
                    Text = "You'll get an alert when the time is reached.",
                    Style = StyleResource("Caption"),
                    FontSize = SizeResource("FontSizeMicro"),
                    LineBreakMode = LineBreakMode.WordWrap,
                },
            },
        }, 1);
        thresholdGrid.Add(ThresholdEntry, 2);
        thresholdGrid.Add(new VerticalStackLayout
        {
            Spacing = 4,
            VerticalOptions = LayoutOptions.Center,
            Children = { ThresholdUpButton, ThresholdDownButton },
        }, 3);

        var thresholdCard = new Frame
        {
            Style = StyleResource("Card"),
            Content = thresholdGrid,
        };

        ThresholdLockedNote = new Label
        {
            Text = "Set by the skipper — read-only on this device.",
            Style = StyleResource("Caption"),
            IsVisible = false,
        };

        // ── TIME ON HELM ────────────────────────────────────────────────

        NoTotalsLabel = new Label
        {
            Text = "No helm time logged yet.",
            Style = StyleResource("Caption"),
            IsVisible = false,
        };
        TotalsList = new VerticalStackLayout { Spacing = 6 };
        BindableLayout.SetItemTemplate(TotalsList, new DataTemplate(CreateTotalRow));

        var totalsCard = new Frame
        {
            Style = StyleResource("Card"),
            Content = new VerticalStackLayout
            {
                Spacing = 8,
                Children =
                {
                    new HorizontalStackLayout
                    {
                        Spacing = 8,
                        Children =
                        {
                            new IconView { Icon = MenuIcon.Stopwatch, VerticalOptions = LayoutOptions.Center },
                            new Label { Text = "TIME ON HELM", Style = StyleResource("SectionHeader") },
                        },
                    },
                    NoTotalsLabel,
                    TotalsList,
                },
            },
        };

        // ── HELM LOG ────────────────────────────────────────────────────

        NoLogLabel = new Label
        {
            Text = "Nothing logged yet.",
            Style = StyleResource("Caption"),
            IsVisible = false,
        };
        LogList = new VerticalStackLayout { Spacing = 8 };
        BindableLayout.SetItemTemplate(LogList, BuildStintTemplate());
        FullLogButton = new Button
        {
            Style = StyleResource("SecondaryButton"),
            IsVisible = false,
        };
        FullLogButton.Clicked += OnFullLogClicked;

        var logCard = new Frame
        {
            Style = StyleResource("Card"),
            Content = new VerticalStackLayout
            {
                Spacing = 8,
                Children =
                {
                    new HorizontalStackLayout
                    {
                        Spacing = 8,
                        Children =
                        {
                            new IconView { Icon = MenuIcon.Doc, VerticalOptions = LayoutOptions.Center },
                            new Label { Text = "HELM LOG", Style = StyleResource("SectionHeader") },
                        },
                    },
                    NoLogLabel,
                    LogList,
                    FullLogButton,
                },
            },
        };

        Content = new ScrollView
        {
            Content = new VerticalStackLayout
            {
                Padding = new Thickness(16),
                Spacing = 16,
                Children =
                {
                    CurrentCard,
                    EmptyHint,
                    thresholdCard,
                    ThresholdLockedNote,
                    totalsCard,
                    logCard,
                },
            },
        };
    }

}
