namespace SyneVan;

using System.Globalization;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Microsoft.Maui.Storage;

/// <summary>
/// Phone-side: admins' devices take turns putting the one real copy of the boat together over Cloud
/// Sync. The merge itself, the change-version, the handoff and stepping down are
/// <see cref="CloudAdminCore"/>; this supplies the phone's storage for them.
/// </summary>
internal static class CloudAdmin
{
    internal const string BaseHost = "c10d";

    /// <summary>
    /// Keys are per boat, e.g. "CloudAdminRev::" followed by the boat's Guid, so two boats on one
    /// phone never share a version.
    /// </summary>
    private static string Key(string name, Guid boat) => $"Cloud{name}::{boat}";

    /// <summary>Whether this device takes its part in the round — an admin ashore, the boat shared.</summary>
    internal static bool Applies(Guid boat) =>
        CloudSync.RunsBoatOnline(boat) && (Capabilities.HasOtherAdmins || AccountService.HasAccount);

    internal sealed record Result(CloudSync.Outcome Outcome, bool MayPublishCrewCopy);

    internal static async Task<Result?> SyncAsync(Guid boat, byte[] secret, string cloudId,
        string token, bool force, CancellationToken ct)
    {
        // Null means this device takes no part, which differs from a failed Outcome.
        if (!Applies(boat)) return null;

        // One round at a time. When asked for on purpose, wait up to 30 seconds for a running
        // round to finish; otherwise leave it to the round already under way.
        if (!await BoatMergeService.OneAtATime.WaitAsync(force ? TimeSpan.FromSeconds(30) : TimeSpan.Zero, ct))
            return new(new CloudSync.Outcome(true, "Another sync between admins' phones is already under way."),
                false);

        // The admin key exists only for this round; the finally below zeroes it whatever RunAsync
        // does, including when it throws or is cancelled.
        byte[] adminKey = CloudCopy.DeriveAdminKey(secret, boat);
        try
        {
            CloudAdminCore.Result c = await CloudAdminCore.RunAsync(
                new Phone(boat), adminKey, cloudId, token, force,
                HomeIsShowingAsync, ct);
            // On success keep the round's summary and warning. Set before NotifyChanged so the
            // screens redraw with them.
            if (c.Ok) { BoatMergeService.LastSummary = c.Message; BoatMergeService.LastWarning = c.Warning; }
            // Raised whether or not the round succeeded, so screens also redraw after a failure.
            CloudSync.NotifyChanged();
            return new(new CloudSync.Outcome(c.Ok, c.Message), c.MayPublishCrewCopy);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(adminKey);
            // Released only here, so a round that failed or threw still frees the gate for the
            // next one; the early return above never took it, so it must not release.
            BoatMergeService.OneAtATime.Release();
        }
    }

    /// <summary>Whether the app is showing Home — handed to CloudAdminCore.</summary>
    internal static async Task<bool> HomeIsShowingAsync()
    {
        // Any failure reaching the main thread counts as not on Home rather than breaking the
        // round.
        try
        {
            return await MainThread.InvokeOnMainThreadAsync(
                () => Shell.Current?.CurrentPage is MainPage);
        }
        catch { return false; }
    }

    private sealed class Phone(Guid boat) : ICloudAdminPhone
    {
        public Guid Boat { get; } = boat;
        public Guid? Me => AppSettings.MyCrewId;

        /// <summary>
        /// Runs the work under the same gate BoatServer writes behind, so the boat can't change
        /// between reading and applying.
        /// </summary>
        public T Locked<T>(Func<T> work) { lock (BoatServer.WriteGate) return work(); }

        public JsonObject BuildLocal() => BoatStateExport.BuildMergeDocument();

        public string? Apply(JsonObject merged)
        {
            BoatStateDto? dto;
            try { dto = merged.Deserialize<BoatStateDto>(); }
            catch (JsonException ex)
            {
                CrashLog.Record("Admins' copy online (reading the merged boat)", ex);
                return "The two copies couldn't be put together, so nothing was changed. The details are under Settings ▸ Sharing ▸ Last error.";
            }
            return dto is null ? "The two copies couldn't be put together, so nothing was changed."
                               : BoatStateExport.ApplyMerged(dto);
        }

        public IReadOnlyDictionary<string, HashSet<string>> DeletedIds() =>
            BoatStateExport.DeletedIdsForMerge();

        public JsonObject? LoadBase() => BoatMergeService.LoadBase(Boat, BaseHost);
        public void SaveBase(JsonObject doc)
        {
            // Saved before the anchor is deleted, so a failure between the two leaves the anchor
            // rather than losing both.
            BoatMergeService.SaveBase(Boat, BaseHost, doc);
            // Folded in: the anchor is no longer needed.
            BoatMergeService.DeleteAnchor(Boat);
        }

        public JsonObject? LoadAnchor() => BoatMergeService.LoadAnchor(Boat);

        public long Rev
        {
            // NumberStyles.None takes digits only, so a missing, empty, signed or damaged value
            // reads as 0 rather than failing.
            get => long.TryParse(Preferences.Get(Key("AdminRev", Boat), ""),
                NumberStyles.None, CultureInfo.InvariantCulture, out long v) ? v : 0;
            set => Preferences.Set(Key("AdminRev", Boat), value.ToString(CultureInfo.InvariantCulture));
        }

        public string Hash
        {
            get => Preferences.Get(Key("AdminHash", Boat), "");
            // An empty hash removes the key instead of storing "", so the getter's default and a
            // cleared hash look the same.
            set { if (value.Length == 0) Preferences.Remove(Key("AdminHash", Boat)); else Preferences.Set(Key("AdminHash", Boat), value); }
        }

        public bool CanStillRunBoat => Capabilities.CanRunBoatOnline;

        public void NoteSynced() => AppSettings.LastSyncedAt = DateTime.Now;

        public void ForgetRegistration() => Preferences.Remove(Key("Registered", Boat));

        // The handoff's last step here: the boat now belongs to the new admin's account, so the
        // invite secret, the merge state and the change versions kept for it are forgotten.
        public void StepDown()
        {
            BoatInvite.ForgetSecret(Boat);
            BoatMergeService.ForgetBoat(Boat);
            // Removing the version and hash sends a later round back to the start: Rev reads 0 and
            // Hash empty.
            Preferences.Remove(Key("AdminRev", Boat));
            Preferences.Remove(Key("AdminHash", Boat));
        }
    }
}
