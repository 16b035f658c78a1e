/*
 * Builds the whole Schedule page in code rather than XAML, storing the controls that other code
 * needs in private fields. InitializeComponent stacks four rows: a header of action buttons, a
 * grouped CollectionView of shifts that takes the remaining height, an extend-race card and a
 * delivery card. The builder methods create each block, assign the matching fields and wire each
 * button's Clicked event to an OnXxxClicked handler. Styles and font sizes are resolved once
 * through StaticResource, which checks the page's resources before the application's; colours use
 * SetDynamicResource so they follow later resource changes.
 */
using System.Collections.Generic;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;

namespace SyneVan;

public partial class SchedulePage : ContentPage
{
    /// <summary>
    /// Header controls; like every field below they are null until InitializeComponent has run the
    /// builder that assigns them.
    /// </summary>
    private Label ReadOnlyBanner;
    private Button GenerateButton;
    private Button ViewChartButton;
    private Button ChangeSystemButton;
    private Button ScheduledAlertsButton;
    private Button SeasickButton;
    /// <summary>
    /// Starts hidden, so the hint takes no space in the header until IsVisible is set to true.
    /// </summary>
    private Border SwapHintRow;
    private Label SwapHintLabel;
    /// <summary>
    /// Grouped, so its ItemsSource must be a collection of groups: each group gets the day header
    /// template and each item inside it the shift template.
    /// </summary>
    private CollectionView ScheduleCollection;
    /// <summary>
    /// Cards kept as fields so the whole block can be shown or hidden at once.
    /// </summary>
    private Border ExtendRaceCard;
    private Label RaceLengthLabel;
    private Entry ExtendHoursEntry;
    private Button ExtendRaceButton;
    private Border DeliveryCard;
    private Button GenerateDeliveryButton;

