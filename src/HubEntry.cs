namespace SyneVan;

/// <summary>
/// Controls one hub entry across both layouts. The tile and its row share visibility and done
/// state, so a caller toggles them together through this instead of reaching into each view.
/// </summary>
public sealed class HubEntry
{
    private readonly HubTile _tile;
    private readonly HubRow _row;

    internal HubEntry(HubTile tile, HubRow row)
    {
        _tile = tile;
        _row = row;
    }

    public bool IsVisible
    {
        // The getter reads only the tile; the pair stays in step as long as visibility is changed
        // only through this setter.
        get => _tile.IsVisible;
        set
        {
            // The tile and the row are set together, so whichever layout is focused shows the same
            // entries.
            _tile.IsVisible = value;
            _row.IsVisible = value;
        }
    }

    public void SetDone(bool done)
    {
        _tile.SetDone(done);
        _row.SetDone(done);
    }
}
