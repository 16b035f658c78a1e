using Microsoft.Maui.Controls.Shapes;

namespace SyneVan;

/// <summary>
/// A full-width "where am I" card: circular feature icon + eyebrow/title + detail,
/// with a primary action and an optional secondary link. One consistent rounded-rect
/// look for every HubPage status panel (relay, join session, confirm) — all wired up
/// in code, no XAML.
/// </summary>
public sealed class HubStatusCard : ContentView
{
    private readonly Border _frame;
    private readonly Label _title;
    private readonly Label _detail;
    /// <summary>
    /// Only one of the two primary buttons shows at a time; SetPrimary picks which, and both raise
    /// the same PrimaryClicked.
    /// </summary>
    private readonly Button _primaryInline; // beside the text, when there's room
    private readonly Button _primaryStacked; // under the text, when the panel is narrow
    private readonly Button _secondary;
    private readonly GraphicsView _icon;

    public event EventHandler? PrimaryClicked;
    public event EventHandler? SecondaryClicked;

    // Everything below the buttons, inside the card, stacked with 6px spacing (the hub
    // puts its link buttons here). Clear the element first when reusing it across
    // mounts.
    public VerticalStackLayout Extras { get; }

    public HubStatusCard(MenuIcon icon, string eyebrow)
    {
        // The icon is fixed at 46 by 46 and pinned to the top, so a title that wraps onto several
        // lines doesn't drag it down to the middle.
        _icon = new GraphicsView
        {
            Drawable = new MenuIconDrawable { Icon = icon, DiscKey = "BrandTeal", TintKey = "OnAccent" },
            WidthRequest = 46,
            HeightRequest = 46,
            VerticalOptions = LayoutOptions.Start,
            InputTransparent = true,
        };

        var eyebrowLabel = new Label { Text = eyebrow };
        ApplyStyle(eyebrowLabel, "SectionHeader");

        _title = new Label
        {
            FontFamily = "OpenSansSemibold",
            FontSize = AppFonts.Size("FontSizeBodyLg"),
            LineBreakMode = LineBreakMode.WordWrap,
        };
        // A dynamic resource, so the title follows a theme change without the card being rebuilt.
        _title.SetDynamicResource(Label.TextColorProperty, "BrandTeal");

        _detail = new Label { LineBreakMode = LineBreakMode.WordWrap };
        ApplyStyle(_detail, "Caption");

        _primaryInline = new Button { VerticalOptions = LayoutOptions.Center };
        _primaryInline.Clicked += (_, _) => PrimaryClicked?.Invoke(this, EventArgs.Empty);
        // Hidden until SetPrimary asks for the stacked form; the inline button starts visible,
        // with empty text until SetPrimary runs.
        _primaryStacked = new Button { IsVisible = false };
        _primaryStacked.Clicked += (_, _) => PrimaryClicked?.Invoke(this, EventArgs.Empty);

        // Hidden until SetSecondary turns it on.
        _secondary = new Button { IsVisible = false };
        ApplyStyle(_secondary, "SecondaryButton");
        _secondary.Clicked += (_, _) => SecondaryClicked?.Invoke(this, EventArgs.Empty);

        Extras = new VerticalStackLayout { Spacing = 6 };

        var textStack = new VerticalStackLayout
        {
            Spacing = 1,
            VerticalOptions = LayoutOptions.Center,
            Children = { eyebrowLabel, _title },
        };

        // Three columns of Auto, Star and Auto: the icon and inline button keep their natural
        // width and the text column takes what's left. The text therefore wraps instead of pushing
        // the button off the card.
        var row = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = GridLength.Auto },
            },
            ColumnSpacing = 12,
        };
        row.Add(_icon, 0, 0);
        row.Add(textStack, 1, 0);
        row.Add(_primaryInline, 2, 0);

        var inner = new VerticalStackLayout
        {
            Spacing = 4,
            Children = { row, _detail },
        };

        _frame = new Border
        {
            StrokeShape = new RoundRectangle { CornerRadius = 16 },
            Padding = new Thickness(14),
            Content = new VerticalStackLayout
            {
                Spacing = 10,
                Children = { inner, _primaryStacked, _secondary, Extras },
            },
        };

        Content = _frame;
    }

    public void Set(string title, string detail)
    {
        _title.Text = title;
        _detail.Text = detail;
        // A blank or whitespace-only detail is hidden, so it doesn't leave an empty row and an
        // extra 4px gap under the title.
        _detail.IsVisible = !string.IsNullOrWhiteSpace(detail);
        // Redraws the icon along with the new text.
        _icon.Invalidate();
    }

    public void SetPrimary(string text, bool visible, bool inline)
    {
        _primaryInline.Text = text;
        _primaryStacked.Text = text;
        // With visible false, neither button shows, whatever inline is set to.
        _primaryInline.IsVisible = visible && inline;
        _primaryStacked.IsVisible = visible && !inline;
    }

    public void SetSecondary(string text, bool visible)
    {
        _secondary.Text = text;
        _secondary.IsVisible = visible;
    }

    /// <summary>A card you can tap to open is green (the tappable brand accent,
    /// restrained); a read-only status card stays in the neutral outline.</summary>
    public void SetLive(bool live)
    {
        // Both the stroke and the background are dynamic resources, so a theme change recolours a
        // card already on screen.
        _frame.SetDynamicResource(
            Border.StrokeProperty,
            live ? "BrandTealBrush" : "BrandStrokeBrush");
        _frame.SetDynamicResource(
            VisualElement.BackgroundColorProperty,
            live ? "BrandSurfaceAlt" : "BrandSurface");
    }

    internal static void ApplyStyle(VisualElement element, string key)
    {
        // If there is no current Application, the key is missing, or the value isn't a Style, the
        // element keeps whatever style it already had.
        if (Application.Current?.Resources.TryGetValue(key, out var value) == true
            && value is Style style)
        {
            element.Style = style;
        }
    }
}
