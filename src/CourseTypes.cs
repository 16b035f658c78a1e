namespace SyneVan;

/// <summary>
/// The course types a race can take. The string is what the race is tagged with.
/// </summary>
public static class CourseTypes
{
    public const string Passage = "Offshore Passage Race (port to port)";
    public const string RoundTheMarks = "Offshore Round the Marks";

    public const string Regatta = "Regatta (multiple short races)";
    public const string DayRace = "Day race (out and back same day)";

    // the wording the app shipped with, kept so a race saved under it still reads as what it was
    private const string LegacyPassage = "Passage (port to port)";
    private const string LegacyRoundTheMarks = "Round the marks";

    /// <summary>
    /// Public, and not mapped by Normalise, so a race tagged with it keeps this string and counts
    /// as neither regatta nor day race.
    /// </summary>
    public const string LegacyWindwardLeeward = "Windward / leeward";

    /// <summary>
    /// Older races stored the short form ("Passage (port to port)"). Normalise so every check
    /// below works whichever string a race was created under. Null becomes empty; everything
    /// else is returned as is.
    /// </summary>
    public static string Normalise(string? courseType) => courseType switch
    {
        LegacyPassage => Passage,
        LegacyRoundTheMarks => RoundTheMarks,
        _ => courseType ?? "",
    };

    /// <summary>
    /// The four choices shown when a race is set up.
    /// </summary>
    public static readonly List<string> All = new()
    {
        Passage, RoundTheMarks, Regatta, DayRace,
    };

    /// <summary>
    /// Whether watch keeping applies to this course type: not for a regatta or a day race.
    /// </summary>
    public static bool RequiresWatchKeeping(string? courseType)
    {
        // Unknown and empty course types fall through to true, so watch keeping applies unless the
        // race is known to be a regatta or a day race.
        var c = Normalise(courseType);
        return c != Regatta && c != DayRace;
    }

    /// <summary>
    /// Whether the voyage view applies: not for round the marks, a regatta or a day race.
    /// </summary>
    public static bool ShowsVoyage(string? courseType)
    {
        // Only passage races and unrecognised strings show the voyage view.
        var c = Normalise(courseType);
        return c != RoundTheMarks && c != Regatta && c != DayRace;
    }

    public static bool IsRegatta(string? courseType) => Normalise(courseType) == Regatta;

    /// <summary>
    /// The hours from the start time on the first day to the end of the last day. Null when
    /// either day is unset, the last day is before the first, or the span is not positive.
    /// </summary>
    public static int? RegattaDurationHours(DateTime firstDay, TimeSpan startTime, DateTime lastDay)
    {
        // An unset DateTime is default; either side unset leaves no span to count.
        if (firstDay == default || lastDay == default) return null;
        if (lastDay.Date < firstDay.Date) return null;

        var first = firstDay.Date + startTime;
        // Counts up to midnight after the last day. First day 10:00, last day the next day: 48 −
        // 10 = 38 hours.
        var hours = (int)Math.Ceiling((lastDay.Date.AddDays(1) - first).TotalHours);
        // A start time of 24 hours or more on a one-day regatta makes the span zero or negative,
        // which gives null.
        return hours > 0 ? hours : null;
    }

    /// <summary>
    /// Same rule as RequiresWatchKeeping; the two are kept apart so either can change alone.
    /// </summary>
    public static bool OffersDelivery(string? courseType)
    {
        var c = Normalise(courseType);
        return c != Regatta && c != DayRace;
    }
}
