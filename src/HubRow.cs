namespace SyneVan;

/// <summary>
/// One full width row: a brand colored icon disc, a title with a subtitle under it, and a chevron. Done state tints the whole row.
/// </summary>
public sealed class HubRow : ContentView
{
    private readonly BoxView _separator;
    private readonly GraphicsView _icon;
    private readonly Label _title;
    private readonly Label _sub;
    private readonly Grid _body;
    private readonly MenuIconDrawable? _iconDrawable;
    private readonly string _accent;

    public HubRow(MenuIcon icon, string title, string subtitle, EventHandler tapped, string? accentKey = null)
    {
        _separator = new BoxView { HeightRequest = 1, InputTransparent = true };
        _separator.SetDynamicResource(BackgroundColorProperty, "BrandStroke");

        // An explicit accent key wins over the icon's default and is kept so SetDone can restore
        // the disc after it has been marked done.
        _accent = accentKey ?? MenuIconDrawable.AccentKey(icon);
        // The done state can only retint the disc when Create hands back the drawable and view;
        // otherwise SetDone skips the icon.
        View mark = HubIcon.Create(icon, 38, "OnAccent", _accent, out _iconDrawable, out _icon);

        _title = new Label
        {
            Text = title,
            FontFamily = "OpenSansSemibold",
            FontSize = AppFonts.Size("FontSizeSubtitle"),
            LineBreakMode = LineBreakMode.TailTruncation,
            MaxLines = 1
        };
        _title.SetDynamicResource(Label.TextColorProperty, "BrandOffWhite");

        _sub = new Label
        {
            Text = subtitle,
            LineBreakMode = LineBreakMode.TailTruncation,
            MaxLines = 1,
            IsVisible = !string.IsNullOrWhiteSpace(subtitle)
        };
        HubStatusCard.ApplyStyle(_sub, "Caption");

        // Single color chevron in brand muted - no enclosing backplate.
        var chevron = new GraphicsView
        {
            Drawable = new MenuIconDrawable
            {
                Icon = MenuIcon.Chevron,
                TintKey = "BrandMuted",
                StrokeScale = 0.11f
            },
            WidthRequest = 18,
            HeightRequest = 18,
            VerticalOptions = LayoutOptions.Center,
            InputTransparent = true
        };

        var textColumn = new VerticalStackLayout
        {
            Spacing = 1,
            VerticalOptions = LayoutOptions.Center,
            InputTransparent = true,
            Children = { _title, _sub }
        };

        _body = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = GridLength.Auto }
            },
            ColumnSpacing = 12,
            Padding = new Thickness(14, 12)
        };
        _body.SetDynamicResource(BackgroundColorProperty, "BrandSurface");
        _body.Add(mark, 0, 0);
        _body.Add(textColumn, 1, 0);
        _body.Add(chevron, 2, 0);

        // The tap sits on the body, not on the whole row, so the separator strip above it does not
        // trigger the entry.
        _body.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() => tapped(this, EventArgs.Empty)) });

        // Separator drawn above the row body, hidden for the first visible row in a section.
        var stack = new VerticalStackLayout();
        stack.Children.Add(_separator);
        stack.Children.Add(_body);
        Content = stack;
    }

    public void SetSubtitle(string subtitle)
    {
        _sub.Text = subtitle;
        // A whitespace-only subtitle hides the label, so the title stays vertically centred on its
        // own.
        _sub.IsVisible = !string.IsNullOrWhiteSpace(subtitle);
    }

    public bool ShowSeparator
    {
        get => _separator.IsVisible;
        set => _separator.IsVisible = value;
    }

    /// <summary>Done state tint reads from brand tokens for the row background, title, subtitle and icon disc.</summary>
    public void SetDone(bool done)
    {
        // Each call swaps every dynamic resource key, so it can be repeated in either direction;
        // the resting colors differ from the constructor's BrandSurface and BrandOffWhite once the
        // row has been set at all.
        _body.SetDynamicResource(BackgroundColorProperty, done ? "BrandStepDoneBg" : "BrandTodoBg");
        _title.SetDynamicResource(Label.TextColorProperty, done ? "BrandDoneInk" : "BrandTodoInk");
        // Setting FontFamily to null in the not-done state drops the semibold title back to the
        // default font.
        _title.FontFamily = done ? "OpenSansSemibold" : null;
        _sub.SetDynamicResource(Label.TextColorProperty, done ? "BrandStepDoneInkMuted" : "BrandTodoInkMuted");
        if (_iconDrawable != null && _icon != null)
        {
            // Done inverts the disc so the completed state reads against the tinted row.
            _iconDrawable.DiscKey = done ? "BrandDoneInk" : _accent;
            _iconDrawable.TintKey = done ? "BrandStepDoneBg" : "OnAccent";
            // Changing the drawable's keys does not repaint on its own, so the view is invalidated
            // to redraw the disc.
            _icon.Invalidate();
        }
    }
}
