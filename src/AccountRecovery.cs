using System.Text;

namespace SyneVan;

/// <summary>
/// The account being signed in again on a phone that has lost it, and the boats it needs back.
/// A fresh sign-in sees no boats because the list lives locally: the account itself holds one keepsake for
/// each boat, and this walks them, rejoining each one with an invite built from it.
/// </summary>
internal static class AccountRecovery
{
    /// <summary>
    /// Volatile because it is read through Busy from other threads while a run sets and clears it.
    /// </summary>
    private static volatile bool _busy;

    // Held while something else is being granted from the account, so a recovery run cannot start in the
    // middle of it. A count rather than a flag, so overlapping holds each keep it closed.
    private static int _holds;

    /// <summary>
    /// Busy while a run is going or while any hold is outstanding, so callers can refuse to start.
    /// </summary>
    internal static bool Busy => _busy || Volatile.Read(ref _holds) > 0;
    internal static void Hold() => Interlocked.Increment(ref _holds);
    internal static void Release() => Interlocked.Decrement(ref _holds);

    /// <summary>
    /// Whether restoring a keepsake would put something on this phone: the boat isn't here yet, or the
    /// keepsake carries a master key the phone doesn't hold.
    /// </summary>
    internal static bool WouldAdd(WalletService.Keepsake k)
    {
        // A boat already here still counts when the keepsake brings a master key the phone lacks,
        // so an owner regains it.
        return !BoatSwitcher.HoldsBoat(k.Boat) || (k.Secret.Length > 0 && !BoatInvite.HoldsSecret(k.Boat));
    }

    /// <summary>No boats and no completed setup: a phone that has never been set up.</summary>
    internal static bool PhoneIsFresh
        => ProfilePicker.NeedsFirstName() && BoatStore.TryListBoats(out var existing) && existing.Count == 0;

    /// <summary>
    /// What the account itself holds: the keepsakes it gave back, and whether it keeps a backup to put back.
    /// Reads only and writes nothing.
    /// </summary>
    internal static async Task<Peek> PeekAsync()
    {
        try
        {
            // A null list means the read failed; result then carries the message to show.
            var (boats, result) = await WalletService.ReadAsync();
            if (boats is null) return new Peek(false, result.Message, 0, false);
            string? token = AccountService.Token;
            bool hasBackup = false;
            if (token is not null)
            {
                var reply = await AccountClient.GetAccountAsync(token, default);
                // A backup counts only when the account reports a positive backupAt, and a failed
                // reply reads as no backup.
                hasBackup = reply.Ok && reply.Number("backupAt") > 0L;
            }
            return new Peek(true, "", boats.Count, hasBackup);
        }
        catch (Exception x)
        {
            var result = AccountService.Failed(x, "look in your account");
            return new Peek(false, result.Message, 0, false);
        }
    }

