/*
 * A composite button that layers a native Button, a drawn icon and a label in one grid, with a
 * transparent surface on top that takes every tap. Each bindable property's change handler re-runs
 * ApplyKind, ApplyText or ApplyMetrics, and ApplyKind ends by calling ApplyText, so a kind change
 * also refreshes the words. Either path, a native click or a tap on the surface, raises Clicked
 * with the inner Button as sender rather than this view. Styles, colours and widths come from
 * application resources when they exist and fall back to built-in values otherwise.
 */
namespace SyneVan;

/// <summary>
/// Action button: a native button behind a drawn icon and label.
/// </summary>
public sealed class ActionButton : ContentView
{
    public enum ActionKind { Save, Edit, Delete, Cancel }

    public static readonly BindableProperty KindProperty =
        BindableProperty.Create(nameof(Kind), typeof(ActionKind), typeof(ActionButton), ActionKind.Save,
            propertyChanged: (b, _, _) => ((ActionButton)b).ApplyKind());

    public static readonly BindableProperty TextProperty =
        BindableProperty.Create(nameof(Text), typeof(string), typeof(ActionButton), null,
            propertyChanged: (b, _, _) => ((ActionButton)b).ApplyText());

    public static readonly BindableProperty CompactProperty =
        BindableProperty.Create(nameof(Compact), typeof(bool), typeof(ActionButton), false,
            propertyChanged: (b, _, _) => ((ActionButton)b).ApplyMetrics());

    public static readonly BindableProperty IconOnlyProperty =
        BindableProperty.Create(nameof(IconOnly), typeof(bool), typeof(ActionButton), false,
            propertyChanged: (b, _, _) => { ((ActionButton)b).ApplyText(); ((ActionButton)b).ApplyMetrics(); });

    /// <summary>
    /// A glyph drawn in place of the kind's own (MenuIcon.None keeps the kind's). The kind still
    /// gives the colours. A button given its own glyph shows only the words set in Text, as the
    /// kind's fallback word would not describe the glyph.
    /// </summary>
    public static readonly BindableProperty IconProperty =
        BindableProperty.Create(nameof(Icon), typeof(MenuIcon), typeof(ActionButton), MenuIcon.None,
            propertyChanged: (b, _, _) => ((ActionButton)b).ApplyKind());

