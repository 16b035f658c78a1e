/*
 * Data shapes for watch display: WatchEvent is one timed card, ReminderRule configures an interval
 * reminder, and WatchSnapshot gathers the shifts, handover countdown and event lists a watch draws
 * from one fetch. Nullable members in the snapshot can be left unset when no such shift or event
 * exists.
 */
namespace SyneVan;


/// <summary>One concrete upcoming event the watch renders as a card.</summary>
public class WatchEvent
{
    public WatchEventKind Kind { get; set; }
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";
    public DateTime At { get; set; }
    public string Subject { get; set; } = "";   // sun/moon/planetName
    public Guid? CrewId { get; set; }           // duty-specific
    public int IntervalHours { get; set; }      // medication/sunscreen/hydration/meal/custom
}

/// <summary>Server-side reminder rule (user-configurable interval reminders).</summary>
public class ReminderRule
{
    public WatchEventKind Kind { get; set; }
    public bool Enabled { get; set; }
    /// <summary>
    /// Rules built without an explicit interval repeat every 2 hours; Defaults sets its own
    /// interval for each kind.
    /// </summary>
    public int IntervalHours { get; set; } = 2;
    public string CustomLabel { get; set; } = "";
    /// <summary>
    /// Builds a new list on each call, so one caller's edits never leak into another's copy. All
    /// four kinds start disabled, and no Custom rule is included.
    /// </summary>
    public static List<ReminderRule> Defaults() => new()
    {
        new ReminderRule { Kind = WatchEventKind.Medication, Enabled = false, IntervalHours = 6  },
        new ReminderRule { Kind = WatchEventKind.Sunscreen,  Enabled = false, IntervalHours = 12 },
        new ReminderRule { Kind = WatchEventKind.Hydration,  Enabled = false, IntervalHours = 2  },
        new ReminderRule { Kind = WatchEventKind.Meal,       Enabled = false, IntervalHours = 6  },
    };
}

/// <summary>Everything a watch needs to paint its UI in one fetch.</summary>
public class WatchSnapshot
{
    public WatchShift? Current { get; set; }
    public WatchShift? Next { get; set; }
    public List<WatchShift> Later { get; set; } = new();
    public TimeSpan? UntilHandover { get; set; }
    public List<WatchEvent> NextReminders { get; set; } = new();
    public List<WatchEvent> NextTideEvents { get; set; } = new();
    public WatchEvent? NextSunEvent { get; set; }
    public WatchEvent? NextMoonEvent { get; set; }
    public WatchEvent? NextPlanetEvent { get; set; }
}
