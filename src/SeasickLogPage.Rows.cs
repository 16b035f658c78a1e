
/*
 * Nested row models for the seasick log page: one pairs a crew member's id with a name, the other
 * wraps a seasick spell with its display text, colour, view and edit flags, crew choices and edit
 * values.
 */
namespace SyneVan;

public partial class SeasickLogPage : ContentPage
{
    // ── Unavailable row ───────────────────────────────────────────────────

    private class UnavailableRow
    {
        public Guid   CrewId { get; set; }
        public string Name   { get; set; } = "";
    }

    // ── Seasick log row ───────────────────────────────────────────────────

    private class LogRow
    {
        public SeasickSpell Spell      { get; set; } = new();
        public string       Name       { get; set; } = "";
        public string       When       { get; set; } = "";
        public Color        NameColor  { get; set; }
        public bool         IsOpen     { get; set; }
        public bool         IsEditing  { get; set; }

        public List<string> CrewOptions { get; set; } = new();
        /// <summary>
        /// Always the inverse of IsEditing, so each row is in exactly one of view or edit mode.
        /// </summary>
        public bool         IsViewMode => !IsEditing;
        /// <summary>
        /// Read from the wrapped spell, not from this row's IsOpen, so the two can disagree if only
        /// one is set.
        /// </summary>
        public bool         IsClosed   => !Spell.IsOpen;

        // Edit state
        public int      EditCrewIndex { get; set; }
        public TimeSpan EditStart     { get; set; }
        public TimeSpan EditEnd       { get; set; }
    }
}
