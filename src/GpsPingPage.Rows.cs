/*
 * Private nested row models for the GPS ping page's leg cards. LegRow keeps a leg's stored state
 * and derives its visibility flags and labels from that state on each read. BoatRow and
 * StandingRow are plain holders for one boat line and one standing line inside a leg.
 */
using System.Net.Http.Json;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using Timer = System.Timers.Timer;

namespace SyneVan;

/// <summary>
/// GPS ping status: one expandable leg card per leg, each leg's boats as a
/// colored list (pinged / gap) alongside the leg's standings.
/// </summary>
public partial class GpsPingPage : ContentPage
{

    // One leg across the page's leg cards. Expandable.
    private class LegRow
    {
        public Guid Id { get; set; }
        public string Name { get; set; } = "";
        public List<BoatRow> Boats { get; set; } = new();
        public bool NoCompetitors { get; set; }
        /// <summary>
        /// Derived from the list, so an empty Standings list hides the standings section through
        /// ShowStandings.
        /// </summary>
        public bool HasStandings => Standings.Count > 0;
        public List<StandingRow> Standings { get; set; } = new();
        public bool IsCollapsed { get; set; }
        public string CreatedLabel { get; set; } = "";
        public bool BoatsHidden { get; set; }
        public string RoundingText { get; set; } = "";
        public bool HasUnresolved { get; set; }

        /// <summary>
        /// Rounding is shown whenever RoundingText is non-empty, so setting it back to an empty
        /// string hides it.
        /// </summary>
        public bool ShowRounding => RoundingText.Length > 0;
        public string CollapseGlyph => IsCollapsed ? "▸" : "▾";
        public bool ShowContent => !IsCollapsed;
        /// <summary>
        /// Collapsing overrides the boat toggle. With IsCollapsed false and BoatsHidden true this
        /// is false, and so is ShowNoCompetitorsHint, even when NoCompetitors is set.
        /// </summary>
        public bool ShowBoatsList => ShowContent && !BoatsHidden;
        public bool ShowNoCompetitorsHint => ShowBoatsList && NoCompetitors;
        public bool ShowStandings => ShowContent && HasStandings;
        public bool ShowForceEnd => ShowContent && HasUnresolved;
        public string BoatsToggleLabel => BoatsHidden ? "Show boats" : "Hide boats";
    }

    private class BoatRow
    {
        public Guid LegId { get; set; }
        public Guid CompetitorId { get; set; }
        public string Name { get; set; } = "";
        public string StatusText { get; set; } = "";
        public string GapText { get; set; } = "";
        public Color RowBg { get; set; } = Colors.Transparent;
        public Color InkColor { get; set; } = Colors.White;
        public bool IsPinged { get; set; }
        public double Rating { get; set; }
        public TimeSpan? Gap { get; set; }
    }

    private class StandingRow
    {
        public string Text { get; set; } = "";
        public string GapText { get; set; } = "";
    }
}
