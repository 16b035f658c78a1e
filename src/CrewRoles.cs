namespace SyneVan;

/// <summary>
/// The standard crew roles, plus the owner's own roles — the one place every
/// role needs its name from, rather than each listing its own copy which a
/// custom role would silently slip past.
///
/// Standard roles and custom roles are kept apart on purpose: a watch shows
/// allocation specialists (<see cref="WatchSpecialists"/> + custom) while the
/// crew list and the pre-race choice offers everyone going (<see cref="All"/> +
/// custom).
/// </summary>
public static class CrewRoles
{
    /// <summary>
    /// Names are cut to this length before the duplicate check, so two typed names that differ only
    /// after the 20th character count as the same role.
    /// </summary>
    public const int MaxCustomRoleLength = 20;

    /// <summary>
    /// Role names stored by earlier builds, mapped to the names used in
    /// <see cref="All"/>.
    /// </summary>
    private static readonly Dictionary<string, string> LegacyRoleRenames = new()
    {
        ["Helms"]         = "Helm",
        ["Bows"]          = "Bow",
        ["Watch Leaders"] = "Watch Leader",
        ["Crew Captain"]  = "Crew Boss",
    };

    /// <summary>Standard role names, as spelled in <see cref="All"/>.</summary>
    public const string Helm = "Helm", Bow = "Bow", WatchLeader = "Watch Leader",
        Skipper = "Skipper", CrewBoss = "Crew Boss";

    /// <summary>
    /// Roles a crew member can hold.
    /// </summary>
    public static readonly List<string> All = new()
    {
        "Helm", "Navigator", "Tactician", "Bow", "Trimmer", "Pit",
        "Watch Leader", "Skipper", "Crew Boss",
    };

    /// <summary>
    /// The standard roles a watch's specialist slots draw from.
    /// </summary>
    public static readonly List<string> WatchSpecialists = new()
    {
        "Watch Leader", "Helm", "Bow", "Trimmer",
    };

    /// <summary>The standard specialist roles plus the owner's own.</summary>
    public static List<string> SpecialistOptions(IEnumerable<string> custom)
        => Combine(WatchSpecialists, custom);

    /// <summary>The standard roles plus the owner's own — for the crew editor
    /// and the pre-race "who's going?" choice.</summary>
    public static List<string> AllOptions(IEnumerable<string> custom)
        => Combine(All, custom);

    private static List<string> Combine(List<string> baseRoles, IEnumerable<string> custom)
    {
        // Copies the base list so callers can't change All or WatchSpecialists. Standard roles
        // stay first, in their own order.
        var result = new List<string>(baseRoles);
        // A null custom list adds nothing.
        foreach (var role in custom ?? Enumerable.Empty<string>())
        {
            // A custom role that is blank after trimming is skipped. One that matches an earlier
            // role ignoring case is also skipped, and the first spelling is kept: a custom "helm"
            // never adds a second Helm.
            var name = Normalise(role);
            if (name.Length > 0 && !result.Contains(name, StringComparer.OrdinalIgnoreCase))
                result.Add(name);
        }
        return result;
    }

    /// <summary>
    /// A custom role's name, tidied — trimmed, and cut to <see cref="MaxCustomRoleLength"/>
    /// if someone typed more.
    /// </summary>
    public static string Normalise(string? role)
    {
        // A null role counts as "". For example, a 25-character name keeps only its first 20
        // characters.
        var name = (role ?? "").Trim();
        return name.Length <= MaxCustomRoleLength ? name : name[..MaxCustomRoleLength];
    }

    /// <summary>
    /// Brings crew saved under the old role names in line with
    /// <see cref="All"/> — their roles otherwise display fine but won't match a
    /// standard role anywhere.
    /// </summary>
    public static void MigrateRoles(IEnumerable<CrewMember> crew)
    {
        foreach (var c in crew)
        {
            // Roles are renamed in place. The match is case-sensitive, so only old names stored
            // with exactly this casing change, and any other role is left alone.
            if (c.Roles is null) continue;
            for (var i = 0; i < c.Roles.Count; i++)
                if (LegacyRoleRenames.TryGetValue(c.Roles[i], out var fresh))
                    c.Roles[i] = fresh;
        }
    }

    /// <summary>
    /// Why a typed custom role can't be added, or null if it's accepted.
    /// A name that's already a role on this boat — built in, or one the boat
    /// already has — can't be made a second, indistinguishable copy.
    /// </summary>
    public static string? RejectCustomRole(string typed, IEnumerable<string> existingCustom)
    {
        // The check runs on the name as it would be stored, so " Helm " and an over-long name are
        // compared after tidying.
        var name = Normalise(typed);
        if (name.Length == 0) return "Give the role a name first.";
        // This list covers both standard and existing custom roles, compared ignoring case.
        return AllOptions(existingCustom)
            .Any(r => string.Equals(r, name, StringComparison.OrdinalIgnoreCase))
            ? $"“{name}” is already a role on this boat." : null;
    }
}