    public ActionKind Kind { get => (ActionKind)GetValue(KindProperty); set => SetValue(KindProperty, value); }
    public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }
    public bool Compact { get => (bool)GetValue(CompactProperty); set => SetValue(CompactProperty, value); }
    /// <summary>
    /// A square icon with no label, for rows short on horizontal space.
    /// </summary>
    public bool IconOnly { get => (bool)GetValue(IconOnlyProperty); set => SetValue(IconOnlyProperty, value); }
    public MenuIcon Icon { get => (MenuIcon)GetValue(IconProperty); set => SetValue(IconProperty, value); }

    public event EventHandler? Clicked;

    readonly Button _button = new();
    readonly Label _label = new();
    readonly IconView _icon = new();

    public ActionButton()
    {
        // The native button still holds the same text as the label, so it measures to fit the
        // words, but only the drawn label shows.
        _button.TextColor = Colors.Transparent;
        // Forwards native clicks with the inner button as sender, matching what the tap surface
        // sends.
        _button.Clicked += (_, e) => Clicked?.Invoke(_button, e);
        _label.FontFamily = "OpenSansSemibold";
        _label.VerticalOptions = LayoutOptions.Center;
        _label.LineBreakMode = LineBreakMode.WordWrap;
        _label.HorizontalTextAlignment = TextAlignment.Center;

        // A transparent surface over the whole face takes the tap, so a touch on
        // the drawn icon or label counts the same as one on the button.
        var content = new HorizontalStackLayout
        {
            Spacing = 8,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            InputTransparent = true,
            Children = { _icon, _label }
        };
        var chrome = new Grid { Children = { _button, content } };
        var surface = new Grid();
        var tap = new TapGestureRecognizer();
        tap.Tapped += (_, _) =>
        {
            // The surface sits above the button and bypasses its disabled state, so both this
            // view's and the inner button's IsEnabled are checked here.
            if (IsEnabled && _button.IsEnabled)
                Clicked?.Invoke(_button, System.EventArgs.Empty);
        };
        surface.GestureRecognizers.Add(tap);
        chrome.Children.Add(surface);
        _button.InputTransparent = true;
        Content = chrome;
        HorizontalOptions = LayoutOptions.Start;
        // Defaults do not fire propertyChanged, so the initial style, icon, text and sizes are
        // applied explicitly.
        ApplyKind();
        ApplyMetrics();
    }

    void ApplyKind()
    {
        // For example, Delete gives style key ActionDeleteButton, the Trash glyph and the White
        // colour token; any unlisted kind falls to Save.
        var (styleKey, icon, textToken) = Kind switch
        {
            ActionKind.Edit => ("ActionEditButton", MenuIcon.Pencil, "BrandOffWhite"),
            ActionKind.Delete => ("ActionDeleteButton", MenuIcon.Trash, "White"),
            ActionKind.Cancel => ("ActionCancelButton", MenuIcon.Close, "BrandOffWhite"),
            _ => ("ActionSaveButton", MenuIcon.Save, "OnAccent")
        };
        // The style is set only when the key resolves to a Style; otherwise the button keeps
        // whatever style it had.
        if (Application.Current?.Resources.TryGetValue(styleKey, out var style) == true &&
            style is Style actionStyle)
            _button.Style = actionStyle;
        _icon.Icon = Icon != MenuIcon.None ? Icon : icon;
        _icon.Tint = textToken;
        // The token is a resource key, and a dynamic resource lets the label's colour follow later
        // resource changes.
        _label.SetDynamicResource(Label.TextColorProperty, textToken);
        ApplyText();
    }

    void ApplyText()
    {
        var text = string.IsNullOrEmpty(Text)
            ? Kind switch
            {
                ActionKind.Edit => "Edit",
                ActionKind.Delete => "Delete",
                ActionKind.Cancel => "Cancel",
                _ => "Save"
            }
            : Text;
        _button.Text = text;
        _label.Text = text;
        // Example: Icon set to Pencil, Text empty and IconOnly false hides the label, yet the
        // button text is still the kind's fallback word.
        _label.IsVisible = !IconOnly && (Icon == MenuIcon.None || !string.IsNullOrEmpty(Text));
    }

    public const double IconOnlySide = 40;
    public const double IconOnlySideCompact = 32;

    void ApplyMetrics()
    {
        // Without a running Application there are no font resources, so fixed sizes of 12 or 15
        // are used.
        _label.FontSize = Application.Current == null
            ? (Compact ? 12 : 15)
            : AppFonts.Size(Compact ? "FontSizeCaption" : "FontSizeBody");
        _icon.Size = Compact ? 14 : 18;
        _button.FontSize = _label.FontSize;
        if (IconOnly)
        {
            var side = Compact ? IconOnlySideCompact : IconOnlySide;
            // The icon fills 45% of the square: 40 gives 18, and 32 gives 14.4.
            _icon.Size = side * 0.45;
            _button.Padding = new Thickness(0);
            _button.MinimumWidthRequest = side;
            _button.MinimumHeightRequest = side;
            _button.WidthRequest = side;
            _button.HeightRequest = side;
            return;
        }
        _button.Padding = Compact ? new Thickness(8, 4) : new Thickness(18, 10);
        _button.MinimumWidthRequest = Compact
            ? Token("ActionButtonWidthCompact", CompactWidth)
            : Token("ActionButtonWidth", StandardWidth);
        _button.MinimumHeightRequest = Compact ? 34 : 44;
        // A value of -1 clears the fixed square left by icon-only mode, so switching back restores
        // natural width; compact mode keeps a fixed height of 34.
        _button.WidthRequest = -1;
        _button.HeightRequest = Compact ? 34 : -1;
    }

    /// <summary>
    /// A resource is used only when it exists and is a double; otherwise the fallback width
    /// applies.
    /// </summary>
    static double Token(string key, double fallback) =>
        Application.Current?.Resources.TryGetValue(key, out var v) == true && v is double tokenValue
            ? tokenValue
            : fallback;

    const double StandardWidth = 124;
    const double CompactWidth = 88;
}
