namespace SyneVan;

/// <summary>
/// The hub's grouped tile grid: an optional uppercase teal header over tiles in
/// <see cref="Columns"/> columns. Page-owned — tiles are added by the
/// page via <see cref="Add"/>; <see cref="Relayout"/> lays the visible ones out again in
/// that order, so it can be run right after a tile's visibility changes.
/// </summary>
public sealed class HubTileSection : ContentView
{
    /// <summary>
    /// Also sets how many columns the grid is built with; a tile's index among the visible ones
    /// gives its cell, for example 4 gives row 1, column 1.
    /// </summary>
    public const int Columns = 3;

    private readonly Grid _grid;
    private readonly List<HubTile> _tiles = new();

    public HubTileSection(string header)
    {
        _grid = new Grid { ColumnSpacing = 10, RowSpacing = 10 };
        for (int c = 0; c < Columns; c++)
            _grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });

        var stack = new VerticalStackLayout { Spacing = 10 };
        if (!string.IsNullOrEmpty(header))
        {
            var label = new Label { Text = header };
            HubStatusCard.ApplyStyle(label, "SectionHeader");
            stack.Children.Add(label);
        }
        stack.Children.Add(_grid);
        Content = stack;
    }

    public HubTile Add(HubTile tile)
    {
        // The tile is only recorded here; nothing is placed in the grid until Relayout runs.
        _tiles.Add(tile);
        return tile;
    }

    public void Relayout()
    {
        // The grid is emptied and rebuilt from scratch, so calling this repeatedly never leaves
        // tiles or rows behind.
        _grid.Children.Clear();
        _grid.RowDefinitions.Clear();
        int placed = 0;
        foreach (var tile in _tiles)
        {
            // Hidden tiles are skipped without taking a cell, so the visible ones close up with no
            // gaps.
            if (!tile.IsVisible) continue;
            int row = placed / Columns;
            // A row is added only when the first tile of that row is placed, so there are never
            // empty trailing rows.
            if (row >= _grid.RowDefinitions.Count)
                _grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            _grid.Add(tile, placed % Columns, row);
            tile.Refresh();
            placed++;
        }
        // Hide the whole section when nothing in it is visible, so its header label
        // isn't left standing alone above an empty grid.
        IsVisible = placed > 0;
    }
}
