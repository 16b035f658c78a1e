using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace SyneVan;

/// <summary>Display rows for the Almanac list. Each AlmanacRow snapshots the entry's
/// editable fields.</summary>
public partial class AlmanacPage : ContentPage
{
    private class AlmanacRow
    {
        private readonly AlmanacEntry entry;

        public AlmanacRow(AlmanacEntry entry, bool isEditing, List<string> types, WatchSystemConfig config)
        {
            this.entry = entry;
            IsEditing = isEditing;

            // The editor binds to these copies, so typing here leaves the entry's own fields
            // unchanged.
            EditDetail = entry.Detail;
            EditDisplay = entry.Display;
            EditRecurring = entry.Recurring;
            EditSubject = entry.Subject;
            EditShowOnChart = entry.ShowOnChart;
            TypeOptions = AlmanacTypes.WithNewOption(types, entry.Subject);

            // A RaceDate of DateTime.MinValue counts as unset, so the day falls back to today.
            // Date drops any time part from either source.
            DateTime today = config.RaceDate != DateTime.MinValue ? config.RaceDate.Date : DateTime.Today;
            // With no When, the editor opens on that fallback day rather than on an empty date.
            EditDate = entry.When?.Date ?? today;
            // A missing time seeds noon, so a new time reads 12:00 until it is changed.
            EditTime = entry.When?.TimeOfDay ?? new TimeSpan(12, 0, 0);
        }

        public Guid Id => entry.Id;
        public string Name => entry.Name;
        public AlmanacKind Kind => entry.Kind;
        public Color KindColor => entry.KindColor;
        public Color TitleColor => entry.TitleColor;
        public string Detail => entry.Detail;
        public string WhenLabel => entry.WhenLabel;
        public bool HasWhen => entry.HasWhen;
        /// <summary>
        /// This is the plain negation of HasWhen, so a binding can show the no-date state directly.
        /// </summary>
        public bool HasNoWhen => !entry.HasWhen;
        public bool ShowOnChart => entry.ShowOnChart;
        public bool IsRecurring => entry.Recurring;
        /// <summary>
        /// This reads the global read-only flag each time it is asked, so it is not fixed when the
        /// row is built.
        /// </summary>
        public bool CanEdit => !CrewReadOnly.IsReadOnly;

        /// <summary>Date badge; null when there's no date at all.</summary>
        public View? DateBadge => entry.When is { } w ? IconDecor.DateBadge(w) : null;

        // Raw value behind the chart annotation, shown verbatim on its own line
        // whether or not "Shown on chart" is set.
        public bool HasDisplay => !string.IsNullOrWhiteSpace(entry.Display);
        public string DisplayCaption => "Chart: " + entry.Display;

        // The subject as it was when this row was built.
        public string OriginalSubject => entry.Subject;

        public bool IsEditing { get; }
        public bool IsViewMode => !IsEditing;

        // Editor state, seeded from the entry.
        public List<string> TypeOptions { get; }
        public string EditDetail { get; set; }
        public string EditDisplay { get; set; }
        public string EditSubject { get; set; }
        public bool EditRecurring { get; set; }
        public bool EditShowOnChart { get; set; }
        public DateTime EditDate { get; set; }
        public TimeSpan EditTime { get; set; }
    }
}
