namespace SyneVan;

/// <summary>
/// The hub's "Our Socials" grid: an uppercase teal header over
/// <see cref="Columns"/> equal-width, square buttons (<see cref="HubSocialTile"/>) per row,
/// packed left-to-right in the order given and extending with as many rows as needed
/// (<see cref="HubSocialTile"/>'s SizeChanged clamp keeps each square at up to 132
/// logical px per side). Shows the empty-state caption instead when there are no
/// targets and a caption is set. Wired up in code like HubTile — no XAML.
/// </summary>
public sealed class HubSocialSection : ContentView
{
    private readonly Grid _grid;
    private readonly Label _empty;
    public const int Columns = 3;

    public HubSocialSection(string header)
    {
        var label = new Label { Text = header };
        HubStatusCard.ApplyStyle(label, "SectionHeader");

        // Starts empty and hidden; it shows only if EmptyText is set and Set receives no targets.
        _empty = new Label { Text = "", IsVisible = false, LineBreakMode = LineBreakMode.WordWrap };
        HubStatusCard.ApplyStyle(_empty, "Caption");

        _grid = new Grid { ColumnSpacing = 10, RowSpacing = 10 };
        for (int c = 0; c < Columns; c++)
            _grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });

        Content = new VerticalStackLayout
        {
            Spacing = 10,
            Children = { label, _empty, _grid },
        };
    }

    public string EmptyText
    {
        get => _empty.Text;
        set => _empty.Text = value;
    }

    /// <summary>Rebuilds every tile from `targets`; tapping a tile calls `open` with
    /// its URL.</summary>
    public void Set(IEnumerable<(MenuIcon Icon, string Label, string Url)> targets, System.Action<string> open)
    {
        // Every call throws the old tiles away and builds new ones, so the same targets passed
        // twice don't pile up.
        _grid.Children.Clear();
        _grid.RowDefinitions.Clear();
        int placed = 0;
        foreach (var target in targets)
        {
            // Copied into a local so each tile's tap closure keeps its own link.
            string url = target.Url;
            var tile = new HubSocialTile(target.Icon, target.Label, (_, _) => open(url));
            int row = placed / Columns;
            if (row >= _grid.RowDefinitions.Count)
                _grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            _grid.Add(tile, placed % Columns, row);
            tile.Refresh();
            placed++;
        }
        // With no targets the grid is hidden, and the caption takes its place only when it has
        // text. Otherwise the header stands alone.
        _grid.IsVisible = placed > 0;
        _empty.IsVisible = placed == 0 && !string.IsNullOrWhiteSpace(_empty.Text);
    }
}
