/*
 * Handles the past-race list on the race calendar page: editing and deleting archived races, and
 * building the text summaries shown for each race. Edit and delete read the row from the clicked
 * button's binding context and reload the archive through FileManager. Edit then opens an edit
 * page for the matching entry, while delete removes matching entries, saves, and refreshes the
 * list. The static summary builders turn a RaceArchiveEntry, its ping blocks or its helm log into
 * display strings, sharing Ordinal and FormatElapsed for positions and durations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Maui.Controls.Shapes;
using Colors = Microsoft.Maui.Graphics.Colors;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Platform;
using Plugin.LocalNotification;

namespace SyneVan;

public partial class RaceCalendarPage : ContentPage
{
    // -------------------------------------------------------------- actions

    async void OnEditPastClicked(object? sender, EventArgs e)
    {
        if (sender is not Button b || b.BindingContext is not PastRaceRow row) return;
        // The entry is looked up again in the stored archive by Id, and the edit page gets that
        // stored entry; if no entry matches, the click does nothing.
        var entry = FileManager.LoadRaceArchive().FirstOrDefault(r => r.Id == row.Id);
        if (entry == null) return;
        await Navigation.PushAsync(new PastRaceEditPage(entry));
    }

    async void OnDeletePastClicked(object? sender, EventArgs e)
    {
        if (sender is not Button b || b.BindingContext is not PastRaceRow row) return;
        // Admin-gated.
        if (!await AdminGate.EnsureAllowedAsync(this)) return;
        // The confirmation is shown only after the admin gate passes; choosing Cancel returns
        // before the archive is loaded or changed.
        if (!await Dialogs.ShowAlert(this, "Delete?", $"Remove {row.Name} from the calendar? This can't be undone.",
                "Delete", "Cancel"))
            return;
        var archive = FileManager.LoadRaceArchive();
        // RemoveAll drops every entry with this Id, not just the first; the whole list is then
        // saved and RefreshPast rebuilds the rows.
        archive.RemoveAll(r => r.Id == row.Id);
        FileManager.SaveRaceArchive(archive);
        RefreshPast();
    }

    static PastRaceRow? FindRow(object? sender)
    {
        // Walks up the Parent chain from the sender until an element's binding context is a
        // PastRaceRow; returns null if the sender is not an Element or no ancestor has such a
        // context.
        Element? e = sender as Element;
        while (e != null)
        {
            if (e.BindingContext is PastRaceRow row) return row;
            e = e.Parent;
        }
        return null;
    }

    // --------------------------------------------------------- past list

    internal static string BuildResultSummary(RaceArchiveEntry r)
    {
        // NotSet gives an empty string, so no result line is shown; any other non-finished status
        // shows only its label, without positions.
        if (r.ResultStatus == RaceResultStatus.NotSet) return "";
        if (r.ResultStatus != RaceResultStatus.Finished)
            return "Result: " + StatusLabel(r.ResultStatus);

        var bits = new List<string>();
        // Positions and fleet sizes of zero or less count as not recorded; for example, position 2
        // with a fleet of 14 gives "2nd overall (of 14)".
        if (r.ResultOverallPosition > 0)
            bits.Add(Ordinal(r.ResultOverallPosition) + " overall" +
                (r.ResultOverallFleet > 0 ? $" (of {r.ResultOverallFleet})" : ""));
        if (r.ResultClassPosition > 0)
            bits.Add(Ordinal(r.ResultClassPosition) + " in class" +
                (r.ResultClassFleet > 0 ? $" (of {r.ResultClassFleet})" : ""));
        // Regatta → "N races" (if recorded); anything else → the elapsed time.
        if (CourseTypes.IsRegatta(r.CourseType))
        {
            if (r.ResultRaceCount > 0)
                bits.Add(r.ResultRaceCount == 1 ? "1 race" : $"{r.ResultRaceCount} races");
        }
        else if (r.ElapsedMinutes > 0)
            bits.Add(FormatElapsed(r.ElapsedMinutes) + " elapsed");
        // A finish with nothing recorded still reads "Result: Finished".
        return bits.Count == 0 ? "Result: Finished" : "Result: " + string.Join(" · ", bits);
    }

    // Minutes → "1h 22m" / "45m".
    static string FormatElapsed(int minutes)
    {
        var t = TimeSpan.FromMinutes(minutes);
        // Hours are truncated, and minutes are zero-padded only after an hour part: 82 gives "1h
        // 22m", 45 gives "45m", and 1500 gives "25h 00m".
        return t.TotalHours >= 1 ? $"{(int)t.TotalHours}h {t.Minutes:00}m" : $"{t.Minutes}m";
    }

    internal static string BuildPingSummary(List<ArchivedPingBlock> blocks)
    {
        if (blocks == null || blocks.Count == 0) return "";
        // Blocks are separated by a blank line; the heading is just Name when Kind equals Name,
        // otherwise "Kind: Name", followed by one line per entry.
        return string.Join("\n\n", blocks.Select(b =>
            (b.Kind == b.Name ? b.Name : b.Kind + ": " + b.Name) + "\n" + string.Join("\n", b.Lines)));
    }

    // Helm time per crew member, for the past-race list. Empty when the
    // helm log is empty.
    static string BuildHelmSummary(List<HelmStint>? log, DateTime endedAt)
    {
        if (log == null || log.Count == 0) return "";
        // Crew with a zero total are dropped, and minutes are rounded before formatting, so 89.6
        // minutes shows as "1h 30m".
        var parts = HelmLog.TotalsByCrew(log, endedAt)
            .Where(t => t.Total > TimeSpan.Zero)
            .Select(t => t.Name + " " + FormatElapsed((int)Math.Round(t.Total.TotalMinutes))).ToList();
        return parts.Count == 0 ? "" : "Helm: " + string.Join(" · ", parts);
    }

    // Skipper / crew boss, for the past-race detail view.
    static string BuildRolesSummary(RaceArchiveEntry r)
    {
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(r.SkipperName)) parts.Add("Skipper: " + r.SkipperName);
        if (!string.IsNullOrWhiteSpace(r.CrewBossName)) parts.Add("Crew boss: " + r.CrewBossName);
        // Returns an empty string when neither name is set.
        return string.Join(" · ", parts);
    }

    // Non-"Finished" statuses stand alone; positions only for a finish.
    static string StatusLabel(RaceResultStatus s) => s switch
    {
        RaceResultStatus.Retired => "Retired (RET)",
        RaceResultStatus.DidNotFinish => "Did not finish (DNF)",
        RaceResultStatus.DidNotStart => "Did not start (DNS)",
        RaceResultStatus.Disqualified => "Disqualified (DSQ)",
        _ => s.ToString(),
    };

    // 1→"1st", 2→"2nd", 3→"3rd", 11–13→"11th"…
    static string Ordinal(int n)
    {
        if (n <= 0) return n.ToString();
        // The n % 100 test comes first, so 11, 12, 13 and 111 get "th", while 22 gets "nd".
        var suffix = (n % 100) is >= 11 and <= 13 ? "th"
            : (n % 10) switch { 1 => "st", 2 => "nd", 3 => "rd", _ => "th" };
        return $"{n}{suffix}";
    }

    // "<date · year> · <duration> · From → To · Course"
    static string BuildWhenSummary(RaceArchiveEntry r)
    {
        var s = TimeFormat.WithDateYear(r.StartedAt);
        if (r.DurationHours > 0) s += $" · {r.DurationHours}h";
        // Ports are added only when the course type allows a voyage and at least one port is set;
        // a missing port prints as an empty side of the arrow.
        if (CourseTypes.ShowsVoyage(r.CourseType))
            if (!string.IsNullOrWhiteSpace(r.FromPort) || !string.IsNullOrWhiteSpace(r.ToPort))
                s += $" · {r.FromPort} → {r.ToPort}";
        if (!string.IsNullOrWhiteSpace(r.CourseType)) s += $" · {r.CourseType}";
        return s;
    }
}
