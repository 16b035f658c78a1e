using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace SyneVan;

/// <summary>
/// One stretch on the helm: from taking the wheel until the next person does. A change is
/// two edits, not a tap: its <see cref="EndedAt"/> where it stood, a new stint behind it,
/// so who held the boat for which stretch is never a guess.
/// </summary>
public class HelmStint : IChecklistItem
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid CrewId { get; set; }
    /// <summary>Kept too, so the log shows who it is even if the crew list turns.</summary>
    public string CrewName { get; set; } = "";
    public DateTime StartedAt { get; set; }
    /// <summary>Unset while the stint is open.</summary>
    public DateTime? EndedAt { get; set; }
    [JsonIgnore] public bool IsOpen => EndedAt == null;
    public Guid? CreatedByCrewId { get; set; }
    public string CreatedByName { get; set; } = "";
    public DateTime ChangedAt { get; set; }
    public bool Deleted { get; set; }

    // ---- IChecklistItem: finished means closed; nobody ticks a stint off ----
    [JsonIgnore] bool IChecklistItem.IsFinished => EndedAt != null;
    /// <summary>
    /// These setters drop the value: a stint has no done-by, only an end time.
    /// </summary>
    Guid? IChecklistItem.DoneByCrewId { get => null; set { } }
    string IChecklistItem.DoneByName { get => ""; set { } }
    DateTime? IChecklistItem.DoneAt { get => null; set { } }

    /// <summary>
    /// An open end matches any end, so closing a stint does not alone count as a content change.
    /// </summary>
    bool IChecklistItem.SameContent(IChecklistItem other) =>
        other is HelmStint o && CrewId == o.CrewId && CrewName == o.CrewName
        && StartedAt == o.StartedAt
        && (EndedAt == null || o.EndedAt == null || EndedAt == o.EndedAt);

    /// <summary>
    /// A deep copy through JSON; IsOpen is not stored and comes back from EndedAt.
    /// </summary>
    IChecklistItem IChecklistItem.CloneItem() =>
        System.Text.Json.JsonSerializer.Deserialize<HelmStint>(
            System.Text.Json.JsonSerializer.Serialize(this))!;

    void IChecklistItem.Sanitise()
    {
        CrewName = ChecklistText.Clip(CrewName, 80);
        CreatedByName = ChecklistText.Clip(CreatedByName, 80);
    }

    [JsonIgnore] public string AddedByText => ChecklistText.LoggedBy(CreatedByName);

    /// <summary>What this stretch comes to; an open stretch runs to <paramref name="now"/>.</summary>
    public TimeSpan Duration(DateTime now)
    {
        var end = EndedAt ?? now;
        // An end at or before the start counts as zero, so a clock that moved backward adds no
        // negative time.
        return end > StartedAt ? end - StartedAt : TimeSpan.Zero;
    }
}

public static class HelmLog
{
    /// <summary>The last stretch that is still open.</summary>
    public static HelmStint? Current(List<HelmStint> log) => log.LastOrDefault(s => s.IsOpen);

    /// <summary>Closes every stretch that is still open (a change writes the old one's end).</summary>
    public static void CloseOpen(List<HelmStint> log, DateTime now)
    {
        // Closes all open stints, not only the last, so a doubled open entry cannot run on.
        foreach (var s in log.Where(s => s.IsOpen))
            s.EndedAt = now;
    }

    /// <summary>Time behind the wheel, per person, largest first, including the stretch on deck.</summary>
    public static List<(Guid CrewId, string Name, TimeSpan Total)> TotalsByCrew(List<HelmStint> log, DateTime now) =>
        log.GroupBy(s => s.CrewId)
            .Select(g => (g.Key, g.First().CrewName, TimeSpan.FromTicks(g.Sum(s => s.Duration(now).Ticks))))
            .OrderByDescending(x => x.Item3).ToList();
}
