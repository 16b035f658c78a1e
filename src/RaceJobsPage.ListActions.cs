/*
 * Provides the race jobs page's list-level actions: hiding ticked-off jobs, resetting a personal
 * list for the next race and sharing the visible list as text, plus helpers that sort jobs and
 * place group headings. Each changing handler asks for confirmation through Dialogs.ShowAlert,
 * then updates the shared jobs list, clears editingJobId or movingJobId if they point at an
 * affected job, and calls SaveJobs before Rebuild(whole: false). OrderJobs, MarkGroups and
 * BuildShareText all group by the text from AssignedNamesText, so headings follow the sort order.
 */
using Microsoft.Maui.Controls;
using System.Collections.Generic;
using System.Linq;

namespace SyneVan;

public partial class RaceJobsPage
{
    async void OnClearDoneClicked(object sender, System.EventArgs e)
    {
        // The same filter is used when hiding below, so the count shown in the prompt matches the
        // jobs that get hidden.
        int doneCount = jobs.Count(j => j.IsDone && !j.Hidden && MayEdit(j));
        if (doneCount == 0) return;
        if (!await Dialogs.ShowAlert(this, "Remove done " + Noun + "s?",
            "Take the " + NounCount(doneCount) + " already ticked off out of the "
            + (personal ? "list" : "checklist") + "? "
            + "They're not deleted — bring any of them back from the Hidden " + Noun + "s list at the bottom "
            + "of this page.",
            "Remove", "Cancel"))
            return;
        var removedIds = new List<System.Guid>();
        // Jobs are only flagged Hidden, not removed, which is what lets the Hidden list bring them
        // back.
        foreach (var j in jobs.Where(j => j.IsDone && !j.Hidden && MayEdit(j)).ToList())
        {
            j.Hidden = true;
            removedIds.Add(j.Id);
        }
        // An open edit card or a pending move on a job that just disappeared is cleared, so no
        // page state refers to a row that is no longer shown.
        if (editingJobId is System.Guid e2 && removedIds.Contains(e2)) DropEditCard();
        if (movingJobId is System.Guid m && removedIds.Contains(m)) movingJobId = null;
        SaveJobs();
        Rebuild(whole: false);
    }

    async void OnStartAgainClicked(object sender, System.EventArgs e)
    {
        if (!personal) return;
        // Hidden recurring jobs count too, since the reset brings them back; jobs that are not
        // recurring count only once ticked.
        int recurringCount = jobs.Count(j => j.Recurring && (j.IsDone || j.Hidden));
        int transientCount = jobs.Count(j => !j.Recurring && j.IsDone);
        if (recurringCount == 0 && transientCount == 0) return;
        var actions = new List<string>();
        if (recurringCount > 0) actions.Add("untick the " + NounCount(recurringCount) + " you keep for every race");
        if (transientCount > 0) actions.Add("drop the " + NounCount(transientCount) + " you only needed once");
        // When both counts are non-zero, the two phrases are joined with ", and".
        if (!await Dialogs.ShowAlert(this, "Start again?",
            "Ready your list for the next race: " + string.Join(", and ", actions) + ".",
            "Start again", "Cancel"))
            return;
        // Only the first item of the returned tuple is used.
        var updated = RaceJob.ResetForNextRace(jobs).Item1;
        jobs = updated;
        // The reset can drop one-off jobs, so the edit card closes only if its job no longer
        // exists.
        if (editingJobId is System.Guid editing && jobs.All(j => j.Id != editing)) DropEditCard();
        movingJobId = null;
        SaveJobs();
        Rebuild(whole: false);
    }

    /// <summary>
    /// Without a creator name, the message falls back to naming just the owner and admins.
    /// </summary>
    static string NotYoursRefusal(RaceJob job) =>
        string.IsNullOrWhiteSpace(job.CreatedByName)
            ? "Only the owner and admins can change this job."
            : job.CreatedByName.Trim() + " added this job, so only they, the owner or an admin can change or delete it.";

