namespace SyneVan;

/// <summary>
/// Moves the phone between boats, so more than one boat can be run without reinstalling the app.
///
/// Every boat-keyed table in SQLite is partitioned by the active boat's scope, and that scope is
/// read from Preferences, so rewriting <see cref="AppSettings.BoatId"/> re-points every read and
/// write at once. A "switch" is therefore never a bare Preferences write: every place that changes
/// the active boat goes through here. That means stashing the standing of the boat being left,
/// moving the identity, recalling the incoming boat's standing, reloading the caches from the new
/// scope, writing the offline copy, and bringing <see cref="PersonStore"/> (the scope-deaf crew
/// overlay) along.
///
/// Per-device boat settings (<see cref="AppSettings.MyCrewId"/>, <see cref="AppSettings.IsAdminDevice"/>,
/// <see cref="AppSettings.BoatServerUrl"/>, the invite token and the claim state) are stashed for the
/// outgoing boat and recalled for the incoming one (<see cref="RememberFor"/> / <see cref="RecallFor"/>),
/// under per-boat keys, so they survive the boat being switched away from.
///
/// Brand-new boats are the exception, deliberately: creating one means this phone is the device
/// that set it up and runs it, so it inherits that standing instead of recalling a blank one.
///
/// Switching BACK restores the boat as it was, which is what lets two boats be tested on one phone
/// without reinstalling.
/// </summary>
internal static class BoatSwitcher
{
    /// <summary>
    /// A one-line reason the device's boat database is missing, or null when switching is safe.
    ///
    /// EVERY switch must call this — crew join, the boat-changer and creating a boat are separate
    /// code paths. Without the database every row would be read from, and written to, the
    /// STARTING boat's scope under the new name. Refusing up front means the user is told, in the
    /// app, that the database is unavailable, rather than ending up on a second boat that is
    /// really the first.
    /// </summary>
    internal static string Unavailable()
    {
        if (!LocalStore.IsAvailable)
        {
            return "The local database isn't available on this device, so switching boats would leave "
                + "both boats reading the same data. Restart the app and try again — if it keeps happening, "
                + "Settings ▸ Sharing now shows the actual error under LAST ERROR.";
        }
        return null;
    }

    /// <summary>How many boats this device knows about — 0 when the database is unavailable.</summary>
    internal static int CountKnownBoats()
    {
        return BoatStore.TryListBoats(out var rows) ? rows.Count : 0;
    }

    /// <summary>Fails when the database is unavailable, so the caller shows its own message and
    /// no switch happens against data that was never read.</summary>
    internal static bool TryList(out List<KnownBoat> boats)
    {
        boats = new List<KnownBoat>();
        if (Unavailable() != null) return false;

        var current = AppSettings.EnsureBoatId();
        if (!BoatStore.TryListBoats(out var rows)) return false;

        var list = rows.Select(r => new KnownBoat(r.Item1, r.Item2.Name,
               r.Item2.SailNumber, r.Item2.Class, r.Item1 == current)).ToList();

        // The active boat is always listed — its row might not exist yet (a blank placeholder
        // keeps its identity until the user writes their first real boat setting).
        if (!list.Any(b => b.IsCurrent))
        {
            var here = BoatStore.Current;
            list.Add(new KnownBoat(current, here.Name, here.SailNumber, here.Class, true));
        }
        // Ordered by DisplayName, so unnamed boats sort together as "Your boat".
        boats = list.OrderBy(b => b.DisplayName, StringComparer.CurrentCultureIgnoreCase).ToList();
        return true;
    }

    /// <summary>Switch to an existing boat this device already has data for. No-op when it is current.</summary>
    internal static Task<Result> SwitchToAsync(Guid target)
    {
        // Only compares with the stored BoatId; a null BoatId never matches, so a placeholder
        // device always goes through ApplyAsync.
        if (target == AppSettings.BoatId) return Task.FromResult(Result.Success());
        return ApplyAsync(target: target, newBoatName: null);
    }

