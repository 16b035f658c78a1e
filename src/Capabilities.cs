namespace SyneVan;

/// <summary>
/// What this device is allowed to do in the crew's shared system, worked out in one place rather than
/// at each gate.
///
/// Every gate used to be the same answer asked four slightly different ways: <c>IsBoatOwner</c> or
/// <c>IsAdminDevice</c>. The duties below are not the same as each other, which is the whole reason a
/// capability is named for what it does rather than for the device carrying it.
/// </summary>
public static class Capabilities
{
    /// <summary>
    /// True only on the device whose crew identity is recorded as the boat's owner.
    /// </summary>
    private static bool IsBoatOwner
    {
        // Both identities must be known. Two unknowns never count as a match.
        get
        {
            Guid? me = AppSettings.MyCrewId;
            Guid? owner = AppSettings.BoatOwnerCrewId;
            return me != null && owner != null && owner == me;
        }
    }

    /// <summary>The boat admin list as this device knows it, regardless of which device minted the list.</summary>
    private static bool IsBoatAdminByRoster
    {
        get
        {
            Guid? me = AppSettings.MyCrewId;
            // The roster is loaded again on every read. An identity not on the roster is not an
            // admin.
            return me != null && FileManager.LoadAllKnownCrew().FirstOrDefault(c => c.Id == me.Value)?.IsBoatAdmin == true;
        }
    }

    /// <summary>
    /// Once a boat has a roster, the roster is the authority: a device holding the long-lived admin
    /// pairing token but listed as a plain crew member gets the crew's view, not the admin's. Older
    /// boats with no roster yet keep the original rule, where the pairing token alone is definitive.
    /// </summary>
    public static bool BoatRosterDecidesAuthority => AppSettings.BoatOwnerCrewId != null && AppSettings.MyCrewId != null;

    /// <summary>
    /// The pairing token counts only while there is no roster. Once the owner and this phone's
    /// identity are both known, only the owner or a roster admin has authority.
    /// </summary>
    private static bool HasBoatAuthority
        => IsBoatOwner || IsBoatAdminByRoster || (!BoatRosterDecidesAuthority && AppSettings.IsAdminDevice);

    /// <summary>Adding and removing boat admins, which may name another device.</summary>
    public static bool CanManageBoatAdmins => HasBoatAuthority || (AppSettings.BoatOwnerCrewId == null && CanEditRaceSetup);

    /// <summary>Handing the owner's authority to another boat admin.</summary>
    public static bool CanTransferBoatOwnership => IsBoatOwner || (AppSettings.BoatOwnerCrewId == null && CanEditRaceSetup);

    /// <summary>The boat's name and the photograph of it.</summary>
    public static bool CanEditBoatIdentity => HasBoatAuthority;

    /// <summary>Starting or stopping the host endpoint on this phone.</summary>
    public static bool CanHostBoatServer => true;

    /// <summary>Following another phone's host endpoint: any device that is not an admin, or an admin while another admin is on the roster.</summary>
    public static bool CanFollowBoatServer => !IsBoatOwner && !IsBoatAdminByRoster || AnotherAdminOnRoster;

    /// <summary>Whether this phone is on the boat's admin list (the owner counts too), the device half of the sync authority rule.</summary>
    public static bool SyncsAsAdmin => IsBoatOwner || IsBoatAdminByRoster;

    /// <summary>
    /// Whether online sync may stay on. On a boat whose roster exists, only a device on the admin list
    /// keeps it; boats with no roster yet keep the legacy setup path, where pairing is definitive.
    /// </summary>
    public static bool CanRunBoatOnline => !BoatRosterDecidesAuthority || SyncsAsAdmin;

    /// <summary>True when another boat admin is registered, even if this device is also one.</summary>
    public static bool HasOtherAdmins => AnotherAdminOnRoster;

    private static bool AnotherAdminOnRoster
    {
        get
        {
            Guid? me = AppSettings.MyCrewId;
            Guid? owner = AppSettings.BoatOwnerCrewId;
            // An owner other than this phone counts as another admin even if missing from the
            // roster.
            if (owner is { } o && o != me) return true;
            return FileManager.LoadAllKnownCrew().Any(c => c.IsBoatAdmin && c.Id != me);
        }
    }

    /// <summary>
    /// True on every device that received a setup bundle rather than hosting. Such a device is
    /// a mirror: it trusts the server's picture and must never push a change the host did not see.
    /// </summary>
    public static bool MirrorsAnotherDevicesBoat => AppSettings.IsCrewClientDevice;

    /// <summary>
    /// Originating a boat-state write from this device. Distinct from
    /// <see cref="CanEditRaceSetup"/>, which means "may this device *author* the boat's settings".
    /// </summary>
    public static bool CanShareBoatState => HasBoatAuthority;

    /// <summary>
    /// Can author the boat's setup. With the boat roster known, this is only the device whose
    /// identity is on the list as an admin (or who is classed as the owner). Before a roster exists,
    /// legacy behaviour still lets any non-mirror device through so nothing un-syncs.
    /// Everyone else still sees the same pages with controls locked, so they can learn the system.
    /// </summary>
    public static bool CanEditRaceSetup => !BoatRosterDecidesAuthority && !AppSettings.IsCrewClientDevice || HasBoatAuthority;

    /// <summary>Entering a page whose controls live on the menu. A locked page shows state only.</summary>
    public static bool CanOpenAdminPages => CanEditRaceSetup;

    /// <summary>
    /// Actually editing buoys on the chart, either by pressing on the drawing or by typing a position into
    /// the list: needs both the right to the editor and the editor switched on.
    /// </summary>
    public static bool CanEditChart => CanUseChartEditorMode && AppSettings.ChartEditorMode;

    /// <summary>
    /// Turning the chart editor on at all. Pressing on the chart otherwise moves the view, so a crew could
    /// clear every buoy with their fingers, and what it rewrites is the chart every crew syncs.
    /// </summary>
    public static bool CanUseChartEditorMode => HasBoatAuthority;

    /// <summary>The helm distance warning lives with the start line; a non-admin device's value is overwritten on the next sync.</summary>
    public static bool CanEditHelmWarningThreshold => CanEditRaceSetup;

    /// <summary>Which groups each crew chat tile opens is the crew system's own setup now, not one device's.</summary>
    public static bool CanEditCrewChatLinks => HasBoatAuthority;

    /// <summary>Inviting crew to join the boat group as crew members (add-only; removing stays admin-only).</summary>
    public static bool CanInviteCrew => HasBoatAuthority;

    /// <summary>
    /// Issuing a boat invite. Granted to the same devices that may author the boat's setup.
    /// </summary>
    public static bool CanIssueBoatInvite => CanEditRaceSetup;

    /// <summary>
    /// Reading the crew manifest: names, device kinds, where a signed-in member's profile lives. Granted
    /// to the same devices that may issue invites.
    /// </summary>
    public static bool CanSeeCrewManifest => CanEditRaceSetup;

    /// <summary>
    /// Acting as a boat admin on watch needs the same authority as editing the boat's identity.
    /// </summary>
    public static bool CanActAsBoatAdminOnWatch => HasBoatAuthority;

    /// <summary>Personal pre-race jobs: GPS, weather and helm thresholds. Not gated sharing.</summary>
    public static bool CanRunPreRaceJobs => true;

    /// <summary>Changing the device's own profile. Sharing it goes through <see cref="CanShareBoatState"/>.</summary>
    public static bool CanEditOwnDetails => true;
}
