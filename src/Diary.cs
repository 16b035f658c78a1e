using System.Text.Json;
using System.Text.Json.Serialization;

namespace SyneVan;

/// <summary>
/// A place of your own to write things down. You decide what they mean; the app records when they
/// happened.
/// </summary>
public class DiaryEntry
{
    /// <summary>
    /// A new id is made on construction; when a saved entry is deserialized, its stored id replaces
    /// it.
    /// </summary>
    [JsonPropertyName("id")] public Guid Id { get; set; } = Guid.NewGuid();
    [JsonPropertyName("start")] public DateTime Start { get; set; }
    [JsonPropertyName("end")] public DateTime End { get; set; }
    [JsonPropertyName("title")] public string Title { get; set; } = "";
    [JsonPropertyName("notes")] public string Notes { get; set; } = "";
}

/// <summary>One row of the day's timeline — your own entry or an imported snapshot item.</summary>
sealed class DiaryItem
{
    public DateTime Start { get; init; }
    public DateTime End { get; init; }                    // local
    public bool AllDay { get; init; }
    public TimeSpan? Gun { get; init; }                   // a guns-start marker: ⛯
    public string Title { get; init; } = "";
    /// <summary>
    /// Only entries with an id count as the user's own (IsMine).
    /// </summary>
    public Guid? EntryId { get; init; }                   // null = a snapshot item, not deletable
    public string Source { get; init; } = "";
    public string Status { get; init; } = "";
    public string Uid { get; init; } = "";
    public string Notes { get; init; } = "";

    public bool IsMine => EntryId.HasValue;

    public DateTime FirstDay => Start.Date;
    /// <summary>
    /// The end is exclusive: an item ending at midnight belongs to the day before, so 09:00 Mon to
    /// 00:00 Tue covers only Monday. An end at or before the start counts as the start day.
    /// </summary>
    public DateTime LastDay => (End > Start ? End.AddTicks(-1) : Start).Date;

    /// <summary>
    /// Only dates are compared, so any time on a covered day counts.
    /// </summary>
    public bool Covers(DateTime day) => day.Date >= FirstDay && day.Date <= LastDay;

    /// <summary>The date-and-time line: "Wed 27 Nov 2024 09:00", "Wed 27 Nov 2024 09:00–12:30", or a
    /// date range. The end date is spelled out when the item runs into another day.</summary>
    public string When
    {
        get
        {
            if (AllDay)
            {
                return FirstDay == LastDay
                    ? FirstDay.ToString("ddd d MMM yyyy")
                    : Range(FirstDay, LastDay);
            }

            // A start at exactly midnight leaves its time off, so a date-only item reads "Wed 27
            // Nov 2024".
            var when = Start.ToString("ddd d MMM yyyy") + (Start.TimeOfDay == TimeSpan.Zero ? "" : " " + TimeFormat.Short(Start));
            // A zero or negative length shows the start alone.
            if (End <= Start)
                return when;

            return LastDay == FirstDay
                ? when + "–" + TimeFormat.Short(End)
                : when + " – " + End.ToString("ddd d MMM") + " " + TimeFormat.Short(End);
        }
    }

    /// <summary>Whoever put it there, where it stands, and the start time when it has one.</summary>
    public string Detail
    {
        get
        {
            var parts = new List<string>();
            if (!string.IsNullOrEmpty(Source)) parts.Add(Source);
            if (!string.IsNullOrEmpty(Status)) parts.Add(Status);
            // A zero gun time is treated as no start time.
            if (Gun is { } gun && gun != TimeSpan.Zero)
                parts.Add("starts " + gun.ToString(@"hh\:mm"));

            return string.Join(" · ", parts);
        }
    }

    static string Range(DateTime a, DateTime b)
    {
        if (a.Year != b.Year)
            return a.ToString("ddd d MMM yyyy") + " – " + b.ToString("ddd d MMM yyyy");
        if (a.Month != b.Month)
            return a.ToString("ddd d MMM") + " – " + b.ToString("ddd d MMM yyyy");

        // Same month and year: the shared month and year are written once, as in "Wed 27 – Fri 29
        // Nov 2024".
        return a.ToString("ddd d") + " – " + b.ToString("ddd d MMM yyyy");
    }
}
