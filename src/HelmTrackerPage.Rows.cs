/*
 * Row models for the helm tracker page: TotalRow holds preformatted text for one name's total, and
 * LogRow wraps one HelmStint with display text and edit-form values. Its bool flags are computed
 * from other members, not stored.
 */
using System;
using System.Collections.Generic;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;

namespace SyneVan;

public partial class HelmTrackerPage
{
    private class TotalRow
    {
        public string Name { get; set; } = "";
        public string Total { get; set; } = "";
        public string Since { get; set; } = "";
        public bool IsCurrent { get; set; }
    }

    private class LogRow
    {
        /// <summary>
        /// Starts as a new stint, so IsOpen and IsClosed can read Stint.IsOpen before a stint is
        /// assigned.
        /// </summary>
        public HelmStint Stint { get; set; } = new();
        public string Name { get; set; } = "";
        public string When { get; set; } = "";
        public string Duration { get; set; } = "";
        public bool CanEdit { get; set; } = true;
        public string LoggedByText { get; set; } = "";
        /// <summary>
        /// Any non-empty text counts as having a logged-by entry.
        /// </summary>
        public bool HasLoggedBy => LoggedByText.Length > 0;
        public bool IsEditing { get; set; }
        /// <summary>
        /// Always the inverse of IsEditing, so setting IsEditing switches both.
        /// </summary>
        public bool IsViewMode => !IsEditing;
        public bool IsClosed => !Stint.IsOpen;
        public List<string> CrewOptions { get; set; } = [];
        public int EditCrewIndex { get; set; }
        public TimeSpan EditStart { get; set; }
        public TimeSpan EditEnd { get; set; }
        public bool IsOpen => Stint.IsOpen;
    }
}
