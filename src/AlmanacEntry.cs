using System.Text.Json.Serialization;

namespace SyneVan;

public class AlmanacEntry
{
    /// <summary>How many letters <see cref="Display"/> may hold.</summary>
    public const int DisplayMaxLength = 14;

    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public AlmanacKind Kind { get; set; } = AlmanacKind.Note;
    /// <summary>What a custom-kind entry (Kind == Note) is called.</summary>
    public string CustomKind { get; set; } = "";
    public string Detail { get; set; } = "";
    /// <summary>
    /// A short name of up to <see cref="DisplayMaxLength"/> letters, for where
    /// there is no room for <see cref="Name"/>.
    /// </summary>
    public string Display { get; set; } = "";
    public bool Recurring { get; set; }
    public DateTime? When { get; set; }
    /// <summary>Whether this entry is shown on the chart. On by default.</summary>
    public bool ShowOnChart { get; set; } = true;
    /// <summary>
    /// Uses local time, not UTC.
    /// </summary>
    public DateTime Created { get; set; } = DateTime.Now;

    /// <summary>
    /// Derived members are left out of JSON, so only stored fields round-trip.
    /// </summary>
    [JsonIgnore] public bool HasWhen => When.HasValue;
    [JsonIgnore] public string WhenLabel => When.HasValue
        ? $"{When.Value:ddd d MMM} · {TimeFormat.Short(When.Value)}"
        : "";
    /// <summary>
    /// A non-blank custom name takes precedence over the kind's enum name.
    /// </summary>
    [JsonIgnore] public string Subject => string.IsNullOrWhiteSpace(CustomKind)
        ? Kind.ToString()
        : CustomKind;

    /// <summary>
    /// The closest kind a name suggests, used to pick a kind when none was set.
    /// Falls back to Note.
    /// </summary>
    public static AlmanacKind InferKind(string? subject)
    {
        // Null becomes empty, which matches nothing and yields Note.
        var s = (subject ?? "").Trim().ToLowerInvariant();
        // Checks run in order and match substrings, so "sill lock" gives Sill and "unlock" gives
        // Lock.
        if (s.Contains("sill")) return AlmanacKind.Sill;
        if (s.Contains("lock")) return AlmanacKind.Lock;
        if (s.Contains("bridge")) return AlmanacKind.Bridge;
        return AlmanacKind.Note;
    }

    /// <summary>
    /// Needs a running application whose resources hold these colour keys. Sill and Lock share one
    /// colour.
    /// </summary>
    [JsonIgnore] public Color KindColor => Kind switch
    {
        AlmanacKind.Sill => (Color)Application.Current!.Resources["BrandAmber"],
        AlmanacKind.Lock => (Color)Application.Current!.Resources["BrandAmber"],
        AlmanacKind.Bridge => (Color)Application.Current!.Resources["BrandAqua"],
        _ => (Color)Application.Current!.Resources["BrandMuted"]
    };

    /// <summary>Notes stay off-white; every other kind takes its kind's colour.</summary>
    [JsonIgnore] public Color TitleColor => Kind != AlmanacKind.Note
        ? KindColor
        : (Color)Application.Current!.Resources["BrandOffWhite"];
}