    /// <summary>
    /// Row 1 is Star, so the schedule list gets whatever height the three Auto rows leave; the
    /// cards are pinned under it rather than scrolling with it. Every builder must run here before
    /// any handler touches the fields it assigns.
    /// </summary>
    private void InitializeComponent()
    {
        Title = "Schedule";
        Shell.SetTitleView(this, new NavBar { PageTitle = "Schedule" });

        var root = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
            },
        };

        var header = BuildHeader();
        Grid.SetRow(header, 0);
        root.Children.Add(header);

        ScheduleCollection = new CollectionView
        {
            IsGrouped = true,
            SelectionMode = SelectionMode.None,
            Margin = new Thickness(0, 8, 0, 16),
            EmptyView = BuildEmptyView(),
        };
        ScheduleCollection.GroupHeaderTemplate = CreateDayHeaderTemplate();
        ScheduleCollection.ItemTemplate = CreateShiftTemplate();
        Grid.SetRow(ScheduleCollection, 1);
        root.Children.Add(ScheduleCollection);

        ExtendRaceCard = BuildExtendRaceCard();
        Grid.SetRow(ExtendRaceCard, 2);
        root.Children.Add(ExtendRaceCard);

        DeliveryCard = BuildDeliveryCard();
        Grid.SetRow(DeliveryCard, 3);
        root.Children.Add(DeliveryCard);

        Content = root;
    }

    /// <summary>
    /// Builds the header block top to bottom and assigns the header fields as a side effect.
    /// </summary>
    private VerticalStackLayout BuildHeader()
    {
        // Bottom padding is zero because the CollectionView below adds its own 8-unit top margin.
        var header = new VerticalStackLayout
        {
            Padding = new Thickness(16, 12, 16, 0),
            Spacing = 8,
        };

        // Hidden by default, and a hidden label takes no space in the stack.
        ReadOnlyBanner = new Label
        {
            Style = StaticStyle("Caption"),
            LineBreakMode = LineBreakMode.WordWrap,
            IsVisible = false,
        };
        // Dynamic, so the colour updates if the "BrandAmber" resource is replaced while the page
        // is open.
        ReadOnlyBanner.SetDynamicResource(Label.TextColorProperty, "BrandAmber");
        header.Children.Add(ReadOnlyBanner);

        // The only full-width button; the rows below put two buttons side by side.
        GenerateButton = new Button { Text = "Generate" };
        GenerateButton.Clicked += OnGenerateClicked;
        header.Children.Add(GenerateButton);

        // Two Star columns split the width evenly after the 8-unit gap: on a 358-wide row each
        // button gets (358 − 8) / 2 = 175.
        var chartRow = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star),
            },
            ColumnSpacing = 8,
        };

        ViewChartButton = new Button
        {
            Text = "Chart",
            Style = StaticStyle("TintButtonForest"),
        };
        ViewChartButton.Clicked += OnViewChartClicked;
        Grid.SetColumn(ViewChartButton, 0);
        chartRow.Children.Add(ViewChartButton);

        ChangeSystemButton = new Button
        {
            Text = "Change",
            Style = StaticStyle("TintButtonPurple"),
        };
        ChangeSystemButton.Clicked += OnChangeSystemClicked;
        Grid.SetColumn(ChangeSystemButton, 1);
        chartRow.Children.Add(ChangeSystemButton);

        header.Children.Add(chartRow);

        var alertsRow = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star),
            },
            ColumnSpacing = 8,
        };

        // HeightRequest and MinimumHeightRequest both 36 fix these smaller buttons at one height,
        // whatever the style sets.
        ScheduledAlertsButton = new Button
        {
            Text = "Scheduled alerts",
            Style = StaticStyle("TintButtonRose"),
            FontSize = StaticDouble("FontSizeLabel"),
            Padding = new Thickness(10, 6),
            HeightRequest = 36,
            MinimumHeightRequest = 36,
        };
        ScheduledAlertsButton.Clicked += OnScheduledAlertsClicked;
        Grid.SetColumn(ScheduledAlertsButton, 0);
        alertsRow.Children.Add(ScheduledAlertsButton);

        SeasickButton = new Button
        {
            Text = "Seasick",
            Style = StaticStyle("TintButtonCoral"),
            FontSize = StaticDouble("FontSizeLabel"),
            Padding = new Thickness(10, 6),
            HeightRequest = 36,
            MinimumHeightRequest = 36,
        };
        SeasickButton.Clicked += OnSeasickClicked;
        Grid.SetColumn(SeasickButton, 1);
        alertsRow.Children.Add(SeasickButton);

        header.Children.Add(alertsRow);

        // StrokeThickness 0 means the rounded shape only clips the background colour; no outline
        // is drawn.
        SwapHintRow = new Border
        {
            IsVisible = false,
            Padding = new Thickness(12, 10),
            StrokeThickness = 0,
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(12) },
        };
        // Set dynamically, like the text colour below, so the pill follows resource changes.
        SwapHintRow.SetDynamicResource(VisualElement.BackgroundColorProperty, "BrandSurfaceAlt");

        // Auto column sizes to the 22-unit icon; the Star column gives the label the rest of the
        // width, so its text wraps there.
        var hintGrid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
            },
            ColumnSpacing = 10,
        };

        var hintIcon = new IconView
        {
            Icon = MenuIcon.Info,
            Size = 22,
            Tint = "BrandAqua",
            VerticalOptions = LayoutOptions.Center,
        };
        Grid.SetColumn(hintIcon, 0);
        hintGrid.Children.Add(hintIcon);

        // Text is fixed here; only SwapHintRow.IsVisible decides whether it shows.
        SwapHintLabel = new Label
        {
            Text = "Tap any shift below to swap, add or remove a crew member — for that watch only, or the rest of the race.",
            FontFamily = "OpenSansSemibold",
            FontSize = StaticDouble("FontSizeLabel"),
            LineBreakMode = LineBreakMode.WordWrap,
            VerticalOptions = LayoutOptions.Center,
        };
        SwapHintLabel.SetDynamicResource(Label.TextColorProperty, "BrandAqua");
        Grid.SetColumn(SwapHintLabel, 1);
        hintGrid.Children.Add(SwapHintLabel);

        SwapHintRow.Content = hintGrid;
        header.Children.Add(SwapHintRow);

        return header;
    }

    /// <summary>
    /// Shown by the CollectionView only while it has no items; the two shortcut buttons give a way
    /// forward from that state.
    /// </summary>
    private VerticalStackLayout BuildEmptyView()
    {
        var emptyView = new VerticalStackLayout
        {
            Padding = new Thickness(16, 24),
            VerticalOptions = LayoutOptions.Center,
            Spacing = 10,
        };

        emptyView.Children.Add(new IconView
        {
            Icon = MenuIcon.Calendar,
            Size = 48,
            Disc = true,
            HorizontalOptions = LayoutOptions.Center,
        });

        emptyView.Children.Add(new Label
        {
            Text = "No schedule yet",
            Style = StaticStyle("SubHeadline"),
            HorizontalOptions = LayoutOptions.Center,
        });

        emptyView.Children.Add(new Label
        {
            Text = "Tap Generate Schedule above once crew and a watch system are set.",
            Style = StaticStyle("Caption"),
            HorizontalOptions = LayoutOptions.Center,
            HorizontalTextAlignment = TextAlignment.Center,
        });

        // Same even two-column split as the header rows, with an 8-unit top margin to separate it
        // from the caption.
        var shortcuts = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star),
            },
            ColumnSpacing = 8,
            Margin = new Thickness(0, 8, 0, 0),
        };

        var crewButton = new Button
        {
            Text = "Pick race crew",
            Style = StaticStyle("TintButtonGreen"),
            FontSize = StaticDouble("FontSizeLabel"),
            Padding = new Thickness(10, 6),
            MinimumHeightRequest = 40,
        };
        crewButton.Clicked += OnGoToCrewClicked;
        Grid.SetColumn(crewButton, 0);
        shortcuts.Children.Add(crewButton);

        var raceButton = new Button
        {
            Text = "Watch setup",
            Style = StaticStyle("TintButtonPurple"),
            FontSize = StaticDouble("FontSizeLabel"),
            Padding = new Thickness(10, 6),
            MinimumHeightRequest = 40,
        };
        raceButton.Clicked += OnGoToRaceClicked;
        Grid.SetColumn(raceButton, 1);
        shortcuts.Children.Add(raceButton);

        emptyView.Children.Add(shortcuts);
        return emptyView;
    }

    /// <summary>
    /// Builds the card with the race length readout, an hours entry and the extend button, and
    /// assigns RaceLengthLabel, ExtendHoursEntry and ExtendRaceButton.
    /// </summary>
    private Border BuildExtendRaceCard()
    {
        var card = new Border
        {
            Margin = new Thickness(16, 0, 16, 12),
            Padding = new Thickness(12, 10),
            StrokeThickness = 1,
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(12) },
        };
        card.SetDynamicResource(Border.StrokeProperty, "BrandStroke");

        // Column 0 is Star, so the entry stretches and the button in column 1 takes only its
        // natural width.
        var grid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
            },
            ColumnSpacing = 8,
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
            },
            RowSpacing = 6,
        };

        // Spans all three columns so the length text is not squeezed into the entry's column.
        var lengthRow = new HorizontalStackLayout { Spacing = 8 };
        Grid.SetRow(lengthRow, 0);
        Grid.SetColumnSpan(lengthRow, 3);

        lengthRow.Children.Add(new IconView
        {
            Icon = MenuIcon.Clock,
            VerticalOptions = LayoutOptions.Center,
        });

        RaceLengthLabel = new Label
        {
            Text = "Race length: —",
            Style = StaticStyle("Caption"),
            VerticalOptions = LayoutOptions.Center,
        };
        lengthRow.Children.Add(RaceLengthLabel);
        grid.Children.Add(lengthRow);

        // Keyboard.Numeric only picks the on-screen keyboard layout; it does not limit what Text
        // can contain.
        ExtendHoursEntry = new Entry
        {
            Keyboard = Keyboard.Numeric,
            Placeholder = "+ hrs",
        };
        Grid.SetRow(ExtendHoursEntry, 1);
        Grid.SetColumn(ExtendHoursEntry, 0);
        grid.Children.Add(ExtendHoursEntry);

        // Row 1, column 1: to the right of the entry and under the length row.
        ExtendRaceButton = new Button
        {
            Text = "Extend race",
            Style = StaticStyle("SecondaryButton"),
            FontSize = StaticDouble("FontSizeLabel"),
            Padding = new Thickness(10, 4),
        };
        ExtendRaceButton.Clicked += OnExtendRaceClicked;
        Grid.SetRow(ExtendRaceButton, 1);
        Grid.SetColumn(ExtendRaceButton, 1);
        grid.Children.Add(ExtendRaceButton);

        card.Content = grid;
        return card;
    }

    /// <summary>
    /// Builds a bordered card with the same margin, padding and stroke as the extend card, so the
    /// two stack as matching blocks, and assigns GenerateDeliveryButton.
    /// </summary>
    private Border BuildDeliveryCard()
    {
        var card = new Border
        {
            Margin = new Thickness(16, 0, 16, 12),
            Padding = new Thickness(12, 10),
            StrokeThickness = 1,
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(12) },
        };
        card.SetDynamicResource(Border.StrokeProperty, "BrandStroke");

        // A plain vertical stack, since this card needs no columns.
        var stack = new VerticalStackLayout { Spacing = 6 };

        var titleRow = new HorizontalStackLayout { Spacing = 8 };
        titleRow.Children.Add(new IconView
        {
            Icon = MenuIcon.Box,
            VerticalOptions = LayoutOptions.Center,
        });
        titleRow.Children.Add(new Label
        {
            Text = "Post-race delivery",
            Style = StaticStyle("Caption"),
            VerticalOptions = LayoutOptions.Center,
        });
        stack.Children.Add(titleRow);

        GenerateDeliveryButton = new Button
        {
            Text = "Generate delivery schedule",
            Style = StaticStyle("SecondaryButton"),
            FontSize = StaticDouble("FontSizeLabel"),
            Padding = new Thickness(10, 6),
        };
        GenerateDeliveryButton.Clicked += OnGenerateDeliveryClicked;
        stack.Children.Add(GenerateDeliveryButton);

        card.Content = stack;
        return card;
    }

    /// <summary>
    /// Looks the key up in the page's own Resources first, so a page-level entry overrides an
    /// application-level one with the same key.
    /// </summary>
    private object StaticResource(string key)
    {
        if (Resources.TryGetValue(key, out var value))
            return value;
        // Application.Current can be null; the null-conditional makes the comparison false, which
        // falls through to the throw.
        if (Application.Current?.Resources.TryGetValue(key, out value) == true)
            return value;
        // A missing key fails at once while the page is being built instead of leaving a control
        // unstyled.
        throw new KeyNotFoundException($"No resource found for key '{key}'.");
    }

    /// <summary>
    /// The cast throws InvalidCastException if the key holds something other than a Style.
    /// </summary>
    private Style StaticStyle(string key) => (Style)StaticResource(key);

    /// <summary>
    /// Unboxing needs a boxed double exactly: a resource stored as an int would make this cast
    /// throw.
    /// </summary>
    private double StaticDouble(string key) => (double)StaticResource(key);
}
