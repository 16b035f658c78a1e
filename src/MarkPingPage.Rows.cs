using Microsoft.Maui.Graphics;

namespace SyneVan;

// Tabbed mark-rounding bulletin: one tab per round listing the competitors
// with their standings.
public partial class MarkPingPage : ContentPage
{
    // ---- one round tab ----
    private class RoundRow
    {
        public Guid Id { get; set; }
        public string Name { get; set; } = "";
        public string CreatedLabel { get; set; } = "";
        public bool NoCompetitors { get; set; }
        /// <summary>
        /// Computed from the list on each read, so an empty Standings list hides the standings
        /// block with no separate flag to keep in step.
        /// </summary>
        public bool HasStandings => Standings.Count > 0;
        public bool IsFinish { get; set; }
        // Mid-race the standings read as a gap to us; at the finish they are a
        // corrected-time leaderboard, so the heading tells the pupil which one
        // they're looking at.
        public string StandingsTitle
            => IsFinish ? "RESULTS (CORRECTED TIME)" : "STANDINGS (VS US)";
        // Both the whole round and the boat list can be folded away so a deep
        // round (10–30 boats) doesn't bury the tabs.
        public bool IsCollapsed { get; set; }
        public string CollapseGlyph => IsCollapsed ? "▸" : "▾";
        public bool BoatsHidden { get; set; }
        public bool ShowContent => !IsCollapsed;
        /// <summary>
        /// Each flag builds on the one before, so folding the round hides the boat list and its
        /// hint whatever BoatsHidden holds.
        /// </summary>
        public bool ShowBoatsList => ShowContent && !BoatsHidden;
        /// <summary>
        /// The empty-round hint shows only where the boat list itself would show, so a collapsed
        /// round or a hidden list never shows it.
        /// </summary>
        public bool ShowNoCompetitorsHint => ShowBoatsList && NoCompetitors;
        // Standings stay visible while the boat list is hidden.
        public bool ShowStandings => ShowContent && HasStandings;
        public string BoatsToggleLabel => BoatsHidden ? "Show boats" : "Hide boats";
        public List<BoatRow> Boats { get; set; } = new();
        public List<StandingRow> Standings { get; set; } = new();
    }

    // One boat in a round's list, with its Δ to us when one exists.
    internal class BoatRow
    {
        /// <summary>
        /// Carries the owning round's Id so a row can be traced back to its tab.
        /// </summary>
        public Guid RoundId { get; set; }
        public Guid CompetitorId { get; set; }
        public string Name { get; set; } = "";
        public string StatusText { get; set; } = "";
        public string DeltaText { get; set; } = "";
        public bool IsUs { get; set; }
        public bool IsPinged { get; set; }
        public double Rating { get; set; }
        /// <summary>
        /// Null when the boat has no gap to us.
        /// </summary>
        public TimeSpan? Delta { get; set; }
        public Color RowBg { get; set; } = Colors.Transparent;
        public Color InkColor { get; set; } = Colors.White;
    }

    // One standings line under the boat list.
    internal class StandingRow
    {
        public string Text { get; set; } = "";
        public string DeltaText { get; set; } = "";
    }
}
