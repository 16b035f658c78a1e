/*
 * Builds the display values for one tide extreme in the tides list: a kind label, a formatted
 * time, colours derived from the kind's accent, and a joined detail line. The row flagged as
 * current is tinted more strongly and marked NOW, while the row flagged as next shows how long
 * until it arrives.
 */
using System.Linq;
using System.Runtime.CompilerServices;

namespace SyneVan;

public partial class TidesPage : ContentPage
{
    /// <summary>
    /// One tide extreme as a row shows it: the entry, its colours and a
    /// short line of details. Each kind has its own accent colour, washed
    /// into the card and its edge.
    /// </summary>
    private class TideRow
    {
        private const float Wash = 0.12f;
        private const float EdgeWash = 0.35f;
        private const float NowWash = 0.32f;

        public TideEntry Entry { get; }

        /// <summary>
        /// Only entries with no Source can be edited.
        /// </summary>
        public bool CanEdit => Entry.Source == null;

        public string KindLabel => Entry.Kind == TideKind.High ? "HIGH" : "LOW";

        public string WhenLabel => Entry.Time.ToString("ddd d MMM · " + TimeFormat.HMm);

        public Color KindColor { get; }
        public Color CardColor { get; }
        public Color EdgeColor { get; }
        public bool IsCurrent { get; }

        public string DetailLabel { get; }
        public bool HasDetail => DetailLabel.Length > 0;

        public TideRow(
            TideEntry entry,
            DateTime now,
            Color surface,
            Color stroke,
            bool isLast,
            bool isNext,
            bool? rising)
        {
            Entry = entry;
            IsCurrent = isLast;

            var accent = Resolve(
                TideInfo.AccentKey(entry.Kind), Color.FromArgb("#5AD1E3"));
            KindColor = accent;
            // The current row uses NowWash (0.32) instead of Wash (0.12), and its edge is the
            // plain accent rather than a blend.
            CardColor = Blend(surface, accent, isLast ? NowWash : Wash);
            EdgeColor = isLast ? accent : Blend(stroke, accent, EdgeWash);

            var details = new List<string>();
            // A null rising gives plain "NOW"; false gives "NOW · ebbing".
            if (isLast) details.Add(rising is { } up ? "NOW · " + (up ? "flooding" : "ebbing") : "NOW");
            if (entry.HeightM is { } height) details.Add(HeightText(height));

            // If both flags are set, only the "since" time is added.
            if (isLast)
            {
                details.Add("since " + entry.Time.ToString(TimeFormat.HMm));
            }
            else if (isNext)
            {
                details.Add("next, in " + TideInfo.Span(entry.Time - now));
            }

            // With no details the label is empty, so HasDetail is false.
            DetailLabel = string.Join(" · ", details);
        }
    }
}
