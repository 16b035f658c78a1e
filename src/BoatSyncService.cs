using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SyneVan;

/// <summary>
/// Pulls the boat document from the boat server and applies it to the app's own stores,
/// then sends this phone's own contributions back to the boat.
/// </summary>
public static class BoatSyncService
{
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };
    static readonly JsonSerializerOptions StateReadOptions = new(JsonSerializerDefaults.Web);
    static readonly byte[] StateRequest = System.Text.Encoding.UTF8.GetBytes("{\"v\":1}");

    /// <summary>How long a first contact on an iPhone keeps retrying an unreachable boat.</summary>
    static readonly TimeSpan FirstContactWindow = TimeSpan.FromSeconds(15);

    /// <summary>The pause between those retries.</summary>
    static readonly TimeSpan FirstContactGap = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Set once a boat server has answered this phone. Until then an iPhone does not sync
    /// automatically, and a manual sync keeps retrying for a while on a first contact.
    /// </summary>
    const string LanContactConfirmedKey = "LanContactConfirmed";

    /// <summary>
    /// Why the last sync failed — shown to the user rather than failing silently.
    /// Always set (to the reason, or to nothing on success), so a stale message can't stay up.
    /// </summary>
    public static string? LastError { get; private set; }

    /// <summary>
    /// Syncs this phone with the boat's server and applies what it receives.
    ///
    /// <paramref name="mayApplyNow"/> is handed on to the admin merge, which asks it before
    /// applying what was taken in.
    /// </summary>
    public static async Task<bool> SyncAsync(
        string baseUrl,
        Func<Task<bool>>? mayApplyNow = null)
    {
        var ok = false;
        try
        {
            ok = await SyncCoreAsync(baseUrl, mayApplyNow);
            return ok;
        }
        finally
        {
            // "Tried" means a sync was attempted against an address, not that the boat was there.
            if (!string.IsNullOrWhiteSpace(baseUrl))
            {
                // The time is stamped whether the sync succeeded, failed or threw, because the
                // finally block runs after the return value is known.
                WifiLastTriedAt = DateTime.UtcNow;
                // Since ok starts false, a sync that throws out of SyncCoreAsync is recorded as
                // failed.
                WifiLastFailed = !ok;
            }
        }
    }

    /// <summary>
    /// When a sync against the boat's WiFi address was last attempted, and whether it failed.
    /// </summary>
    static internal DateTime? WifiLastTriedAt { get; private set; }
    static internal bool WifiLastFailed { get; private set; }

    static async Task<bool> SyncCoreAsync(
        string baseUrl,
        Func<Task<bool>>? mayApplyNow)
    {
        // Every message from the previous run is cleared first, so a stale reason never outlives a
        // new attempt.
        LastError = null;
        BoatMergeService.ResetReport();
        CrewDetailsRequest.ResetSyncNote();

        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            LastError = "Boat server URL not set.";
            return false;
        }
        // The key handed out here is zeroed in the finally below, and never before the sync has
        // finished with it.
        if (!BoatChannel.TryGetCredentials(out var boatId, out var crewId, out var key, out var why))
        {
            LastError = why;
            return false;
        }

        // The address may be a Bonjour name; keep the lookup for it alive while this sync runs.
        using var lookup = MdnsResponder.HoldForLookup(baseUrl);
        try
        {
            // An admin takes the boat's state through the merge rather than through a plain pull,
            // and returns before the state request below.
            if (Capabilities.SyncsAsAdmin)
            {
                // Keys, code and trims: merged before anything else is sent.
                var (ok, why2) = await BoatMergeService.MergeAsync(
                    Http, baseUrl, boatId, crewId, key, mayApplyNow);
                if (!ok)
                {
                    LastError = why2;
                    return false;
                }

                // Claims the crew line before the profile and systems are pushed.
                await BoatClaimService.TryClaimAsync();

                // Then what the phone wrote: the profile and anything the boat asked for.
                CrewDetailsRequest.ResolveAfterPush(await BoatProfileService.TryPushAsync());
                // These pushes report their own problems through their own services, so a failure
                // in one of them still leaves the sync reported as a success.
                await BoatSystemsService.TryPushAsync();
                // Unlike the path below, the admin path does not sync the checklist after the
                // swap.
                await BoatCvService.TrySwapAsync();
                return true;
            }

            // Sealed like every other session: signed with the crew line's key and answered in kind.
            var got = await GetStateAsync(
                baseUrl, boatId, crewId, key, StateRequest);
            if (!got.Ok)
            {
                // A refusal without its own explanation falls back to the status code, for example
                // "(403)".
                LastError = got.Error
                    ?? $"The boat server returned an error ({got.Status}).";
                return false;
            }

            BoatStateDto? dto;
            try
            {
                dto = JsonSerializer.Deserialize<BoatStateDto>(got.Body, StateReadOptions);
            }
            catch (JsonException je)
            {
                // The reply opened and was not a boat document.
                CrashLog.Record("Boat sync (reading the scrambled reply)", je);
                LastError = "The boat's reply opened but wasn't a boat document (" + Tidy(je.Message) + ").";
                return false;
            }
            if (dto == null)
            {
                LastError = "Boat server returned an empty response.";
                return false;
            }

            // The pulled state brings the data setup but never the code; only the admin merge
            // takes the code.
            var error = BoatStateExport.Apply(
                dto, allowDifferentBoat: false, keepRaceStateIfAhead: true);
            if (error != null)
            {
                LastError = error;
                return false;
            }

            // Carried on the state just taken in: whether the boat is asking for the crew's details.
            CrewDetailsRequest.NoteFromBoat(dto.DetailsRequestedAt);

            // This admin merge runs only if the capability changed after the admin branch above
            // was passed over.
            if (Capabilities.SyncsAsAdmin)
            {
                var (ok, why2) = await BoatMergeService.MergeAsync(
                    Http, baseUrl, boatId, crewId, key, mayApplyNow);
                if (!ok)
                {
                    // The pull already applied; the merge problem is only noted.
                    BoatMergeService.NoteFollowUpProblem(why2);
                }
            }

            // Then what the phone wrote: the profile and anything the boat asked for.
            await BoatClaimService.TryClaimAsync();
            CrewDetailsRequest.ResolveAfterPush(await BoatProfileService.TryPushAsync());
            await BoatSystemsService.TryPushAsync();

            await BoatCvService.TrySwapAsync();

            // And the checklist, after the swap above, which can change what the checklist is.
            await BoatChecklistService.TrySyncAsync();
            return true;
        }
        catch (Exception ex)
        {
            // Network failures get plain-language guidance and are not logged as crashes;
            // everything else is logged with its type name.
            if (Unreachable(ex))
            {
                LastError = UnreachableMessage(baseUrl, ex);
            }
            else
            {
                CrashLog.Record("Boat sync", ex);
                LastError = ex.GetType().Name + ": " + Tidy(ex.Message);
            }
            return false;
        }
        finally
        {
            // Runs on every exit, including the early returns inside the try, so the key never
            // stays in memory after a sync.
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(key);
        }
    }

    /// <summary>
    /// The automatic sync run in the background. Does nothing without a boat address, a key,
    /// or the ability to follow a boat server, nothing against this phone's own server, and
    /// nothing on an iPhone before a boat server has answered it once.
    /// </summary>
    internal static async Task<bool> TryAutomaticAsync(
        Func<Task<bool>>? mayApplyNow)
    {
        try
        {
            var url = (AppSettings.BoatServerUrl ?? "").Trim();
            var goes = url.Length > 0 && BoatChannel.HasKey
                && Capabilities.CanFollowBoatServer;
            // A missing address, missing key or unsupported phone is a quiet skip, not an error.
            if (!goes) return false;

            // Syncing with its own server would replace what it owns with an imported copy.
            if (IsThisPhone(url)) return false;

            // On an iPhone the background sync waits until a manual sync has reached a boat once,
            // since only that sets the confirmed flag.
            if (DeviceInfo.Platform == DevicePlatform.iOS &&
                !Preferences.Get(LanContactConfirmedKey, false)) return false;

            var ok = await SyncAsync(url, mayApplyNow);
            if (ok)
            {
                // The notifications and the cloud copy are refreshed only after a successful sync,
                // because only then has new state been applied.
                WatchNotifications.RearmFromDiskAsync();

                CloudSync.NotifyChanged();
            }
            return ok;
        }
        catch (Exception ex)
        {
            // A background sync never throws to its caller; any failure is logged and reported as
            // false.
            CrashLog.Record("Boat sync (automatic)", ex);
            return false;
        }
    }

    /// <summary>
    /// Whether an automatic sync may be addressed to a boat, asked without sending anything.
    /// Checks the same conditions as <see cref="TryAutomaticAsync"/>.
    /// </summary>
    internal static bool MayReachHostQuietly()
    {
        var url = (AppSettings.BoatServerUrl ?? "").Trim();
        if (url.Length == 0 || !BoatChannel.HasKey ||
            !Capabilities.CanFollowBoatServer) return false;
        // These checks must stay in step with TryAutomaticAsync, or this answer will disagree with
        // what an automatic sync does.
        if (IsThisPhone(url)) return false;
        if (DeviceInfo.Platform == DevicePlatform.iOS &&
            !Preferences.Get(LanContactConfirmedKey, false)) return false;
        return true;
    }

    /// <summary>
    /// This phone's own boat server.
    /// </summary>
    static bool IsThisPhone(string url)
    {
        if (!BoatServer.IsRunning) return false;
        var norm = NormalizeUrl(url);
        // The address is compared with both of this server's addresses, so either form the user
        // typed is recognised.
        return norm == NormalizeUrl(BoatServer.Url) || norm == NormalizeUrl(BoatServer.HostUrl);
    }

    /// <summary>
    /// Asks a boat server for its state, and on an iPhone remembers that somebody has actually
    /// answered.
    /// </summary>
    internal static async Task<LanSealClient.Result> GetStateAsync(
        string baseUrl, Guid boatId, Guid crewId, byte[] key, byte[] request)
    {
        // Only an iPhone that has never reached a boat retries; every other call tries once.
        var patient = DeviceInfo.Platform == DevicePlatform.iOS &&
                      !Preferences.Get(LanContactConfirmedKey, false);
        var clock = System.Diagnostics.Stopwatch.StartNew();
        while (true)
        {
            try
            {
                var answer = await LanSealClient.PostAsync(
                    Http, baseUrl, "/api/state", "state", boatId, crewId, key, request);
                // Any answer, even a refusal, proves a boat server can be reached, so the flag is
                // set before the result is checked.
                if (patient) Preferences.Set(LanContactConfirmedKey, true);
                return answer;
            }
            catch (Exception ex) when (
                patient && Unreachable(ex) && clock.Elapsed < FirstContactWindow)
            {
                // A first contact keeps trying for a while before giving up.
                await Task.Delay(FirstContactGap);
            }
        }
    }

    /// <summary>
    /// The message for a sync that never got an answer, telling apart a blocked local network,
    /// a name that won't resolve, and a host that didn't answer.
    /// </summary>
    static string UnreachableMessage(string baseUrl, Exception ex)
    {
        var norm = baseUrl.TrimEnd('/');
        // A blocked local network is checked first because its remedy is a single switch and no
        // other advice applies.
        if (LocalNetworkBlocked(ex))
        {
            return "This iPhone is stopping SyneVan from talking to other devices on the WiFi.\n\n" +
                   "Open Settings ▸ Privacy & Security ▸ Local Network, switch SyneVan on, then sync again.\n\n" +
                   "(Trying " + norm + ")";
        }
        var host = HostOf(norm);
        var notFound = NameNotFound(ex);
        // A timeout means something was at the address but did not answer in time; any other
        // failure means it couldn't be reached at all.
        var peer = TimedOut(ex) ? "The host phone didn't answer at " + norm + "." : "Couldn't reach the host phone at " + norm + ".";
        var what = notFound
            ? "This phone can't find a phone called \"" + host + "\" on this WiFi.\n\nThat usually means the host phone isn't sharing right now, or this WiFi doesn't pass names between phones. Try this:\n" +
              "• On the host phone: Settings ▸ Sharing ▸ Start sharing. The button reads \"Stop sharing\" once it's on.\n" +
              "• Then, here, tap Set URL and type the number address that phone shows (it looks like http://192.168.1.42:8765), or tap Scan QR.\n" +
              "• Both phones need to be on the same WiFi."
            : peer + "\n\nThe host phone has to be sharing at the moment you sync. On that phone: Settings ▸ Sharing ▸ Start sharing. The button reads \"Stop sharing\" once it's on. Both phones also need to be on the same WiFi.";
        // On an iPhone the local network permission can be the cause of any of these.
        if (DeviceInfo.Platform == DevicePlatform.iOS)
            what +=
                "\n\nOn an iPhone, SyneVan also needs permission to find devices on the WiFi. If iOS asked and you said No — or you never saw it ask — switch SyneVan on in Settings ▸ Privacy & Security ▸ Local Network.";
        // This is added to the other advice rather than replacing it, because the phone's own
        // report may lag behind the real connection.
        if (Connectivity.Current.NetworkAccess == NetworkAccess.None)
            what += "\n\nThis phone also says it isn't connected to any network at the moment.";
        return what + "\n\n(Technical detail: " + Detail(ex) + ")";
    }

    /// <summary>
    /// Falls back to the whole address when it can't be read as an absolute URI, so the message
    /// always names something.
    /// </summary>
    static string HostOf(string address) =>
        Uri.TryCreate(address, UriKind.Absolute, out var u) && u.Host.Length > 0 ? u.Host : address;

    /// <summary>
    /// Whether the host name could not be resolved, as a socket error or as any of the
    /// platforms' messages for it.
    /// </summary>
    internal static bool NameNotFound(Exception ex)
    {
        // The whole chain of inner exceptions is searched, because the HTTP layer wraps the socket
        // error.
        for (Exception? e = ex; e != null; e = e.InnerException)
        {
            if (e is System.Net.Sockets.SocketException se &&
                (se.SocketErrorCode == System.Net.Sockets.SocketError.HostNotFound ||
                 se.SocketErrorCode == System.Net.Sockets.SocketError.NoData)) return true;
            var message = e.Message;
            // The platforms word the same failure differently, so the message text is matched as
            // well as the error code.
            if (message.Contains("EAI_NODATA", StringComparison.OrdinalIgnoreCase) ||
                message.Contains("EAI_NONAME", StringComparison.OrdinalIgnoreCase) ||
                message.Contains("No address associated with hostname", StringComparison.OrdinalIgnoreCase) ||
                message.Contains("Unable to resolve host", StringComparison.OrdinalIgnoreCase) ||
                message.Contains("No such host is known", StringComparison.OrdinalIgnoreCase) ||
                message.Contains("Name or service not known", StringComparison.OrdinalIgnoreCase) ||
                message.Contains("hostname could not be found", StringComparison.OrdinalIgnoreCase) ||
                message.Contains("nodename nor servname", StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    /// <summary>iOS has denied the app access to the local network.</summary>
    static bool LocalNetworkBlocked(Exception ex)
    {
        for (Exception? e = ex; e != null; e = e.InnerException)
            if (e.Message.Contains("Local network prohibited", StringComparison.OrdinalIgnoreCase))
                return true;
        return false;
    }

    static string Detail(Exception ex)
    {
        // The innermost message is the one worth reading.
        var inner = Innermost(ex).Message;
        // Falls back to the outer message when the innermost one is blank.
        return Tidy(string.IsNullOrWhiteSpace(inner) ? ex.Message : inner);
    }

    /// <summary>
    /// Apple's network errors arrive as "Error Domain=NSURLErrorDomain Code=-1004 … NSErrorFailingURLStringKey=http://…/sync …",
    /// which tells a user nothing. The part that matters is the first sentence in quotes.
    /// </summary>
    static string Tidy(string message)
    {
        var m = (message ?? "").Trim();
        if (m.StartsWith("Error Domain=", StringComparison.Ordinal))
        {
            // Takes the first quoted sentence in the message, as in the summary's NSURLErrorDomain
            // example.
            var sentence = System.Text.RegularExpressions.Regex.Match(m, "\"([^\"]+)\"");
            if (sentence.Success) return sentence.Groups[1].Value.Trim();
        }
        // Anything longer than 220 characters is cut and ends with an ellipsis, so a long message
        // can't swamp the dialog.
        return m.Length > 220 ? m[..220] + "…" : m;
    }

    /// <summary>True when the failure was a network failure rather than a bad response.</summary>
    internal static bool Unreachable(Exception ex) => NetFailure.Unreachable(ex);

    static bool TimedOut(Exception ex)
    {
        for (Exception? e = ex; e != null; e = e.InnerException)
        {
            if (e is System.TimeoutException or TaskCanceledException) return true;
            // The type is matched by name so that a socket timeout from another platform is caught
            // without referring to its type here.
            if ((e.GetType().FullName ?? "").EndsWith("SocketTimeoutException", StringComparison.Ordinal)) return true;
        }
        return false;
    }

    static Exception Innermost(Exception ex)
    {
        while (ex.InnerException != null) ex = ex.InnerException;
        return ex;
    }

    internal static string NormalizeUrl(string? u) =>
        (u ?? "").Trim().TrimEnd('/').ToLowerInvariant();
}
