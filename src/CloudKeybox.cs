namespace SyneVan;

/// <summary>
/// Lets a phone collect the boat's key online. The key is left for each member in a
/// box sealed under a key derived from their invite, and addressed by it.
/// </summary>
internal static class CloudKeybox
{
    /// <summary>
    /// Guards both lists, so an offer and a withdrawal for one member can't interleave.
    /// </summary>
    private static readonly object ListLock = new();

    private static string Key(string name, Guid boat) => $"Cloud{name}::{boat}";

    /// <summary>
    /// Queues the boat's key for a member, so their phone will find it online. Cancels
    /// a pending withdrawal of that member's box.
    /// </summary>
    internal static void Offer(Guid boat, Guid crewId)
    {
        // Empty IDs are never queued; Read drops them too.
        if (boat == Guid.Empty || crewId == Guid.Empty) return;
        lock (ListLock)
        {
            // Taking the member off the other list first keeps them on at most one of the two.
            Edit(Key("Withdrawn", boat), list => list.Remove(crewId));
            Edit(Key("Offers", boat), list =>
            {
                if (!list.Contains(crewId)) list.Add(crewId);
            });
        }
    }

    /// <summary>
    /// Queues a member's key box for removal from the online copy. Cancels a pending
    /// offer as it goes.
    /// </summary>
    internal static void Withdraw(Guid boat, Guid crewId)
    {
        if (boat == Guid.Empty || crewId == Guid.Empty) return;
        lock (ListLock)
        {
            // Clears any pending offer so a sync doesn't put the box back after this.
            Edit(Key("Offers", boat), list => list.Remove(crewId));
            Edit(Key("Withdrawn", boat), list =>
            {
                if (!list.Contains(crewId)) list.Add(crewId);
            });
        }
    }

    /// <summary>
    /// Whether offers or withdrawals are waiting that an online sync could send.
    /// </summary>
    internal static bool HasPending(Guid boat)
        => Read(Key("Offers", boat)).Count + Read(Key("Withdrawn", boat)).Count > 0;