    /// <summary>
    /// Create a brand-new boat and switch to it — the old boat's crew rows are no longer wired
    /// in, so nothing carries over (the people roster still does, via PersonStore).
    /// </summary>
    internal static Task<Result> CreateAndSwitchAsync(string name)
    {
        // A new Guid can never be held already, so ApplyAsync always takes the fresh-boat path; a
        // null name becomes "" so it stays non-null.
        return ApplyAsync(target: Guid.NewGuid(), newBoatName: name ?? "");
    }

    /// <summary>
    /// Join a boat using the invite a BOAT SERVER handed over.
    ///
    /// This is NOT <see cref="SwitchToAsync"/> with one extra field, because it changes what
    /// counts as this boat's own: the crew identity, admin flag, token and key come from the
    /// invite, while what this phone already knew about the boat (its server address, sync mark,
    /// an admin flag already held on it) is only kept when the boat was already on this device.
    /// A boat this phone does not hold yet is created under the invite's boat name.
    /// </summary>
    internal static Task<Result> JoinAsync(BoatInvite invite)
    {
        return ApplyAsync(target: invite.BoatId,
            newBoatName: HoldsBoat(invite.BoatId) ? null : (invite.BoatName ?? ""),
            invite: invite);
    }

    private static async Task<Result> ApplyAsync(Guid target, string newBoatName, BoatInvite invite = null)
    {
        if (Unavailable() is string unavailable) return Result.Fail(unavailable);

        // Decided BEFORE anything changes, because switch-then-check would compare the new
        // boat to itself. A device that was never given a boat still holds the placeholder the
        // settings service invents on first read — identity only, nothing written for it —
        // and switching away from THAT must not leave a ghost entry behind for every device
        // that ever starts fresh.
        var leavingUntouchedPlaceholder = LeavingBoatIsBlankPlaceholder();

        // Reading BoatId before EnsureBoatId lets a device with no stored boat be treated as a
        // placeholder; this call then fixes the placeholder's id so blankPlaceholder can capture
        // it, and touching BoatStore.Current loads its settings before anything moves.
        AppSettings.EnsureBoatId();
        Guid? blankPlaceholder = leavingUntouchedPlaceholder ? AppSettings.BoatId : null;
        _ = BoatStore.Current;

        // A null newBoatName means "existing boat"; this check comes before the server is stopped
        // or any standing is stashed, so a refusal changes nothing.
        if (newBoatName == null && !HoldsBoat(target))
        {
            return Result.Fail("That boat's settings aren't on this device any more.");
        }

        // A server still running would go on answering for the boat being left while the
        // app reads the new one. Stop it, and say so.
        bool wasHosting = BoatServer.IsRunning;
        // The server is stopped before the identity moves, so it never serves the new boat's data
        // under the old link.
        if (wasHosting) BoatServer.Stop();

        // Remember the standing of the boat being left … (the old identity is still in
        // effect here, so this reads that boat's own values).
        if (AppSettings.BoatId is Guid leaving) RememberFor(leaving);
        // The shared roster is captured while the old scope is still active, then restored onto
        // the new scope below.
        PersonStore.Capture(FileManager.LoadAllKnownCrew());

        AppSettings.MoveToBoat(target);

        // … and take up the boat being switched to — or, for a new boat, own it.
        if (invite != null) AdoptInvite(invite, freshBoat: newBoatName != null);
        else RecallFor(target, freshBoat: newBoatName != null);

        // Boat settings and the caches live in memory and are filled from the saved rows.
        // Reload them from the scope just moved to, then rewrite the offline copy.
        bool mirrored = true;
        try
        {
            // A new boat has no saved rows to load, so the caches are reset under the given name;
            // an existing boat is loaded by touching Current.
            if (newBoatName != null) BoatStore.ResetForNewBoat(newBoatName); // new boat: fresh caches …
            else _ = BoatStore.Current;                                      // … else load the scope we moved to

            WatchSystemConfig.MirrorCurrentRaceToBlob();

            mirrored = FileManager.ExportAllFromStore();
        }
        catch { mirrored = false; }

        // Runs after the caches are reloaded so the crew row lands in the invited boat's scope and
        // is not wiped by ResetForNewBoat.
        if (invite != null) SeedInvitedRow(invite);

        // People are ONE roster shared by every boat. Restore from the cache the capture
        // above just filled rather than re-reading it.
        PersonStore.RestoreOntoCurrentBoat(force: true);

        // A boat this device CREATED starts owned by this device.
        if (newBoatName != null && invite == null && AppSettings.MyCrewId is Guid mine)
            AppSettings.BoatOwnerCrewId = mine;

        // Carry a pending ownership release along to the boat now open.
        OwnershipRelease.ApplyPending();

        // The empty placeholder this switch left behind is dropped rather than listed as a boat.
        if (blankPlaceholder is Guid blank && blank != target)
            DropBlankPlaceholder(blank);

        // Alerts are scheduled per boat — without this a device keeps the previous boat's
        // alerts until its app is fully closed.
        try { await WatchNotifications.RearmFromDiskAsync(); } catch { }

        var notes = new List<string>();
        if (!mirrored)
            notes.Add("The offline backup copy could not be rewritten — the app is reading the right boat, but check the device has free space.");
        if (wasHosting)
            notes.Add("Sharing the boat dashboard has been switched off, so the link the crew had has stopped working. Turn sharing back on from Settings when you want it.");
        // Warnings still count as success; the switch itself finished, so callers show the message
        // and do not roll back.
        return notes.Count == 0 ? Result.Success()
            : Result.Success(string.Join("\n\n", notes));
    }

