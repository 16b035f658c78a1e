/*
 * Builds, in code, the card shown for each past race: a framed vertical stack of labels bound to
 * the item's summary properties, optional lines whose visibility follows boolean properties, two
 * tappable link labels and a row of edit and delete buttons. Colors use dynamic resources, while
 * font sizes and the caption style are looked up once per card, page resources first, then
 * application resources. The template's factory runs for each card it creates, so every card gets
 * its own controls.
 */
#nullable enable

namespace SyneVan;

public partial class RaceCalendarPage : ContentPage
{
    // Card shown for each past race.
    private DataTemplate CreatePastRaceTemplate() => new DataTemplate(() =>
    {
        var card = new Frame
        {
            Padding = new Thickness(12),
            HasShadow = false,
        };
        // Dynamic resources, unlike the one-time lookups below, let a later change to BrandStroke
        // or BrandSurface recolor cards already on screen.
        card.SetDynamicResource(Microsoft.Maui.Controls.Frame.BorderColorProperty, "BrandStroke");
        card.SetDynamicResource(VisualElement.BackgroundColorProperty, "BrandSurface");
        card.CornerRadius = 12f;

        var stack = new VerticalStackLayout { Spacing = 6 };

        var nameLabel = new Label();
        nameLabel.SetBinding(Label.TextProperty, "Name");
        nameLabel.FontFamily = "OpenSansSemibold";
        // FontSizeBody must resolve to a double; a missing key returns null, and unboxing null
        // throws.
        nameLabel.FontSize = (double)FindStaticResource("FontSizeBody")!;
        stack.Children.Add(nameLabel);

        // Only the date summary stays on one line; crew and the optional lines below wrap.
        stack.Children.Add(CaptionLabel("WhenSummary", wrap: false));
        stack.Children.Add(CaptionLabel("CrewSummary", wrap: true));
        // Each optional line hides when its flag binds false, e.g. HasRoles false hides the roles
        // summary.
        stack.Children.Add(CaptionLabel("RolesSummary", wrap: true, visiblePath: "HasRoles"));
        stack.Children.Add(CaptionLabel("HelmSummary", wrap: true, visiblePath: "HasHelm"));
        stack.Children.Add(CaptionLabel("PingSummary", wrap: true, visiblePath: "HasPings"));

        var resultLabel = new Label();
        resultLabel.SetBinding(Label.TextProperty, "ResultSummary");
        resultLabel.SetDynamicResource(Label.TextColorProperty, "BrandAqua");
        resultLabel.FontFamily = "OpenSansSemibold";
        resultLabel.FontSize = (double)FindStaticResource("FontSizeLabel")!;
        resultLabel.SetBinding(VisualElement.IsVisibleProperty, "HasResult");
        stack.Children.Add(resultLabel);

        stack.Children.Add(CaptionLabel("RaceReview", wrap: true, visiblePath: "HasReview"));

        // The link kind travels as the tap's CommandParameter, so one handler serves both Results
        // and News.
        stack.Children.Add(LinkLabel("🔗 Results", "HasResultsLink", "Results"));
        stack.Children.Add(LinkLabel("🔗 News", "HasNewsLink", "News"));

        // Two Auto columns keep both buttons at their natural width, side by side and
        // left-aligned, 8 units apart.
        var actions = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
            },
            ColumnSpacing = 8,
            Margin = new Thickness(0, 4, 0, 0),
        };

        var editButton = new ActionButton();
        editButton.SetValue(ActionButton.KindProperty, ActionButton.ActionKind.Edit);
        Grid.SetColumn(editButton, 0);
        // Every card subscribes the same page-level handlers.
        editButton.Clicked += OnEditPastClicked;
        editButton.SetValue(ActionButton.CompactProperty, true);
        actions.Children.Add(editButton);

        var deleteButton = new ActionButton();
        deleteButton.SetValue(ActionButton.KindProperty, ActionButton.ActionKind.Delete);
        Grid.SetColumn(deleteButton, 1);
        deleteButton.Clicked += OnDeletePastClicked;
        deleteButton.SetValue(ActionButton.CompactProperty, true);
        actions.Children.Add(deleteButton);

        stack.Children.Add(actions);

        card.Content = stack;
        return card;

        // The Style? cast turns a missing "Caption" key into null, leaving the label's default
        // style.
        Label CaptionLabel(string textPath, bool wrap, string? visiblePath = null)
        {
            var label = new Label();
            label.SetBinding(Label.TextProperty, textPath);
            label.Style = (Style?)FindStaticResource("Caption");
            if (wrap)
                label.LineBreakMode = LineBreakMode.WordWrap;
            if (visiblePath != null)
                label.SetBinding(VisualElement.IsVisibleProperty, visiblePath);
            return label;
        }

        Label LinkLabel(string text, string visiblePath, string linkKind)
        {
            var label = new Label { Text = text };
            label.SetDynamicResource(Label.TextColorProperty, "BrandAqua");
            label.FontSize = (double)FindStaticResource("FontSizeLabel")!;
            label.SetBinding(VisualElement.IsVisibleProperty, visiblePath);
            var tap = new TapGestureRecognizer();
            tap.Tapped += HandleLinkTapped;
            tap.CommandParameter = linkKind;
            label.GestureRecognizers.Add(tap);
            return label;
        }
    });

    /// <summary>
    /// The page's own dictionary wins over the application's for the same key; null means neither
    /// has it or there is no current application.
    /// </summary>
    private object? FindStaticResource(string key)
    {
        if (Resources.TryGetValue(key, out var value))
            return value;
        if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out value))
            return value;
        return null;
    }
}
