/*
 * Holds one service-tracked item with an identity, notes and an optional last-service date, and
 * builds a starting list of named items.
 */
namespace SyneVan;

using System.Text.Json.Serialization;

public class MaintenanceItem
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public string Notes { get; set; } = "";
    public DateTime? LastServiced { get; set; }
    public DateTime Created { get; set; } = DateTime.Now;

    /// <summary>
    /// Derived from LastServiced and left out of JSON; the date shows as day, short month name and
    /// four-digit year.
    /// </summary>
    [JsonIgnore]
    public string LastServicedLabel => LastServiced.HasValue
        ? $"Last serviced {LastServiced.Value:d MMM yyyy}"
        : "Never logged";

    /// <summary>
    /// Each call makes new items, so every call gives fresh Ids and Created times.
    /// </summary>
    public static List<MaintenanceItem> Defaults() => new List<string>
    {
        "Life raft", "Lifejackets", "Flares", "EPIRB",
        "Fire extinguishers", "Main winches", "Jib winches",
        "Jammers", "Traveller", "Standing rigging", "Running rigging",
        "Steering system", "Sea cocks", "Engine", "Keel bolts",
        "Cooker", "Loo",
    }.Select(name => new MaintenanceItem { Name = name }).ToList();
}