    /// <summary>
    /// The boat being switched away from is a brand-new placeholder with nothing in it — no
    /// stored identity, no name, no crew beyond this device's own, no current race, upcoming
    /// races, archive, competitors or snags. Checked BEFORE the switch, because by the time
    /// anything else runs the switch has already moved on to the new boat.
    /// </summary>
    private static bool LeavingBoatIsBlankPlaceholder()
    {
        try
        {
            // Read straight from the CURRENT — not-yet-switched — boat.
            if (AppSettings.BoatId.HasValue) return false;
            var settings = BoatStore.Current;
            if (!string.IsNullOrWhiteSpace(settings.Name)
                || !string.IsNullOrWhiteSpace(settings.SailNumber)
                || !string.IsNullOrWhiteSpace(settings.Class)) return false;

            var crew = FileManager.LoadAllKnownCrew();
            var me = AppSettings.MyCrewId;
            if (crew.Count > 1)
                return false;
            // A single crew row counts as blank only when it is this device's own identity; anyone
            // else's row means the boat has been used.
            if (crew.Count == 1 && !(me.HasValue && crew[0].Id == me.Value))
                return false;

            if (WatchSystemConfig.LoadFromPreferences().HasCurrentRace(FileManager.LoadRaceCrew().Count, FileManager.LoadSchedule().Count > 0)) return false;

            return FileManager.LoadUpcomingRaces().Count == 0
                && FileManager.LoadRaceArchive().Count == 0
                && FileManager.LoadCompetitors().Count == 0
                && FileManager.LoadSnags().Count == 0;
        }
        catch { return false; }
    }

    /// <summary>
    /// Removes the empty starting boat's rows and whatever Preferences were stashed for it —
    /// see <see cref="LocalStore.DeleteBoatScope"/> for what stays behind.
    /// </summary>
    private static void DropBlankPlaceholder(Guid id)
    {
        try
        {
            // Stashed Preferences are removed only after the rows have been deleted; if the delete
            // fails, both stay, so the boat and its standing stay together.
            if (!LocalStore.DeleteBoatScope(id)) return;
            foreach (var name in StashedStanding)
                Preferences.Remove(Key(id, name));
        }
        catch (Exception ex)
        {
            CrashLog.Record("Boat switch (dropping the empty starting boat)", ex);
        }
    }

