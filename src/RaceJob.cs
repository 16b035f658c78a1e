using Microsoft.Maui;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SyneVan;

/// <summary>
/// A task on the boat's race job list — e.g. "put front numbers on sails" or
/// "refuel starboard tank". One shared list on the boat; any crew member can
/// mark a job done.
/// </summary>
public class RaceJob : IChecklistItem
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Text { get; set; } = "";
    // The common "finished" flag of the checklist items, bridged onto IsDone,
    // which is the one stored in the JSON.
    [JsonIgnore]
    bool IChecklistItem.IsFinished => IsDone;
    public DateTime Created { get; set; } = DateTime.Now;
    public bool Recurring { get; set; } = true; // shows up again on the next race
    public bool Hidden { get; set; }            // declined — skip it this race; reset clears it
    /// <summary>
    /// Null when no crew member is recorded as the creator.
    /// </summary>
    public Guid? CreatedByCrewId { get; set; }
    public string CreatedByName { get; set; } = "";
    public DateTime ChangedAt { get; set; }     // last time it was added or completed
    public bool Deleted { get; set; }           // removed at sea: sent so it's dropped everywhere, not left to reappear
    public List<Guid> AssignedCrewIds { get; set; } = new();
    public bool IsDone { get; set; }
    /// <summary>
    /// Null when nobody is recorded as having finished it.
    /// </summary>
    public Guid? DoneByCrewId { get; set; }
    public string DoneByName { get; set; } = "";
    public DateTime? DoneAt { get; set; }

    [JsonIgnore]
    public string AddedByText => ChecklistText.AddedBy(CreatedByName);

    [JsonIgnore]
    public string DoneByText => IsDone ? ChecklistText.DoneBy(DoneByName, DoneAt) : "";

    // Same text, recurrence, hidden state and assignees, in any order.
    bool IChecklistItem.SameContent(IChecklistItem other) =>
        other is RaceJob o && Text == o.Text && Recurring == o.Recurring
            && Hidden == o.Hidden
            && AssignedCrewIds.OrderBy(x => x).SequenceEqual(o.AssignedCrewIds.OrderBy(x => x));

    // A snapshot, as a JSON clone.
    IChecklistItem IChecklistItem.CloneItem() =>
        JsonSerializer.Deserialize<RaceJob>(JsonSerializer.Serialize(this))!;

    // Whatever came off the wire is clipped to sane lengths.
    void IChecklistItem.Sanitise()
    {
        // Clipped to 1000 characters for the text and 80 for each name, whatever length arrived.
        Text = ChecklistText.Clip(Text, 1000);
        CreatedByName = ChecklistText.Clip(CreatedByName, 80);
        DoneByName = ChecklistText.Clip(DoneByName, 80);
        // JSON from another phone may carry a null list; this makes it empty before the count
        // check below.
        AssignedCrewIds ??= [];
        // Keeps the first 100 assignees in their sent order and drops the rest.
        if (AssignedCrewIds.Count > 100)
            AssignedCrewIds = [.. AssignedCrewIds.Take(100)];
    }

    // "Mark done" means "Reopen" once it is ticked off, so the button has to say
    // which way round it now is.
    [JsonIgnore]
    public string ToggleLabel => IsDone ? "Reopen" : "Mark done";

    // Struck through once done, plain while it is outstanding.
    [JsonIgnore]
    public TextDecorations TextDecorationsValue => IsDone ? TextDecorations.Strikethrough : TextDecorations.None;

    // Faded once done, so the work that is still ahead is what reads first.
    [JsonIgnore]
    public double RowOpacity => IsDone ? 0.5 : 1;

    // Recurring jobs are reopened and unhidden; finished one-offs are dropped.
    // Returns the new list and whether anything changed.
    public static (List<RaceJob> Jobs, bool ResetAnything) ResetForNextRace(List<RaceJob> jobs)
    {
        // A one-off still outstanding is kept; only one-offs marked done are dropped. Jobs flagged
        // Deleted are not filtered here.
        var kept = jobs.Where(j => j.Recurring || !j.IsDone).ToList();
        // Counts as a change if any one-off was dropped or any job was done or hidden, so an
        // already clean list reports false and nothing needs saving.
        bool changed = kept.Count != jobs.Count || jobs.Any(j => j.IsDone || j.Hidden);
        foreach (var j in kept)
        {
            // Reopening clears IsDone only; DoneByCrewId, DoneByName and DoneAt stay as they were,
            // but DoneByText shows nothing until the job is done again.
            if (j.IsDone) j.IsDone = false;
            if (j.Hidden) j.Hidden = false; // every job comes back for the next race
        }
        return (kept, changed);
    }
}
