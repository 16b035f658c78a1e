/*
 * Pairs a system code with an optional start time; it counts as complete only when both are set.
 */
namespace SyneVan;

public class SystemChangeover
{
    public string SystemCode { get; set; } = "";
    public DateTime? StartsAt { get; set; }

    /// <summary>
    /// Computed from the other two properties, so JSON leaves it out.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsComplete => !string.IsNullOrWhiteSpace(SystemCode) && StartsAt.HasValue;
}