    /// <summary>Gives back the personal details, then each boat on file. Nothing the caller already has is repeated.</summary>
    internal static async Task<Outcome> RunAsync(Action<string>? progress = null)
    {
        if (AccountService.Token is null) return new Outcome(false, "Sign in first.", 0, false);
        if (AccountService.HoldsAnotherAccountsData)
            return new Outcome(false, AccountService.OtherAccountsMessage, 0, false);
        // The check and the set below are not one step, so two runs started together could both
        // pass it.
        if (_busy) return new Outcome(false, "Your boats are already being brought back.", 0, false);

        _busy = true;
        var notes = new List<string>();
        int restored = 0;
        bool backupBack = false;

        try
        {
            progress?.Invoke("Getting your own details back…");
            var (restoredBackup, backupNote) = await PersonalBackupService.RestoreAsync();
            if (backupNote is not null) notes.Add(backupNote);
            // Counted as back only when the restore reported success and left no note.
            backupBack = restoredBackup && backupNote is null;
            if (!restoredBackup && backupNote is null)
                notes.Add("Your account doesn't hold any of your own details yet (your CV, ID and documents, " +
                          "reminders and so on). They are saved to your account by themselves a little after you change them, " +
                          "on the phone that has them.");

            progress?.Invoke("Looking for your boats…");
            var (keepsakes, result) = await WalletService.ReadAsync();
            if (keepsakes is null) return new Outcome(false, result.Message, 0, backupBack);

            // Read after ReadAsync, which sets it for that read.
            int left = WalletService.LastLeftOut;
            if (left > 0)
                notes.Add((left == 1 ? "1 boat in your account" : left + " boats in your account")
                    + " couldn't be read, so " + (left == 1 ? "it was" : "they were") + " left out. Please tell us if a boat is missing.");
            foreach (var k in keepsakes)
            {
                string name = string.IsNullOrWhiteSpace(k.Name) ? "your boat" : k.Name;
                try
                {
                    // Skips boats already fully here, so a repeated run never rejoins them and
                    // restored counts only additions.
                    if (!WouldAdd(k)) continue;
                    progress?.Invoke("Bringing back " + name + "…");
                    // A note means the boat rejoined only in part or not at all; it is counted below
                    // only when it is on this phone afterwards.
                    if (await RestoreBoatAsync(k, progress) is { } repair) notes.Add(repair);
                    if (!BoatSwitcher.HoldsBoat(k.Boat)) continue;
                    restored++;
                }
                catch (Exception x)
                {
                    string why = NetFailure.Unreachable(x) ? "no connection" : x.GetType().Name;
                    CrashLog.Record("Account (bringing back a boat)", x);
                    notes.Add(name + " couldn't be brought back just now (" + why + ").");
                }
            }

            progress?.Invoke("Nearly done…");
            // Zero restored with an empty account and zero with every boat already here get
            // different wording.
            var message = new StringBuilder(restored switch
            {
                0 when backupBack => "Your own details are back.",
                0 => keepsakes.Count == 0 ? "Your account doesn't hold any boats yet." : "You already have all your boats here.",
                1 when backupBack => "Your boat and your own details are back.",
                1 => "Your boat is back.",
                _ when backupBack => $"Your {restored} boats and your own details are back.",
                _ => $"Your {restored} boats are back.",
            });
            foreach (var n in notes) message.Append(' ').Append(n);
            return new Outcome(true, message.ToString(), restored, backupBack);
        }
        catch (Exception e)
        {
            var result = AccountService.Failed(e, "bring your boats back");
            return new Outcome(false, result.Message, restored, backupBack);
        }
        finally
        {
            // Cleared and listeners told on every exit, including early returns and failures.
            _busy = false;
            AccountService.NotifyChanged();
        }
    }

    // Rejoins one boat from its keepsake, then pulls its crew and schedule. An owner's keepsake holds the
    // master key, from which a missing address and key are derived.
    private static async Task<string?> RestoreBoatAsync(WalletService.Keepsake k, Action<string>? progress)
    {
        // Only a non-crew keepsake with a master key is treated as an owner's.
        bool holdsSecret = k.Secret.Length > 0 && k.Role != "crew";
        string cloudId = k.Address, cloudKey = k.CrewKey;
        if (holdsSecret && (cloudId.Length == 0 || cloudKey.Length == 0))
            (cloudId, cloudKey) = WalletService.DeriveAddress(k.Secret, k.Boat);   // a keepsake that predates recording them

        // Adopted before joining, so the join and the pulls that follow see the owner's key.
        if (holdsSecret) BoatInvite.AdoptSecret(k.Boat, k.Secret);

        var invite = new BoatInvite
        {
            BoatId = k.Boat,
            BoatName = k.Name,
            CrewId = k.CrewId,
            CrewName = k.CrewName,
            Admin = k.Role != "crew",
            ServerUrl = k.ServerUrl,
            Token = k.Token,
            Key = k.Key,
            CloudId = cloudId,
            CloudKey = cloudKey,
        };

        var joined = await BoatSwitcher.JoinAsync(invite);
        string label = k.Name.Length > 0 ? k.Name : "A boat";
        // On a failed join nothing is pulled; the message becomes the note for this boat.
        if (!joined.Ok) return label + " couldn't be rejoined: " + joined.Message;

        // Crew pull failures only produce a note; an owner also pushes below and gets its own
        // note.
        var pulled = await CloudSync.PullAsync(true, holdsSecret);
        string? note = null;
        if (!pulled.Ok && !holdsSecret)
            note = label + " is back, but its crew and schedule will arrive at the next sync (" + pulled.Message + ")";
        if (holdsSecret)
        {
            var synced = await CloudSync.SyncAsync(true, true);
            // The first note set wins, so a crew failure message is never overwritten.
            if ((!pulled.Ok || !synced.Ok) && note is null)
                note = label + " is back, but not all of it has come down yet. It will at the next sync.";
        }
        return note;
    }

    /// <summary>What the account gave back, and whether its own details came too.</summary>
    internal sealed record Outcome(bool Ok, string Message, int Boats, bool BackupRestored);

    /// <summary>What is in the account before anything is written.</summary>
    internal sealed record Peek(bool Ok, string Message, int Boats, bool HasBackup);
}
