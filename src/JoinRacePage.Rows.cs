using Microsoft.Maui.Controls;

namespace SyneVan;

// Join-a-race page.
public partial class JoinRacePage : ContentPage
{
    // One row's worth of data for the favourites carousel. Club, Name,
    // Area and HasArea are exposed so the card can bind to them directly.
    private sealed record FavouriteRow(FavouriteClubs.Saved Club)
    {
        public string Name   { get { return Club.Name; } }
        public string Area   { get { return Club.Area; } }
        /// <summary>
        /// Lets the card hide the area line when Area is empty; Area must not be null.
        /// </summary>
        public bool  HasArea { get { return Club.Area.Length > 0; } }
    }

    // One row's worth of data for the selected club's next-race block —
    // race title, status line and optional detail line.
    private sealed record RaceRow(ClubRaces.RaceInfo Info, string Title,
                                  string When, string Detail)
    {
        /// <summary>
        /// An empty Detail means no detail line; Detail must not be null.
        /// </summary>
        public bool HasDetail { get { return Detail.Length > 0; } }
    }
}