    /// <summary>Does this device have particulars saved for the boat?</summary>
    internal static bool HoldsBoat(Guid id)
    {
        return BoatStore.TryListBoats(out var rows) && rows.Any(r => r.Item1 == id);
    }

    /// <summary>
    /// Delete a boat this device no longer sails. Refuses the boat that is open; the caller must
    /// have switched away first, for the same reason as every switch: the caches hold this boat's data.
    /// </summary>
    internal static Result DeleteBoat(Guid target)
    {
        if (Unavailable() is string unavailable) return Result.Fail(unavailable);
        if (target == AppSettings.BoatId)
        {
            return Result.Fail("This is the boat you're currently on — switch to another boat first, then come back and delete this one.");
        }
        if (!HoldsBoat(target)) return Result.Fail("That boat isn't on this device.");

        // Decided BEFORE anything is deleted, while the boat's standing can still be read.
        bool mayTakeDown = CloudSync.MayTakeDown(target);

        // If the database delete fails, it returns before any Preferences, merge or sync state is
        // touched, so a failed delete leaves the boat whole.
        if (!LocalStore.DeleteBoatScope(target)) return Result.Fail(
            "The local database couldn't be updated, so nothing was deleted. Restart the app and try again — if it keeps happening, Settings ▸ Sharing now shows the actual error under LAST ERROR.");

        foreach (var name in StashedStanding)
            Preferences.Remove(Key(target, name));

        // What this phone merged in from other copies of the boat is forgotten for the same boat.
        BoatMergeService.ForgetBoat(target);

        // A boat this device may take down comes off the server too, before CloudSync forgets
        // where that server was.
        if (mayTakeDown) CloudSync.DeleteOnlineCopyAsync(target);

        // Forget comes after DeleteOnlineCopyAsync is started, so the online delete still knows
        // the server; the task isn't awaited, so its outcome doesn't change this Result.
        CloudSync.Forget(target);

        WalletService.RemoveAsync(target);

        return Result.Success();
    }


    /// --------------------------------------------------------------- per-boat memory

    // A switch points the database at a different boat; these keep every device setting
    // (crew identity, admin, boat server, sync mark, invite, claim) per boat as well.
    //
    // Keyed by the boat so it survives the boat being switched AWAY FROM.

    /// <summary>Boat-keyed so one boat's standing never follows the phone onto another boat.</summary>
    private static readonly string[] StashedStanding =
    {
        "MyCrewId",
        "IsAdminDevice",
        "BoatServerUrl",
        "LastSyncedAt",
        "MyInviteToken",
        "MyInviteKey",
        "MyClaimVerifiedAt",
        "MyClaimRejectedReason"
    };

    /// <summary>The crew id stashed for a boat, or null when none is.</summary>
    internal static Guid? CrewIdFor(Guid boatId)
        => Guid.TryParse(Preferences.Get(Key(boatId, "MyCrewId"), ""), out var id) ? id : null;

    /// <summary>
    /// Returns "" when nothing is stashed for that boat and name.
    /// </summary>
    internal static string StashedFor(Guid boatId, string name) => Preferences.Get(Key(boatId, name), "");

    /// <summary>
    /// Example: name "MyCrewId" and boat g give "MyCrewId::g". Each name in StashedStanding has one
    /// key per boat, so DeleteBoat and DropBlankPlaceholder can remove them all by walking that
    /// list.
    /// </summary>
    private static string Key(Guid boatId, string name) => $"{name}::{boatId}";

