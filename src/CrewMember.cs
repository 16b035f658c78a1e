using System.Text.Json.Serialization;

namespace SyneVan;

public class CrewMember
{
    public Guid Id { get; set; } = Guid.NewGuid();
    // Link to the member this crew entry was made for.
    public Guid? ContactId { get; set; }
    /// True when this record represents the boat's admin.
    public bool IsBoatAdmin { get; set; }
    // Person this entry is claimed by on this device. Null before the first claim.
    public Guid? PersonId { get; set; }
    /// <summary>
    /// Paired with PersonId and set when the claim is made. It is null while PersonId is null.
    /// </summary>
    public DateTime? PersonClaimedAt { get; set; }
    public string Name { get; set; } = "";
    public string Surname { get; set; } = "";
    public bool IsAvailable { get; set; } = true;
    /// In the rotation: gets watches. Out of it = standby: part of the boat,
    /// but on call rather than rostered.
    public bool InWatch { get; set; } = true;
    public List<string> Roles { get; set; } = new();

    // ID Docs Information
    public DateTime DateOfBirth { get; set; }

    [JsonIgnore]
    public string RolesString => Roles is null ? "" : string.Join(", ", Roles);

    [JsonIgnore]
    public string DisplayName => string.IsNullOrWhiteSpace(Surname) ? Name : (Name + " " + Surname).Trim();

    // ID Docs
    public string Nationality { get; set; } = "";
    public string PassportNumber { get; set; } = "";
    public DateTime PassportExpiry { get; set; }
    // When the passport fields were last reviewed or saved on this device.
    // Null means never recorded.
    public DateTime? PassportDetailsAt { get; set; }

    /// Place of birth, as on the passport's data page.
    public string PlaceOfBirth { get; set; } = "";

    /// True when every field of the passport-facing profile is filled.
    [JsonIgnore]
    public bool IsIdDocsComplete =>
        !string.IsNullOrWhiteSpace(Phone)
        && !string.IsNullOrWhiteSpace(EmergencyContactName)
        && !string.IsNullOrWhiteSpace(EmergencyContactRelationship)
        && !string.IsNullOrWhiteSpace(EmergencyContactPhone)
        && DateOfBirth != default
        && !string.IsNullOrWhiteSpace(Nationality)
        && !string.IsNullOrWhiteSpace(PassportNumber)
        && PassportExpiry != default
        && !string.IsNullOrWhiteSpace(PlaceOfBirth);

    // Contact Information
    public string Phone { get; set; } = "";
    public string Email { get; set; } = "";
    public string EmergencyContactName { get; set; } = "";
    public string EmergencyContactRelationship { get; set; } = "";
    public string EmergencyContactPhone { get; set; } = "";

    // Watch Bill Settings
    public string StartingPosition { get; set; } = "";

    public List<ReminderRule> Reminders { get; set; } = new();
    /// <summary>
    /// Minutes before a watch starts to wake this person. Defaults to 12.
    /// </summary>
    public int WakeUpLeadMinutes { get; set; } = DefaultWakeUpLeadMinutes;
    public const int DefaultWakeUpLeadMinutes = 12;
    /// <summary>
    /// WatchType is compared against the constants below. The empty string is a separate value from
    /// WatchTypeNone.
    /// </summary>
    public string WatchType { get; set; } = "";
    public const string WatchTypeNone = "None";
    public const string WatchTypeGarmin = "Garmin";

    /// Free text about the crew member.
    public string Bio { get; set; } = "";

    public List<ManualRace> ManualRaces { get; set; } = new();

    /// Ids of the boat's archived races this crew member has hidden from
    /// their own pages.
    public List<Guid> HiddenArchiveRaceIds { get; set; } = new();

    public List<string> Qualifications { get; set; } = new();
}
