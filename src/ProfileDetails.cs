/*
 * Holds a crew member's contact, emergency-contact and passport details as a block of strings that
 * System.Text.Json can read and write. From copies a CrewMember into it, and ApplyTo writes it
 * back. Text fields pass through Clip, so they are trimmed and capped at MaxFieldLength. The two
 * dates travel as yyyy-MM-dd text, and FormatDate and TryParseDate both treat anything outside
 * EarliestDate to LatestDate as not set. ApplyTo skips blank incoming fields, so it can add or
 * replace values but never clear them. WithoutPassportSet and HasPassportDetails split the fields
 * into a contact group and a passport group.
 */
using System.Globalization;
using System.Text.Json.Serialization;

namespace SyneVan;

/// <summary>
/// Contact, emergency and passport details on your own crew profile.
/// </summary>
internal sealed class ProfileDetails
{
    // Longest value a field keeps.
    internal const int MaxFieldLength = 200;

    // Dates outside this range are treated as not set.
    static readonly DateTime EarliestDate = new(1850, 1, 1);
    /// <summary>
    /// Both bounds are compared against midnight. A parsed date on LatestDate itself passes, but a
    /// DateTime later that same day is treated as out of range by FormatDate.
    /// </summary>
    static readonly DateTime LatestDate = new(2200, 12, 31);

    /// <summary>Phone number.</summary>
    [JsonPropertyName("phone")]
    public string Phone { get; set; } = "";

    /// <summary>Email address.</summary>
    [JsonPropertyName("email")]
    public string Email { get; set; } = "";

    // ICE: in case of emergency.

    /// <summary>ICE — who to call.</summary>
    [JsonPropertyName("iceName")]
    public string IceName { get; set; } = "";

    /// <summary>ICE — their relationship to you.</summary>
    [JsonPropertyName("iceRelationship")]
    public string IceRelationship { get; set; } = "";

    /// <summary>ICE — their phone.</summary>
    [JsonPropertyName("icePhone")]
    public string IcePhone { get; set; } = "";

    /// <summary>Date of birth, ISO.</summary>
    [JsonPropertyName("dateOfBirth")]
    public string DateOfBirth { get; set; } = "";

    /// <summary>Nationality, free text.</summary>
    [JsonPropertyName("nationality")]
    public string Nationality { get; set; } = "";

    /// <summary>Passport number, free text.</summary>
    [JsonPropertyName("passportNumber")]
    public string PassportNumber { get; set; } = "";

    /// <summary>Passport expiry, ISO.</summary>
    [JsonPropertyName("passportExpiry")]
    public string PassportExpiry { get; set; } = "";

    /// <summary>Place of birth, free text.</summary>
    [JsonPropertyName("placeOfBirth")]
    public string PlaceOfBirth { get; set; } = "";

    // For System.Text.Json.
    public ProfileDetails() { }

    /// <summary>What's currently on the profile, for the entry boxes.</summary>
    internal static ProfileDetails From(CrewMember me) => new()
    {
        Phone = Clip(me.Phone),
        Email = Clip(me.Email),
        IceName = Clip(me.EmergencyContactName),
        IceRelationship = Clip(me.EmergencyContactRelationship),
        IcePhone = Clip(me.EmergencyContactPhone),
        DateOfBirth = FormatDate(me.DateOfBirth),
        Nationality = Clip(me.Nationality),
        PassportNumber = Clip(me.PassportNumber),
        PassportExpiry = FormatDate(me.PassportExpiry),
        PlaceOfBirth = Clip(me.PlaceOfBirth),
    };