    /// <summary>Stash the boat about to be LEFT, under its own id. Called before the identity moves.</summary>
    private static void RememberFor(Guid boatId)
    {
        // Empty string stands for null; RecallFor maps "" back to null through TryParse or a
        // length check.
        Preferences.Set(Key(boatId, "MyCrewId"), AppSettings.MyCrewId?.ToString() ?? "");
        Preferences.Set(Key(boatId, "IsAdminDevice"), AppSettings.IsAdminDevice ? "1" : "0");
        Preferences.Set(Key(boatId, "BoatServerUrl"), AppSettings.BoatServerUrl ?? "");
        // The round-trip "o" format is used so DateTime.TryParse in RecallFor and AdoptInvite
        // reads the same instant back.
        Preferences.Set(Key(boatId, "LastSyncedAt"), AppSettings.LastSyncedAt?.ToString("o") ?? "");
        Preferences.Set(Key(boatId, "MyInviteToken"), AppSettings.MyInviteToken ?? "");
        Preferences.Set(Key(boatId, "MyInviteKey"), AppSettings.MyInviteKey ?? "");
        Preferences.Set(Key(boatId, "MyClaimVerifiedAt"), AppSettings.MyClaimVerifiedAt?.ToString("o") ?? "");
        Preferences.Set(Key(boatId, "MyClaimRejectedReason"), AppSettings.MyClaimRejectedReason ?? "");
    }

    /// <summary>
    /// The access a boat-specific invite grants on the boat it is FOR, written the moment the
    /// invite is taken up, so joining still works with no network.
    /// </summary>
    private static void AdoptInvite(BoatInvite invite, bool freshBoat)
    {
        AppSettings.MyCrewId = invite.CrewId;
        // An admin flag already held on this boat is kept; a fresh boat only gets what the invite grants.
        AppSettings.IsAdminDevice = invite.Admin
            || (!freshBoat && Preferences.Get(Key(invite.BoatId, "IsAdminDevice"), "") == "1");
        // A boat's server address is PER BOAT. The invite's hint wins when given; otherwise a
        // fresh boat gets this phone's own address and a known boat keeps its stashed one.
        var hint = (invite.ServerUrl ?? "").Trim();
        // Priority: the invite's non-blank hint, then this phone's guessed address for a fresh
        // boat, then the boat's stashed address ("" if none).
        AppSettings.BoatServerUrl = hint.Length > 0 ? hint
            : freshBoat ? GuessedServerUrl()
            : Preferences.Get(Key(invite.BoatId, "BoatServerUrl"), "");
        // …and its sync MARK: a boat new to this phone starts from scratch.
        AppSettings.LastSyncedAt = DateTime.TryParse(freshBoat ? "" : Preferences.Get(Key(invite.BoatId, "LastSyncedAt"), ""),
                                                     out var whenSynced) ? whenSynced : null;
        AppSettings.MyInviteToken = (invite.Token ?? "").Trim();

        // The invite's key wins. Otherwise a key is carried only where it is this boat's own
        // stash AND was stashed for the same crew member; anything else leaves the key empty.
        string carriedKey = freshBoat ? "" : Preferences.Get(Key(invite.BoatId, "MyInviteKey"), "");
        // A key carried from the stash without a matching crew id would pair one member's key with
        // another member's identity, so both conditions must hold.
        bool sameCrewAsLastTime = !freshBoat
            && Guid.TryParse(Preferences.Get(Key(invite.BoatId, "MyCrewId"), ""), out var lastCrew)
            && lastCrew == invite.CrewId;
        AppSettings.MyInviteKey = (invite.Key ?? "").Length > 0 ? invite.Key
            : carriedKey.Length > 0 && sameCrewAsLastTime ? carriedKey
            : "";
        // Record the invite now; the claim starts out neither verified nor rejected.
        CloudSync.NoteInvite(invite);
        // The claim is reset for every invite, even on a boat that held an older verified claim.
        AppSettings.MyClaimVerifiedAt = null;
        AppSettings.MyClaimRejectedReason = null;
    }

    /// <summary>This phone's own address, as the default for the server field on a fresh boat.</summary>
    private static string GuessedServerUrl()
    {
        string host = MdnsResponder.GuessOwnHost();
        // With no host it returns "" so the server field stays empty rather than holding a
        // half-built address.
        return host == null ? "" : $"http://{host}:8765";
    }

