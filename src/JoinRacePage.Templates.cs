namespace SyneVan;

// The row templates the code-built page hands its four lists: each is a root page plus a
// LoadDataTemplate over the card bodies in JoinRacePage.FavouriteCard.cs,
// .ClubCard.cs, .RaceCard.cs and .EarlierRaceCard.cs.
public partial class JoinRacePage
{
    // A saved club, with its Remove button (JoinRacePage.FavouriteCard.cs).
    private sealed class FavouriteTemplate
    {
        internal JoinRacePage root;
        internal object LoadDataTemplate() => root.CreateFavouriteClubTemplate().CreateContent();
    }

    // A club found by the search (JoinRacePage.ClubCard.cs).
    private sealed class ClubTemplate
    {
        internal JoinRacePage root;
        internal object LoadDataTemplate() => root.CreateClubItemTemplate().CreateContent();
    }

    // A race still to come at the chosen club (JoinRacePage.RaceCard.cs).
    private sealed class RaceTemplate
    {
        internal JoinRacePage root;
        internal object LoadDataTemplate() => root.LoadRaceTemplate();
    }

    // An earlier race at the chosen club, on the dimmer card (JoinRacePage.EarlierRaceCard.cs).
    private sealed partial class EarlierTemplate
    {
        internal JoinRacePage root;
    }
}