    /// <summary>
    /// Puts up the offers waiting for this boat and takes away the ones that were
    /// withdrawn. Each is cleared only once it went through; the rest wait for the
    /// next sync.
    /// </summary>
    internal static async Task PublishPendingAsync(
        Guid boat, string secretText, string cloudId, string token, CancellationToken ct)
    {
        // The key text is used as bytes so each member's key is derived from it; the bytes are
        // zeroed at the end.
        var secret = System.Text.Encoding.UTF8.GetBytes(secretText);
        try
        {
            var me = AppSettings.MyCrewId;
            // Read returns a copy, so removing entries during the loop doesn't disturb it.
            foreach (var crewId in Read(Key("Offers", boat)))
            {
                ct.ThrowIfCancellationRequested();
                // This phone already holds the boat's key; it needs no box.
                if (crewId == me) { Remove(Key("Offers", boat), crewId); continue; }
                var memberKey = LanSeal.DeriveRootKey(secret, boat, crewId);
                try
                {
                    var body = CloudCopy.SealKeyBox(memberKey, boat, crewId, secretText, DateTime.UtcNow);
                    // A box over 4096 bytes is dropped from the queue rather than retried forever.
                    if (body.Length > 4096) { Remove(Key("Offers", boat), crewId); continue; }
                    var put = await CloudClient.PutSlotAsync(
                        cloudId, CloudCopy.KeySlot(memberKey), body, token, ct: ct);
                    // The first failure stops the whole run; the rest of both queues waits for the
                    // next sync.
                    if (!put.Ok) return;
                    Remove(Key("Offers", boat), crewId);
                }
                finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(memberKey); }
            }

            // Withdrawals run only once every offer has gone through.
            foreach (var crewId in Read(Key("Withdrawn", boat)))
            {
                ct.ThrowIfCancellationRequested();
                var memberKey = LanSeal.DeriveRootKey(secret, boat, crewId);
                try
                {
                    var delete = await CloudClient.DeleteSlotAsync(
                        cloudId, CloudCopy.KeySlot(memberKey), token, ct);
                    // "There wasn't one to remove" is what we wanted.
                    if (delete.Ok || delete.NotFound) Remove(Key("Withdrawn", boat), crewId);
                    else return;
                }
                finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(memberKey); }
            }
        }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(secret); }
    }

    /// <summary>
    /// Whether the phone should be picking up the boat's key: it doesn't hold it yet,
    /// it joined with an invite that carries a key, and it has a crew ID and syncs as
    /// an admin.
    /// </summary>
    internal static bool Wanted(Guid boat)
    {
        if (boat == Guid.Empty) return false;
        if (BoatInvite.HoldsSecret(boat)) return false;
        if (!CloudSync.HasJoinInfo(boat)) return false;
        // Only checks that the invite holds a key; the parsed bytes are wiped straight away.
        if (!LanSeal.TryParseKey(AppSettings.MyInviteKey, out var roster)) return false;
        System.Security.Cryptography.CryptographicOperations.ZeroMemory(roster);
        return AppSettings.MyCrewId.HasValue && Capabilities.SyncsAsAdmin;
    }

    internal static async Task<CloudSync.Outcome> CollectAsync()
    {
        var memberKey = Array.Empty<byte>();
        var secret = Array.Empty<byte>();
        try
        {
            if (AppSettings.BoatId is not { } boat || AppSettings.MyCrewId is not { } me)
                return new CloudSync.Outcome(false, "This phone hasn't joined a boat yet.");
            if (BoatInvite.HoldsSecret(boat))
                return new CloudSync.Outcome(true, "This phone already holds the boat's key.");

            if (!CloudSync.TryJoinId(boat, out var cloudId))
                return new CloudSync.Outcome(false,
                    "This invite doesn't carry an online address, so this phone can only get the boat over the WiFi. " +
                    "Ask whoever runs the boat for a fresh invite.");
            // The invite's key opens the box and names its slot.
            if (!LanSeal.TryParseKey(AppSettings.MyInviteKey, out memberKey))
                return new CloudSync.Outcome(false,
                    "This invite has no key in it, so the boat's key can't be collected online. " +
                    "Ask whoever runs the boat for a fresh invite.");

            var slot = CloudCopy.KeySlot(memberKey);
            var reply = await CloudClient.GetSlotAsync(cloudId, slot);
            if (reply.NotFound)
                return new CloudSync.Outcome(false,
                    "The boat's key isn't waiting online yet. The owner's or an admin's phone leaves it there " +
                    "the next time it is open with internet.");
            if (!reply.Ok) return new CloudSync.Outcome(false, CloudClient.Explain(reply));

            // The box has to be for this boat and this member, or the reason for refusing is
            // shown.
            if (!CloudCopy.TryAcceptKeyBox(memberKey, boat, me, reply.Body,
                    out var text, out var problem))
                return new CloudSync.Outcome(false, problem);

            var change = BoatInvite.TakeSecretFromBoat(boat, text);
            // An invalid key is a failure only if the phone still lacks one; if it already holds
            // one, it goes on.
            if (change == BoatInvite.SecretChange.None && !BoatInvite.HoldsSecret(boat))
                return new CloudSync.Outcome(false,
                    "The boat's key waiting online couldn't be kept on this phone.");
            // A backup is written only when the stored key actually changed.
            if (change != BoatInvite.SecretChange.None)
                AutoBackup.WriteAsync();

            secret = System.Text.Encoding.UTF8.GetBytes(text);

            // The key is kept on this phone now, so its box online is no longer needed.
            try
            {
                // The box is deleted only if the collected key derives the same online address,
                // since the delete token is derived from it too.
                if (CloudCopy.CloudIdText(CloudCopy.DeriveCloudId(secret, boat)) == cloudId)
                {
                    var token = CloudCopy.PublishTokenText(
                        CloudCopy.DerivePublishToken(secret, boat));
                    await CloudClient.DeleteSlotAsync(cloudId, slot, token);
                }
            }
            catch (Exception e) when (NetFailure.Unreachable(e)) { /* left for next time */ }

            CloudSync.NotifyChanged();
            return new CloudSync.Outcome(true,
                change == BoatInvite.SecretChange.Replaced
                    ? "This phone had made a key of its own for this boat. It uses the boat's key now, so any invite " +
                      "you sent from this phone before today needs sending again."
                    : "This phone now holds the boat's key, so it can run the boat alongside the owner's phone, wherever it is.");
        }
        catch (Exception e)
        {
            // A network failure gives a plain message and isn't logged; anything else is logged
            // and its type and message shown.
            if (NetFailure.Unreachable(e))
                return new CloudSync.Outcome(false, "Couldn't reach the online service. Check this phone has internet.");
            CrashLog.Record("Online copy (collecting the boat's key)", e);
            return new CloudSync.Outcome(false, e.GetType().Name + ": " + e.Message);
        }
        finally
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(memberKey);
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(secret);
        }
    }

    private static List<Guid> Read(string key)
    {
        lock (ListLock)
        {
            var list = new List<Guid>();
            // Stored as comma-separated GUIDs; unparsable, empty or repeated entries are dropped
            // on read.
            foreach (var s in Preferences.Get(key, "")
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                if (Guid.TryParse(s, out var g) && g != Guid.Empty && !list.Contains(g)) list.Add(g);
            return list;
        }
    }

    /// <summary>
    /// Reads, changes and writes under the lock so concurrent edits aren't lost; an empty list
    /// removes the key altogether.
    /// </summary>
    private static void Edit(string key, Action<List<Guid>> change)
    {
        lock (ListLock)
        {
            var list = Read(key);
            change(list);
            if (list.Count == 0) Preferences.Remove(key);
            else Preferences.Set(key, string.Join(',', list.Select(g => g.ToString("D"))));
        }
    }

    private static void Remove(string key, Guid id) => Edit(key, list => list.Remove(id));
}