    /// <summary>
    /// Put the crew member the invite names into this boat's crew list under their real name,
    /// so the boat list and the crew list agree immediately after joining.
    /// </summary>
    private static void SeedInvitedRow(BoatInvite invite)
    {
        try
        {
            var crew = FileManager.LoadAllKnownCrew();
            // An existing row under that id is left alone, so a name already edited on this device
            // is never overwritten.
            if (crew.Any(c => c.Id == invite.CrewId)) return;

            string full = (invite.CrewName ?? "").Trim();
            // Only the first space splits the name. "Ann Marie Lee" gives Name "Ann" and Surname
            // "Marie Lee"; a single word leaves Surname "".
            int space = full.IndexOf(' ');
            crew.Add(new CrewMember
            {
                Id = invite.CrewId,
                Name = space < 0 ? full : full.Substring(0, space),
                Surname = space < 0 ? "" : full.Substring(space + 1).Trim()
            });
            FileManager.SaveAllKnownCrew(crew);
        }
        catch (Exception ex)
        {
            CrashLog.Record("Join boat: seed crew row", ex);
        }
    }

    /// <summary>Restore a boat's remembered standing, or start a fresh boat's as this device's own.</summary>
    private static void RecallFor(Guid boatId, bool freshBoat)
    {
        // When nothing is stashed the crew id is null, including on a fresh boat, so a fresh boat
        // starts with no crew identity.
        var crew = Guid.TryParse(Preferences.Get(Key(boatId, "MyCrewId"), ""), out var id) ? id : (Guid?)null;
        AppSettings.MyCrewId = crew;

        // A fresh boat is administered by the device creating it; otherwise only a stashed
        // admin flag for this very boat counts.
        AppSettings.IsAdminDevice = freshBoat || Preferences.Get(Key(boatId, "IsAdminDevice"), "") == "1";

        AppSettings.BoatServerUrl = freshBoat ? "" : Preferences.Get(Key(boatId, "BoatServerUrl"), "");
        AppSettings.LastSyncedAt = DateTime.TryParse(freshBoat ? "" : Preferences.Get(Key(boatId, "LastSyncedAt"), ""), out var when)
            ? when : (DateTime?)null;
        AppSettings.MyInviteToken = freshBoat ? "" : Preferences.Get(Key(boatId, "MyInviteToken"), "");
        AppSettings.MyInviteKey = freshBoat ? "" : Preferences.Get(Key(boatId, "MyInviteKey"), "");
        AppSettings.MyClaimVerifiedAt = DateTime.TryParse(freshBoat ? "" : Preferences.Get(Key(boatId, "MyClaimVerifiedAt"), ""), out var verified)
            ? verified : (DateTime?)null;
        var rejected = freshBoat ? "" : Preferences.Get(Key(boatId, "MyClaimRejectedReason"), "");
        // An empty stash maps back to null, so "not rejected" is always null after a recall, never
        // "".
        AppSettings.MyClaimRejectedReason = rejected.Length == 0 ? null : rejected;
    }

    /// --------------------------------------------------------------- results

    internal readonly struct KnownBoat
    {
        internal KnownBoat(Guid id, string name, string sailNumber, string boatClass, bool isCurrent)
        {
            Id = id; Name = name; SailNumber = sailNumber; Class = boatClass; IsCurrent = isCurrent;
        }

        internal Guid Id { get; }
        internal string Name { get; }
        internal string SailNumber { get; }
        internal string Class { get; }
        internal bool IsCurrent { get; }

        /// <summary>What the list shows — a boat with no name yet reads as "Your boat", never blank.</summary>
        internal string DisplayName =>
            !string.IsNullOrWhiteSpace(Name) ? Name.Trim() : "Your boat";
    }

    internal readonly struct Result
    {
        private Result(bool ok, string message) { Ok = ok; Message = message; }
        internal bool Ok { get; }
        internal string Message { get; }
        internal static Result Success(string message = null) => new(true, message);
        internal static Result Fail(string message) => new(false, message);
    }
}
