using System.Diagnostics.CodeAnalysis;

namespace SyneVan;

/// <summary>What a snag or a job's text may be, and the lines shown under it.</summary>
internal static class ChecklistText
{
    /// <summary>The longest text a row may have.</summary>
    internal const int MaxLine = 1000;

    /// <summary>The longest name a row may carry.</summary>
    internal const int MaxName = 80;

    /// <summary>
    /// The longest text allowed in an assigned field.
    /// </summary>
    internal const int MaxAssigned = 100;
    /// <summary>
    /// Null becomes "". Cuts by UTF-16 units, so a surrogate pair at the limit can be split.
    /// </summary>
    internal static string Clip(string? s, int max) => (s ?? "").Length <= max ? (s ?? "") : (s ?? "")[..max];

    /// <summary>"Added by …", or nothing when there's no name.</summary>
    internal static string AddedBy(string? name) =>
        string.IsNullOrWhiteSpace(name) ? "" : "Added by " + name.Trim();

    /// <summary>"Logged by …", or nothing when there's no name.</summary>
    internal static string LoggedBy(string? name) =>
        string.IsNullOrWhiteSpace(name) ? "" : "Logged by " + name.Trim();

    /// <summary>"Done by …", with the local date when there is one after the year 2000; nothing
    /// when there's neither name nor date.</summary>
    internal static string DoneBy(string? name, DateTime? at)
    {
        var n = string.IsNullOrWhiteSpace(name) ? "" : name.Trim();
        // Year 2000 itself shows no date, and neither does an unset value.
        var d = at is { Year: > 2000 }
            ? at.Value.ToLocalTime().ToString("d MMM", System.Globalization.CultureInfo.CurrentCulture) : "";
        return n.Length == 0 && d.Length == 0 ? "" : n.Length == 0 ? "Done " + d : d.Length == 0 ? "Done by " + n : "Done by " + n + ", " + d;
    }
}
