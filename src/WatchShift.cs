/*
 * Holds one watch's time span and its crew; the id lists are what JSON saves, while the matching
 * member lists are skipped.
 */
using System.Text.Json.Serialization;

namespace SyneVan;

public class WatchShift
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public DateTime StartTime { get; set; }
    public DateTime EndTime { get; set; }
    public List<Guid> AssignedCrewIds { get; set; } = new();

    /// <summary>
    /// Skipped by JSON, so after loading it holds only its empty default.
    /// </summary>
    [JsonIgnore]
    public List<CrewMember> AssignedCrew { get; set; } = new();

    /// On call for this watch - standing by, not on duty.
    public List<Guid> StandbyCrewIds { get; set; } = new();

    [JsonIgnore]
    public List<CrewMember> StandbyCrew { get; set; } = new();

    /// <summary>
    /// Unlike the other lists, this has no initializer and stays null unless set.
    /// </summary>
    public List<Guid> PlannedCrewIds { get; set; }

    public List<Guid> PlannedStandbyIds { get; set; }
}
