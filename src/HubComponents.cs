using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;

namespace SyneVan;

/// <summary>
/// Composite phase header: a tile section paired with a list section showing the same items.
/// </summary>
public sealed class HubPhaseSection
{
    public HubTileSection Tiles { get; }
    public HubRowSection Rows { get; }

    public HubPhaseSection(string header)
    {
        Tiles = new HubTileSection(header);
        Rows = new HubRowSection(header);
    }

    /// <summary>
    /// Both sections of this phase, in the order the hub should lay them out.
    /// </summary>
    public ContentView[] Views => [Tiles, Rows];

    /// <summary>
    /// One tap handler and accent key feed both views, so an entry behaves the same in tile and row
    /// layout; only the subtitle text differs between them.
    /// </summary>
    public HubEntry Add(MenuIcon icon, string title, string tileSubtitle, string rowSubtitle, EventHandler tapped, string? accentKey = null)
    {
        // The tile and the row are always added together, so both sections hold the same entries
        // in the same order.
        var tile = Tiles.Add(new HubTile(icon, title, tileSubtitle, tapped, accentKey));
        var row = Rows.Add(new HubRow(icon, title, rowSubtitle, tapped, accentKey));
        return new HubEntry(tile, row);
    }

    /// <summary>
    /// Relayout must run before the visibility masks below, because it recomputes each section's
    /// IsVisible from its visible children and would overwrite a mask applied earlier.
    /// </summary>
    public void Relayout(bool focused)
    {
        // Focused shows the tiles, otherwise the rows; a section with nothing visible stays hidden.
        Tiles.Relayout();
        Rows.Relayout();
        // Masking with the recomputed value keeps an empty section hidden even when its layout is
        // the focused one.
        Tiles.IsVisible = Tiles.IsVisible && focused;
        Rows.IsVisible = Rows.IsVisible && !focused;
    }
}

/// <summary>
/// Header plus a rounded card of full-width rows.
/// </summary>
public sealed class HubRowSection : ContentView
{
    private readonly VerticalStackLayout _stack;
    private readonly List<HubRow> _rows = [];

    public HubRowSection(string header)
    {
        _stack = new VerticalStackLayout();

        var card = new Border
        {
            StrokeShape = new RoundRectangle { CornerRadius = 16 },
            Padding = new Thickness(0),
            Content = _stack
        };

        var stack = new VerticalStackLayout { Spacing = 10 };
        // An empty or null header adds no label, so the card sits directly at the top of the
        // section.
        if (!string.IsNullOrEmpty(header))
        {
            var headerLabel = new Label { Text = header };
            HubStatusCard.ApplyStyle(headerLabel, "SectionHeader");
            stack.Children.Add(headerLabel);
        }
        stack.Children.Add(card);
        Content = stack;
    }

    public HubRow Add(HubRow row)
    {
        _rows.Add(row);
        _stack.Children.Add(row);
        return row;
    }

    /// <summary>
    /// The first visible row gets no separator and every later visible row gets one; hidden rows
    /// are skipped, so hiding the first row moves the missing separator to the next visible one.
    /// </summary>
    public void Relayout()
    {
        bool first = true;
        foreach (var row in _rows)
        {
            if (!row.IsVisible) continue;
            row.ShowSeparator = !first;
            first = false;
        }
        // first stays true only when no row is visible, so a section with zero rows or only hidden
        // rows hides itself, header included.
        IsVisible = !first;
    }
}

/// <summary>
/// Shared decoration recipes - enclosed single color, brand colored icons.
/// </summary>
internal static class IconDecor
{
    // Fill behind disc glyphs and note blocks.
    private const string DiscKey = "BrandSurfaceAlt";

