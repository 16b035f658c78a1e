/*
 * Wraps a WatchSystemDefinition as a read-only display row for the page, passing its fields
 * through and deriving permission flags and a sleep-share caption from the handover lead minutes
 * supplied at construction.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace SyneVan;

public partial class CustomPatternsPage : ContentPage
{
    /// <summary>One row rendered by the page.</summary>
    private class PatternRow
    {
        public WatchSystemDefinition Definition { get; }
        public string Code => Definition.Code;
        public string Summary => Definition.Summary;
        public string Author => Definition.AuthorLabel;
        public bool HasAuthor => Definition.AuthorLabel.Length > 0;
        /// <summary>
        /// Copying is offered only for a definition that is neither marked as mine nor as someone
        /// else's.
        /// </summary>
        public bool CanCopy => !Definition.IsMine && !Definition.IsSomeoneElses;
        public bool CanModify => !Definition.IsSomeoneElses;
        public string Cadence
        {
            get
            {
                // A null percentage yields empty text, which also makes HasCadence false; for
                // example, 37.6 rounds to "38% sleep per day".
                var p = Definition.SleepPercent(handoverLeadMinutes);
                return p == null ? "" : $"{Math.Round(p.Value)}% sleep per day";
            }
        }
        /// <summary>
        /// Calls SleepPercent again on every read, because Cadence is not cached.
        /// </summary>
        public bool HasCadence => Cadence.Length > 0;
        public bool CanEdit => true;

        private readonly int handoverLeadMinutes;

        public PatternRow(WatchSystemDefinition def, int handoverLeadMinutes) {
            Definition = def;
            this.handoverLeadMinutes = handoverLeadMinutes;
        }
    }
}