    /// <summary>Writes the non-empty fields onto the profile; true iff anything moved.</summary>
    internal bool ApplyTo(CrewMember member)
    {
        // Uses |= rather than || so every field is written. With short-circuiting, evaluation
        // would stop at the first change and the later fields would be left unwritten.
        bool changed = false;
        changed |= Take(Phone, member.Phone, v => member.Phone = v);
        changed |= Take(Email, member.Email, v => member.Email = v);
        changed |= Take(IceName, member.EmergencyContactName, v => member.EmergencyContactName = v);
        changed |= Take(IceRelationship, member.EmergencyContactRelationship, v => member.EmergencyContactRelationship = v);
        changed |= Take(IcePhone, member.EmergencyContactPhone, v => member.EmergencyContactPhone = v);
        changed |= TakeDate(DateOfBirth, member.DateOfBirth, v => member.DateOfBirth = v);
        changed |= Take(Nationality, member.Nationality, v => member.Nationality = v);
        changed |= Take(PassportNumber, member.PassportNumber, v => member.PassportNumber = v);
        changed |= TakeDate(PassportExpiry, member.PassportExpiry, v => member.PassportExpiry = v);
        changed |= Take(PlaceOfBirth, member.PlaceOfBirth, v => member.PlaceOfBirth = v);
        return changed;
    }

    /// <summary>
    /// Returns false and writes nothing when the clipped value is empty or equals the current one.
    /// The current value is not clipped first, so a stored "abc " against an incoming "abc" is
    /// rewritten and counts as a change.
    /// </summary>
    static bool Take(string incoming, string current, Action<string> set)
    {
        var value = Clip(incoming);
        if (value.Length == 0 || value == current) return false;
        set(value);
        return true;
    }

    /// <summary>
    /// Text that doesn't parse or is out of range leaves the stored date alone. Comparing with
    /// current.Date means a stored time of day is not treated as a difference.
    /// </summary>
    static bool TakeDate(string incoming, DateTime current, Action<DateTime> set)
    {
        if (!TryParseDate(incoming, out var d) || d == current.Date) return false;
        set(d);
        return true;
    }

    // Trimmed and capped at MaxFieldLength.
    internal static string Clip(string? value)
    {
        var t = (value ?? "").Trim();
        // The cut is followed by TrimEnd. If character 200 of a 250-character value is a space,
        // the result has 199 characters.
        return t.Length > MaxFieldLength ? t[..MaxFieldLength].TrimEnd() : t;
    }

    /// <summary>
    /// Out-of-range dates give an empty string. This includes default(DateTime), which falls in
    /// year 1, so a profile with no date set shows an empty box.
    /// </summary>
    internal static string FormatDate(DateTime date) =>
        (date < EarliestDate || date > LatestDate) ? "" : date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Only exact yyyy-MM-dd input is accepted after trimming, with invariant culture. A
    /// single-digit month or day, or any added time, fails.
    /// </summary>
    internal static bool TryParseDate(string? text, out DateTime date)
    {
        // The out parameter must be assigned on every return path, so it starts as default and
        // stays that way on each false return.
        date = default;
        if (string.IsNullOrWhiteSpace(text)) return false;
        if (!DateTime.TryParseExact(text.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            || d < EarliestDate || d > LatestDate) return false;
        date = d.Date;
        return true;
    }

    /// <summary>
    /// Whitespace-only fields count as empty here, which matches Take, since it also ignores values
    /// that are blank after trimming.
    /// </summary>
    [JsonIgnore]
    internal bool IsEmpty => string.IsNullOrWhiteSpace(Phone) && string.IsNullOrWhiteSpace(Email)
        && string.IsNullOrWhiteSpace(IceName) && string.IsNullOrWhiteSpace(IceRelationship) && string.IsNullOrWhiteSpace(IcePhone)
        && string.IsNullOrWhiteSpace(DateOfBirth) && string.IsNullOrWhiteSpace(Nationality)
        && string.IsNullOrWhiteSpace(PassportNumber) && string.IsNullOrWhiteSpace(PassportExpiry) && string.IsNullOrWhiteSpace(PlaceOfBirth);

    /// <summary>The same block with the passport group blanked.</summary>
    internal ProfileDetails WithoutPassportSet() => new()
    {
        Phone = Phone, Email = Email,
        IceName = IceName, IceRelationship = IceRelationship, IcePhone = IcePhone,
    };

    /// <summary>Whether any passport-group field is filled in.</summary>
    [JsonIgnore]
    internal bool HasPassportDetails =>
        !string.IsNullOrWhiteSpace(DateOfBirth) || !string.IsNullOrWhiteSpace(Nationality)
        || !string.IsNullOrWhiteSpace(PassportNumber) || !string.IsNullOrWhiteSpace(PassportExpiry)
        || !string.IsNullOrWhiteSpace(PlaceOfBirth);
}
