using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace SyneVan;

// Plain data holders for the boat-state document. BoatStateExport builds, serializes and
// applies them.

// Everything app-owned for one boat, in one document. Device-owned crew fields (bio, manual
// races, qualifications, contact link, passport details) are stripped before it is built.
public class BoatStateDto
{
    /// <summary>
    /// Set from DateTime.Now when the document is built, so it is the sending device's local time.
    /// </summary>
    public DateTime FetchedAt { get; set; }
    // True when every list was filled from this device's full data set.
    public bool ListsComplete { get; set; }
    /// <summary>
    /// Apply writes this with absentForcesDefault set, so settings it lacks go back to their
    /// defaults rather than keeping local values.
    /// </summary>
    public WatchSystemConfig Config { get; set; } = new();
    /// <summary>
    /// Apply merges these into the local directory by Id rather than replacing it.
    /// </summary>
    public List<CrewMember> AllCrew { get; set; } = new();
    /// <summary>
    /// Race crew whose ids are missing from AllCrew are still added to the directory on apply.
    /// </summary>
    public List<CrewMember> RaceCrew { get; set; } = new();
    public List<WatchShift> Schedule { get; set; } = new();
    public List<HelmStint> HelmLog { get; set; } = new();
    public List<SeasickSpell> SeasickLog { get; set; } = new();
    public List<Competitor> Competitors { get; set; } = new();
    public List<WatchSystemDefinition> CustomSystems { get; set; } = new();
    public List<SnagItem> Snags { get; set; } = new();
    public List<AlmanacEntry> Almanac { get; set; } = new();
    /// <summary>
    /// Read on apply only when ClassBandSets is empty.
    /// </summary>
    public List<ClassBand> ClassBands { get; set; } = new();
    /// <summary>
    /// When non-empty, this takes precedence over ClassBands on apply.
    /// </summary>
    public List<ClassBandSet> ClassBandSets { get; set; } = new();
    public List<RaceArchiveEntry> RaceArchive { get; set; } = new();
    public List<UpcomingRace> UpcomingRaces { get; set; } = new();
    public List<RaceJob> RaceJobs { get; set; } = new();
    public List<JobTemplate> JobTemplates { get; set; } = new();
    public List<MaintenanceItem> Maintenance { get; set; } = new();
    /// <summary>
    /// Replaced as a whole list on apply, with no per-item merge.
    /// </summary>
    public List<string> AlmanacTypes { get; set; } = new();
    public List<CrewAvailability> Availability { get; set; } = new();
    // The extra web links the skipper added on the Boat tab.
    public List<BoatExtraLink> ExtraLinks { get; set; } = new();
    // The suggested contacts; left empty on stripped copies.
    public List<SuggestedContact> SuggestedContacts { get; set; } = new();
    // The boat's invite secret, so a restored phone keeps the link its people were given.
    // Never put in crew-copy payloads (BuildCrewCopyJson does not carry it).
    public string InviteSecret { get; set; } = "";
    // When a crew phone asked for the boat's details. Empty = no outstanding request.
    public string DetailsRequestedAt { get; set; } = "";
    // Null on state from a boat that predates this object — ApplyBoatProfile leaves settings alone then.
    public BoatProfileDto? BoatProfile { get; set; }
    // The boat this state belongs to; restore rejects a mismatch. Guid.Empty on a file without
    // boat identity, which skips the check.
    public Guid BoatId { get; set; } = Guid.Empty;
}

// The boat's shared profile — what it is, how to find it and how its app is set up.
public class BoatProfileDto
{
    /// <summary>
    /// Also shown in the boat-mismatch message and returned by TryPeekBoat, so a blank name reads
    /// as "another boat".
    /// </summary>
    public string BoatName { get; set; } = "";
    public double OurBoatRating { get; set; }
    public HandicapType OurBoatRatingType { get; set; }
    public string BoatFlag { get; set; } = "";
    public string SailNumber { get; set; } = "";
    public string Mmsi { get; set; } = "";
    public string BoatClass { get; set; } = "";
    public string BoatType { get; set; } = "";
    public double BoatLengthMeters { get; set; }
    public double MastHeightMeters { get; set; }
    public string HomePort { get; set; } = "";
    public string Instagram { get; set; } = "";
    public string Facebook { get; set; } = "";
    public string Twitter { get; set; } = "";
    public string YouTube { get; set; } = "";
    public string Website { get; set; } = "";
    public string WhatsAppGroupLink { get; set; } = "";
    /// <summary>
    /// Because the initializer runs before deserializing, a profile without this field comes in as
    /// 24-hour, not false.
    /// </summary>
    public bool Use24HourClock { get; set; } = true;
    public bool UseFahrenheit { get; set; }
    public bool UseFeet { get; set; }
    public bool CrewSortBySurname { get; set; }
    // The boat owner's crew id (wire string); applied unless that ownership was released.
    public string OwnerCrewId { get; set; } = "";
}
