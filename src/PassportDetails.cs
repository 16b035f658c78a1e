namespace SyneVan;

/// <summary>
/// The passport group of a crew record: date of birth, nationality, passport number and expiry,
/// place of birth, and the PassportDetailsAt stamp of when they were last typed or arrived here.
/// </summary>
internal static class PassportDetails
{
    /// <summary>True when every field the manifest asks for is filled.</summary>
    internal static bool IsComplete(CrewMember member) =>
        member.DateOfBirth != default
        && !string.IsNullOrWhiteSpace(member.Nationality)
        && !string.IsNullOrWhiteSpace(member.PassportNumber)
        && member.PassportExpiry != default
        && !string.IsNullOrWhiteSpace(member.PlaceOfBirth);

    /// <summary>True when any passport field is filled.</summary>
    internal static bool HasAny(CrewMember member) =>
        member.DateOfBirth != default
        || !string.IsNullOrWhiteSpace(member.Nationality)
        || !string.IsNullOrWhiteSpace(member.PassportNumber)
        || member.PassportExpiry != default
        || !string.IsNullOrWhiteSpace(member.PlaceOfBirth);

    /// <summary>Stamps the details as typed on this device; a record with none keeps no stamp.</summary>
    internal static void MarkTyped(CrewMember member, DateTime now) =>
        member.PassportDetailsAt = HasAny(member) ? now : null;

    /// <summary>Stamps details that arrived from the member's phone; true when the stamp moved.</summary>
    internal static bool MarkArrived(CrewMember member, ProfileDetails body, DateTime now)
    {
        if (!body.HasPassportDetails || member.PassportDetailsAt == now) return false;
        member.PassportDetailsAt = now;
        return true;
    }

    /// <summary>Blanks the passport group and its stamp.</summary>
    internal static void Clear(CrewMember member)
    {
        member.DateOfBirth = default;
        member.Nationality = "";
        member.PassportNumber = "";
        member.PassportExpiry = default;
        member.PlaceOfBirth = "";
        member.PassportDetailsAt = null;
    }

    /// <summary>Copies the passport group of <paramref name="from"/> onto <paramref name="to"/>, blanks included.</summary>
    internal static void CopyFrom(CrewMember to, CrewMember from)
    {
        to.DateOfBirth = from.DateOfBirth;
        to.Nationality = from.Nationality;
        to.PassportNumber = from.PassportNumber;
        to.PassportExpiry = from.PassportExpiry;
        to.PlaceOfBirth = from.PlaceOfBirth;
        to.PassportDetailsAt = from.PassportDetailsAt;
    }

    /// <summary>Fills the passport fields <paramref name="incoming"/> leaves blank from <paramref name="local"/>.</summary>
    internal static void FillMissingFrom(CrewMember incoming, CrewMember local)
    {
        if (incoming.DateOfBirth == default) incoming.DateOfBirth = local.DateOfBirth;
        if (string.IsNullOrWhiteSpace(incoming.Nationality)) incoming.Nationality = local.Nationality;
        if (string.IsNullOrWhiteSpace(incoming.PassportNumber)) incoming.PassportNumber = local.PassportNumber;
        if (incoming.PassportExpiry == default) incoming.PassportExpiry = local.PassportExpiry;
        if (string.IsNullOrWhiteSpace(incoming.PlaceOfBirth)) incoming.PlaceOfBirth = local.PlaceOfBirth;
        incoming.PassportDetailsAt ??= local.PassportDetailsAt;
    }
}
