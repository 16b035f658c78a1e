using Microsoft.Maui.Controls.Shapes;

namespace SyneVan;

/// <summary>
/// One dashboard channel as a square brand-teal tile: a branded symbol over its word,
/// outlined until it's set up — square, not word-wide, so the hub packs
/// up to <see cref="HubTileSection.Columns"/> columns of them without overflowing the panel. Wired up in
/// code like HubStatusCard — no XAML.
/// </summary>
public sealed class HubTile : ContentView
{
    /// <summary>
    /// Null when the icon is a brand logo image; every redraw goes through a null check.
    /// </summary>
    private readonly GraphicsView? _icon;
    private readonly Label _name;
    private readonly Label _sub;
    private readonly Border _card;
    private readonly MenuIconDrawable? _iconDrawable;
    private readonly string _accent;

    // `accentKey` tints the symbol itself (not just the done state, which inverts it to
    // BrandDoneInk), so a row of neutral-brand tiles isn't uniformly white-on-teal.
    // Defaults to the icon's own AccentKey.
    public HubTile(MenuIcon icon, string title, string subtitle, EventHandler tapped,
        string? accentKey = null)
    {
        // The resolved accent is kept so SetDone(false) can bring the symbol back to it after the
        // done ink.
        _accent = accentKey ?? MenuIconDrawable.AccentKey(icon);
        // The tint always comes from the accent key; the disc key is passed as null so the
        // drawable keeps its default disc.
        var graphicsView = HubIcon.Create(icon, 36, _accent, null, out _iconDrawable, out _icon);

        _name = new Label
        {
            Text = title,
            FontFamily = "OpenSansSemibold",
            FontSize = AppFonts.Size("FontSizeCompact"),
            HorizontalTextAlignment = TextAlignment.Center,
            LineBreakMode = LineBreakMode.WordWrap,
            MaxLines = 2,
        };
        // This colour holds only until the first SetDone call, which switches it to the done or
        // to-do ink.
        _name.SetDynamicResource(Label.TextColorProperty, "BrandOffWhite");

        _sub = new Label
        {
            Text = subtitle,
            FontSize = AppFonts.Size("FontSizeMicro"),
            IsVisible = !string.IsNullOrWhiteSpace(subtitle),
            HorizontalTextAlignment = TextAlignment.Center,
            LineBreakMode = LineBreakMode.WordWrap,
            MaxLines = 2,
        };
        _sub.SetDynamicResource(Label.TextColorProperty, "BrandMuted");

        _card = new Border
        {
            StrokeShape = new RoundRectangle { CornerRadius = 12 },
            Padding = new Thickness(8, 14),
            VerticalOptions = LayoutOptions.Fill,
            Content = new VerticalStackLayout
            {
                Spacing = 6,
                VerticalOptions = LayoutOptions.Center,
                InputTransparent = true,
                Children = { graphicsView, _name, _sub },
            },
        };
        _card.GestureRecognizers.Add(
            new TapGestureRecognizer { Command = new Command(() => tapped(this, EventArgs.Empty)) });

        // Fill the row height and stretch the card across it (VerticalOptions on
        // _card) — so every tile in a row matches the tallest one's label wrap,
        // instead of content's natural height leaving short/tall mismatches like a
        // 2-line entitlement name next to a 1-line one.
        VerticalOptions = LayoutOptions.Fill;
        Content = _card;
    }

    /// <summary>
    /// Redraws the drawn symbol; it does nothing for a logo image.
    /// </summary>
    public void Refresh() => _icon?.Invalidate();

    /// <summary>Re-fills the tile's caption as it changes (e.g. the port sessions
    /// tile's "N open"); an empty caption is hidden.</summary>
    public void SetSubtitle(string subtitle)
    {
        _sub.Text = subtitle;
        _sub.IsVisible = !string.IsNullOrWhiteSpace(subtitle);
    }

    /// <summary>
    /// Inverts the tile for a channel that is already set up: the done fill, border,
    /// label and symbol colours instead of the to-do ones — distinct from
    /// HubStatusCard.SetLive(), which colours a whole status card rather than flagging
    /// one tappable tile's state.
    /// </summary>
    public void SetDone(bool done)
    {
        _card.SetDynamicResource(
            VisualElement.BackgroundColorProperty,
            done ? "BrandStepDoneBg" : "BrandTodoBg");
        _card.SetDynamicResource(
            Border.StrokeProperty,
            done ? "BrandDoneInkBrush" : "BrandStrokeBrush");
        // The name and caption colours are resources too, so the state survives a theme change
        // without calling this again.
        _name.SetDynamicResource(Label.TextColorProperty, done ? "BrandDoneInk" : "BrandTodoInk");
        // Semibold only once set up; the default family at rest.
        _name.FontFamily = done ? "OpenSansSemibold" : null;
        _sub.SetDynamicResource(Label.TextColorProperty,
            done ? "BrandStepDoneInkMuted" : "BrandTodoInkMuted");

        // A drawn symbol turns BrandDoneInk once set up and goes back to its accent
        // otherwise; redraw now, since the tile isn't rebuilt.
        if (_iconDrawable != null && _icon != null)
        {
            _iconDrawable.TintKey = done ? "BrandDoneInk" : _accent;
            _icon.Invalidate();
        }
    }
}