    /// <summary>Single color glyph, no enclosing backplate.</summary>
    public static GraphicsView Glyph(MenuIcon icon, double size = 18, string? tintKey = null)
    {
        return new GraphicsView
        {
            Drawable = new MenuIconDrawable { Icon = icon, TintKey = tintKey ?? MenuIconDrawable.AccentKey(icon) },
            WidthRequest = size,
            HeightRequest = size,
            VerticalOptions = LayoutOptions.Center,
            HorizontalOptions = LayoutOptions.Center,
            InputTransparent = true
        };
    }

    /// <summary>Circle filled with the alternate surface color and a brand colored glyph.</summary>
    public static GraphicsView Disc(MenuIcon icon, double size = 34, string? tintKey = null)
    {
        return new GraphicsView
        {
            Drawable = new MenuIconDrawable { Icon = icon, TintKey = tintKey ?? MenuIconDrawable.AccentKey(icon), DiscKey = DiscKey },
            WidthRequest = size,
            HeightRequest = size,
            VerticalOptions = LayoutOptions.Center,
            HorizontalOptions = LayoutOptions.Center,
            InputTransparent = true
        };
    }

    /// <summary>Inline header: single color glyph plus the section title.</summary>
    public static View SectionHeader(MenuIcon icon, string text)
    {
        var label = new Label { Text = text, VerticalOptions = LayoutOptions.Center };
        HubStatusCard.ApplyStyle(label, "SectionHeader");

        return new HorizontalStackLayout
        {
            Spacing = 8,
            Children = { Glyph(icon), label }
        };
    }