    async void OnShareClicked(object sender, System.EventArgs e)
    {
        // Failures are shown in an alert rather than escaping this async void handler.
        try
        {
            await Microsoft.Maui.ApplicationModel.DataTransfer.Share.Default.RequestAsync(
                new Microsoft.Maui.ApplicationModel.DataTransfer.ShareTextRequest
                {
                    Title = personal ? "Preparation" : "Pre-race jobs",
                    Text = BuildShareText()
                });
        }
        catch (System.Exception ex)
        {
            await Dialogs.ShowAlert(this, "Couldn't share", ex.Message, "OK");
        }
    }

    string BuildShareText()
    {
        var names = CrewNames.Disambiguate(raceCrew);
        var cfg = WatchSystemConfig.LoadFromPreferences();
        var text = new System.Text.StringBuilder();
        if (personal)
        {
            text.Append("My preparation");
        }
        else
        {
            text.Append("Jobs");
            if (!string.IsNullOrWhiteSpace(cfg.RaceName))
                text.Append(' ').Append(cfg.RaceName);
        }
        text.AppendLine();
        // Hidden jobs are left out, and the remaining jobs appear in the same order as on the
        // page.
        foreach (var j in OrderJobs(jobs.Where(j => !j.Hidden), raceCrew, names))
        {
            text.Append(j.Text);
            string who = AssignedNamesText(j.AssignedCrewIds, raceCrew, names);
            // A line looks like "Check rigging : Sam, Alex ✓".
            if (who.Length > 0) text.Append(" : ").Append(who);
            if (j.IsDone) text.Append(" ✓");
            text.AppendLine();
        }
        return text.ToString();
    }

    void OnAllCrewChanged(object sender, CheckedChangedEventArgs e)
    {
        foreach (var option in editCrewOptions)
            option.IsSelected = e.Value;
    }

    static IEnumerable<RaceJob> OrderJobs(IEnumerable<RaceJob> source, List<CrewMember> raceCrew, Dictionary<System.Guid, string> names) =>
        source.OrderBy(j => j.IsDone).ThenBy(j => AssignedNamesText(j.AssignedCrewIds, raceCrew, names), System.StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The rows list is index-aligned with orderedJobs.
    /// </summary>
    static void MarkGroups(List<RaceJob> orderedJobs, List<RaceJobRow> rows, List<CrewMember> raceCrew, Dictionary<System.Guid, string> names)
    {
        bool? shownDone = null;
        string shownTitle = null;
        for (int i = 0; i < orderedJobs.Count; i++)
        {
            var j = orderedJobs[i];
            string title = AssignedNamesText(j.AssignedCrewIds, raceCrew, names);
            // The first row always gets a heading because shownDone starts as null; after that, a
            // heading appears wherever the done state or the assignee text changes.
            if (shownDone != j.IsDone || shownTitle != title)
            {
                rows[i].GroupTitle = title;
                rows[i].GroupGap = i == 0 ? new Microsoft.Maui.Thickness(0) : new Microsoft.Maui.Thickness(0, GroupGapTop, 0, 0);
                shownDone = j.IsDone;
                shownTitle = title;
            }
        }
    }

    static string Tally(List<RaceJob> list)
    {
        if (list.Count == 0) return "";
        int toDo = list.Count(j => !j.IsDone);
        // For example, five jobs with two done gives "3 to do · 2 done".
        return $"{toDo} to do · {list.Count - toDo} done";
    }

    static string AssignedNamesText(List<System.Guid> assignedIds, List<CrewMember> raceCrew, Dictionary<System.Guid, string> names)
    {
        if (assignedIds.Count == 0) return "";
        // The count check matters because All is true on an empty crew list, which would label
        // every assigned job "All crew".
        if (raceCrew.Count > 0 && raceCrew.All(c => assignedIds.Contains(c.Id))) return "All crew";
        // IDs with no entry in names map to null, and OfType drops them.
        return string.Join(", ", assignedIds.Select(id => names.TryGetValue(id, out string n) ? n : null).OfType<string>());
    }
}
