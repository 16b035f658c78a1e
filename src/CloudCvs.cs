using System.Text.Json.Nodes;

namespace SyneVan;

/// <summary>
/// Keeps the crew's CVs in the boat's online copy, sealed under the crew key, so
/// only those who hold it can open them. A failed trip changes nothing and is
/// retried next time.
/// </summary>
internal static class CloudCvs
{
    /// <summary>
    /// One sync at a time per process; callers that find it taken skip this round rather than wait.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);

    /// <summary>
    /// How many times to fold and retry when the online copy says our edit is behind
    /// another one.
    /// </summary>
    private const int Tries = 3;

    internal static async Task FetchAsync(bool force)
    {
        // Starts empty so the finally can zero it even when no key was ever read.
        byte[] crewKey = [];
        try
        {
            if (AppSettings.BoatId is not { } boat) return;
            if (!CloudSync.TryCrewAddress(boat, out var cloudId, out crewKey)) return;
            // A zero timeout means a fetch already running makes this one return at once.
            if (!await Gate.WaitAsync(TimeSpan.Zero)) return;
            try
            {
                // A forced fetch asks without the held tag, so the whole copy comes back.
                var heldTag = force ? "" : Preferences.Get(Key("CvsEtag", boat), "");
                var reply = await CloudClient.GetSlotAsync(cloudId, "cvs",
                    etag: heldTag.Length > 0 ? heldTag : null);
                if (!reply.Ok) return;
                // A copy that won't open leaves the held tag as it was, so the next fetch asks for
                // the whole copy again.
                if (!CloudCopy.TryOpenCvs(crewKey, boat, reply.Body,
                        out var incoming, out _)) return;
                CrewCvs.MergeIn(incoming);
                // The tag is stored only after the merge, so a failure before it brings the same
                // copy back next time.
                Preferences.Set(Key("CvsEtag", boat), reply.ETag);
                CloudSync.NotifyChanged();
            }
            finally { Gate.Release(); }
        }
        catch (Exception e)
        {
            // Network failures stay quiet; anything else is logged and swallowed, so callers never
            // see a throw.
            if (!NetFailure.Unreachable(e)) CrashLog.Record("Crew CVs (fetching)", e);
        }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(crewKey); }
    }

    /// <summary>
    /// Per-boat preference key, e.g. "CvsEtag" for a boat gives "CloudCvsEtag::" followed by the
    /// boat's GUID.
    /// </summary>
    private static string Key(string name, Guid boat) => $"Cloud{name}::{boat}";

    /// <summary>
    /// Merges in whatever the boat's online copy holds, and sends up what this phone
    /// would publish when it differs from the copy.
    /// </summary>
    internal static async Task GatherAsync(
        Guid boat, string cloudId, string token, byte[] crewKey, CancellationToken ct)
    {
        if (!await Gate.WaitAsync(TimeSpan.Zero, ct)) return;
        try
        {
            // Each pass rereads the copy, so a stale write folds in the other edit before trying
            // again.
            for (var attempt = 0; attempt < Tries; attempt++)
            {
                var heldTag = Preferences.Get(Key("CvsEtag", boat), "");
                var reply = await CloudClient.GetSlotAsync(cloudId, "cvs",
                    etag: heldTag.Length > 0 ? heldTag : null, ct: ct);

                // Zero stays the baseline when nothing is online yet.
                long baselineRev = 0;
                string onlineFp;
                if (reply.NotModified)
                {
                    // Unchanged since the last look, so the fingerprint saved then stands for the
                    // online content.
                    onlineFp = Preferences.Get(Key("CvsOnlineFp", boat), "");
                    // The tag holds the revision in quotes, e.g. "\"42\"" gives 42.
                    baselineRev = RevOf(heldTag);
                }
                else if (reply.NotFound)
                {
                    // Nothing online counts as an empty list, so a phone with nothing to publish
                    // sends nothing.
                    onlineFp = CrewCvRules.ContentFingerprint([]);
                    // The old tag is dropped so the next read asks unconditionally.
                    Preferences.Remove(Key("CvsEtag", boat));
                }
                else if (reply.Ok)
                {
                    // Prefers the reply's own revision and falls back to the number in its tag.
                    baselineRev = reply.Rev != 0 ? reply.Rev : RevOf(reply.ETag);
                    if (CloudCopy.TryOpenCvs(crewKey, boat, reply.Body,
                            out var incoming, out _))
                    {
                        CrewCvs.MergeIn(incoming);
                        onlineFp = CrewCvRules.ContentFingerprint(incoming);
                        RememberOnline(boat, reply.ETag, onlineFp);
                    }
                    else onlineFp = "";
                }
                else return;

                var now = NowSeconds();
                var desired = CrewCvs.ForPublishing(now, EverSent(boat));
                // The sent flag is set before the upload, on the strength of this phone's own
                // non-blank CV being in the list.
                if (desired.Any(i => i.Id == AppSettings.MyCrewId && !CrewCvRules.IsBlank(i.Json)))
                    NoteSent(boat);
                // Nothing to send when the merged list already matches what is online.
                if (CrewCvRules.ContentFingerprint(desired) == onlineFp) return;

                var body = CloudCopy.SealCvs(crewKey, boat, desired, DateTime.UtcNow);
                // Over 1 MiB sealed is logged and not sent; it would fail every retry alike.
                if (body.Length > 1048576)
                {
                    CrashLog.Record("Crew CVs (too big)", new InvalidOperationException(
                        $"The crew's CVs are {body.Length / 1024} KB sealed; the limit is {1048576 / 1024} KB."));
                    return;
                }
                var put = await CloudClient.PutSlotAsync(
                    cloudId, "cvs", body, token, baselineRev, ct);
                if (put.Ok)
                {
                    var fp = CrewCvRules.ContentFingerprint(desired);
                    // The new revision is saved in the same quoted form a fetch returns, so RevOf
                    // reads it back.
                    RememberOnline(boat, "\"" + put.Rev.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\"", fp);
                    return;
                }
                // Only a stale write retries; any other failure ends this sync.
                if (!put.Stale) return;
                // Dropping the tag makes the next pass fetch the newer copy in full.
                Preferences.Remove(Key("CvsEtag", boat));
            }
        }
        finally { Gate.Release(); }
    }

    /// <summary>
    /// Whether this phone has sent its own CV up at least once for this boat.
    /// </summary>
    internal static bool EverSent(Guid boat)
        => Preferences.Get(Key("CvEverSent", boat), false);

    internal static void NoteSent(Guid boat)
        => Preferences.Set(Key("CvEverSent", boat), true);

    /// <summary>
    /// Merges the CV carried in a member's mail, stamped with the mail's time, or now
    /// when it has none.
    /// </summary>
    internal static void NoteMailCv(Guid who, JsonObject mail, long stampSeconds)
    {
        if (mail["cv"] is not JsonObject cv) return;
        CrewCvs.MergeIn([new CloudCopy.CvItem(
            who, stampSeconds > 0 ? stampSeconds : NowSeconds(), cv.ToJsonString())]);
    }

    private static void RememberOnline(Guid boat, string etag, string fingerprint)
    {
        Preferences.Set(Key("CvsEtag", boat), etag);
        Preferences.Set(Key("CvsOnlineFp", boat), fingerprint);
    }

    /// <summary>
    /// Anything but plain digits gives 0, e.g. a weak tag or an empty string.
    /// </summary>
    private static long RevOf(string etag) => long.TryParse(etag.Trim('"'),
        System.Globalization.NumberStyles.None,
        System.Globalization.CultureInfo.InvariantCulture, out var n) ? n : 0;

    private static long NowSeconds() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
}