    /// <summary>Card header: colored disc beside the title and an optional caption.</summary>
    public static View CardHeader(MenuIcon icon, string title, string? caption = null)
    {
        var titleLabel = new Label { Text = title };
        HubStatusCard.ApplyStyle(titleLabel, "SectionHeader");

        var column = new VerticalStackLayout
        {
            Spacing = 2,
            VerticalOptions = LayoutOptions.Center,
            Children = { titleLabel }
        };

        if (!string.IsNullOrEmpty(caption))
        {
            var captionLabel = new Label { Text = caption, LineBreakMode = LineBreakMode.WordWrap };
            HubStatusCard.ApplyStyle(captionLabel, "Caption");
            column.Children.Add(captionLabel);
        }

        var grid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition { Width = GridLength.Star }
            },
            ColumnSpacing = 12
        };
        grid.Add(Disc(icon, size: 40), 0, 0);
        grid.Add(column, 1, 0);
        return grid;
    }

    /// <summary>
    /// Wraps a button in a pill that draws a glyph, plus the button's text when it has any, over the
    /// button. The button keeps its command, enabled state and background; its own text is made
    /// transparent so only the drawn label shows.
    /// </summary>
    public static Grid OnButton(Button button, MenuIcon icon, string? tintKey = null, double iconSize = 18)
    {
        var tint = tintKey ?? "OnAccent";
        // The button's own text is made transparent rather than cleared, because the drawn label
        // below binds to Button.Text and would lose its source.
        button.TextColor = Colors.Transparent;

        var content = new HorizontalStackLayout
        {
            Spacing = 8,
            Padding = new Thickness(12, 4),
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            InputTransparent = true,
            Children = { Glyph(icon, iconSize, tint) }
        };
        // Labelled buttons show the glyph plus its word; glyph-only buttons get no label.
        if (!string.IsNullOrEmpty(button.Text))
        {
            // The label follows the button's text through a binding sourced on the button itself.
            var label = new Label
            {
                FontFamily = "OpenSansSemibold",
                FontSize = button.FontSize > 0
                    ? button.FontSize
                    : AppFonts.Size("FontSizeBody"),
                VerticalOptions = LayoutOptions.Center
            };
            label.SetDynamicResource(Label.TextColorProperty, tint);
            label.SetBinding(Label.TextProperty, new Binding(nameof(Button.Text), source: button));
            content.Children.Add(label);
        }

        // The button fills the cell and the glyph content sits over it, letting taps through.
        button.HorizontalOptions = LayoutOptions.Fill;
        // The button goes in first and the content second in the same cell, so the content draws
        // on top; its InputTransparent lets taps reach the button.
        var pill = new Grid();
        pill.Add(button, 0, 0);
        pill.Add(content, 0, 0);
        // The pill shows and hides with the button.
        pill.SetBinding(VisualElement.IsVisibleProperty, new Binding(nameof(Button.IsVisible), source: button));
        return pill;
    }

    /// <summary>
    /// Slots the pill from <see cref="OnButton"/> into the cell the button occupies, keeping its
    /// alignment, margin and any Grid span so a column or row definition in the parent board means
    /// what it meant before.
    /// </summary>
    public static void Decorate(Button button, MenuIcon icon, string? tintKey = null, double iconSize = 18)
    {
        // A button not yet inside a Layout is left untouched, because there is no cell to take its
        // place.
        if (button.Parent is not Layout parent)
        {
            return;
        }

        // An index below zero means the button is not among the parent's children, so nothing is
        // swapped.
        int index = parent.Children.IndexOf(button);
        if (index < 0)
        {
            return;
        }

        // Position, span, alignment and margin are read before the button is removed and
        // rewrapped, since OnButton changes HorizontalOptions to Fill.
        int row = Grid.GetRow(button);
        int column = Grid.GetColumn(button);
        int rowSpan = Grid.GetRowSpan(button);
        int columnSpan = Grid.GetColumnSpan(button);
        var horizontal = button.HorizontalOptions;
        var vertical = button.VerticalOptions;
        var margin = button.Margin;

        // The outer wrapper carries the margin, so the button inside fills whatever it is given.
        button.Margin = new Thickness(0);

        // The button is removed before it is wrapped, so it is never a child of two layouts; the
        // pill is then inserted at the same index to keep sibling order.
        parent.Children.RemoveAt(index);
        var pill = OnButton(button, icon, tintKey, iconSize);
        Grid.SetRow(pill, row);
        Grid.SetColumn(pill, column);
        Grid.SetRowSpan(pill, rowSpan);
        Grid.SetColumnSpan(pill, columnSpan);
        pill.HorizontalOptions = horizontal;
        pill.VerticalOptions = vertical;
        pill.Margin = margin;
        parent.Children.Insert(index, pill);
    }

    /// <summary>Circular initials avatar.</summary>
    public static View Initials(string name, double size = 52)
    {
        var text = new Label
        {
            Text = InitialsOf(name),
            FontFamily = "OpenSansSemibold",
            FontSize = size * 0.36,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center
        };
        text.SetDynamicResource(Label.TextColorProperty, "OnAccent");
        var circle = new Border
        {
            StrokeShape = new RoundRectangle { CornerRadius = size / 2f },
            StrokeThickness = 0,
            Padding = 0,
            WidthRequest = size,
            HeightRequest = size,
            HorizontalOptions = LayoutOptions.Start,
            VerticalOptions = LayoutOptions.Center,
            Content = text
        };
        // Brush and color both come from theme resources, so the disc follows the theme.
        circle.SetDynamicResource(VisualElement.BackgroundProperty, "BrandTealBrush");
        circle.SetDynamicResource(VisualElement.BackgroundColorProperty, "BrandTeal");
        return circle;
    }

    /// <summary>
    /// Up to two initials for a name: the first letters of its first and last words, or a dash when the name is empty.
    /// </summary>
    public static string InitialsOf(string? name)
    {
        // Splitting on spaces with empty entries removed means leading, trailing or repeated
        // spaces never produce an empty part, so indexing [0] below is always within range.
        var parts = (name ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0)
        {
            // A null, empty or all-space name yields a dash instead of an empty circle.
            return "—";
        }
        var first = char.ToUpperInvariant(parts[0][0]);
        // Only the first and last words count; for example, "ada b lovelace" gives "AL", and "ada"
        // gives "A".
        return parts.Length == 1
            ? first.ToString()
            : $"{first}{char.ToUpperInvariant(parts[^1][0])}";
    }

    /// <summary>Calendar style stacked date badge.</summary>
    public static View DateBadge(DateTime date)
    {
        // These colors are read once from application resources, so unlike SetDynamicResource they
        // do not follow a later theme change, and a missing key throws.
        var monthBand = new Grid { BackgroundColor = (Color)Application.Current!.Resources["BrandViolet"], Padding = new Thickness(0, 4, 0, 4) };
        monthBand.Children.Add(new Label
        {
            Text = date.ToString("MMM").ToUpperInvariant(),
            FontFamily = "OpenSansSemibold",
            FontSize = AppFonts.Size("FontSizeMicro"),
            CharacterSpacing = 1,
            HorizontalTextAlignment = TextAlignment.Center,
            TextColor = (Color)Application.Current!.Resources["OnAccent"]
        });

        // The body stays white on every theme so its black text keeps its contrast.
        var body = new Grid { BackgroundColor = Colors.White, Padding = new Thickness(0, 6, 0, 8) };
        body.Children.Add(new VerticalStackLayout
        {
            Spacing = 0,
            HorizontalOptions = LayoutOptions.Center,
            Children =
            {
                new Label
                {
                    Text = date.Day.ToString(),
                    FontFamily = "OpenSansSemibold",
                    FontSize = AppFonts.Size("FontSizeHeadlineSm"),
                    HorizontalTextAlignment = TextAlignment.Center,
                    TextColor = Colors.Black
                },
                new Label
                {
                    Text = date.ToString("ddd").ToUpperInvariant(),
                    FontFamily = "OpenSansSemibold",
                    FontSize = AppFonts.Size("FontSizeMicro"),
                    CharacterSpacing = 1,
                    HorizontalTextAlignment = TextAlignment.Center,
                    TextColor = Colors.Black
                }
            }
        });

        var stack = new VerticalStackLayout { Spacing = 0 };
        stack.Children.Add(monthBand);
        stack.Children.Add(body);

        return new Border
        {
            StrokeShape = new RoundRectangle { CornerRadius = 12 },
            Stroke = (Color)Application.Current!.Resources["BrandStroke"],
            StrokeThickness = 1,
            Padding = 0,
            WidthRequest = 64,
            VerticalOptions = LayoutOptions.Center,
            Content = stack
        };
    }

    /// <summary>
    /// A quiet teal note block: a teal disc beside a teal headline and a caption line, on the alternate surface color.
    /// </summary>
    public static View Note(MenuIcon icon, string headline, string detail)
    {
        var label = new Label
        {
            Text = headline,
            FontFamily = "OpenSansSemibold",
            FontSize = AppFonts.Size("FontSizeCaption"),
            LineBreakMode = LineBreakMode.WordWrap
        };
        label.SetDynamicResource(Label.TextColorProperty, "BrandTeal");

        var detailLabel = new Label { Text = detail, LineBreakMode = LineBreakMode.WordWrap };
        HubStatusCard.ApplyStyle(detailLabel, "Caption");

        var column = new VerticalStackLayout
        {
            Spacing = 2,
            VerticalOptions = LayoutOptions.Center,
            Children =
            {
                label,
                detailLabel
            }
        };

        var row = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition { Width = GridLength.Star }
            },
            ColumnSpacing = 12
        };
        // The teal tint is passed explicitly so the glyph matches the teal headline instead of the
        // icon's own accent.
        row.Add(Disc(icon, 34, "BrandTeal"), 0, 0);
        row.Add(column, 1, 0);

        // No border; only the tinted fill sets the block apart.
        var note = new Border
        {
            StrokeShape = new RoundRectangle { CornerRadius = 12 },
            StrokeThickness = 0,
            Padding = new Thickness(12, 10),
            Content = row
        };
        // The note reuses the disc fill key, so the block and the discs on it share one surface
        // color.
        note.SetDynamicResource(VisualElement.BackgroundColorProperty, DiscKey);
        return note;
    }
}
