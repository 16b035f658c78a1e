/*
 * Sends this phone's timing, built by SharedTiming as JSON, over up to two routes: online through
 * CloudMail when it can send, and as a sealed POST to the host phone's WiFi service when a server
 * URL is set and boat credentials are available. ShareAsync collects each route's failure text
 * separately, and PostAsync reports its failure by writing LastError, which ShareAsync then reads
 * back. LastError and LastResult are static and reset at the start of every share, so callers read
 * them after the awaited call.
 */
using System.Text.Json;

namespace SyneVan;

public static class BoatTimingService
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    public static string? LastError { get; private set; }
    public static string? LastResult { get; private set; }

    /// <summary>
    /// Needs boat, crew id and invite token, plus at least one route: a server URL or an online
    /// sender.
    /// </summary>
    public static bool CanShare =>
        AppSettings.BoatId != null
        && AppSettings.MyCrewId != null
        && !string.IsNullOrWhiteSpace(AppSettings.MyInviteToken)
        && (!string.IsNullOrWhiteSpace(AppSettings.BoatServerUrl) || CloudMail.CanSend);

    public static async Task<bool> ShareAsync()
    {
        // Cleared first so text from an earlier share never shows beside this one's outcome.
        LastError = null;
        LastResult = null;
        try
        {
            if (!CanShare)
            {
                LastError = "This phone isn't set up to send anything to the boat yet.";
                return false;
            }

            string? json = SharedTiming.Build(FileManager.LoadMarkPings(), DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            if (json is null) { LastError = "Nothing has been timed on this phone yet."; return false; }

            // It goes where the rest of the crew's does: online when this phone can, and over the WiFi
            // when the boat's service is in reach, which is how it gets there on a boat with no signal.
            bool wentOnline = false;
            bool wentOverWifi = false;
            string? onlineProblem = null;
            string? wifiProblem = null;

            if (CloudMail.CanSend)
            {
                CloudMail.NoteTiming(json);
                CloudSync.Outcome onlineResult = await CloudMail.SendAsync(force: true);
                wentOnline = onlineResult.Ok;
                if (!onlineResult.Ok) onlineProblem = onlineResult.Message;
            }

            string baseUrl = (AppSettings.BoatServerUrl ?? "").Trim().TrimEnd('/');
            if (baseUrl.Length > 0)
            {
                if (BoatChannel.TryGetCredentials(out Guid boatId, out Guid crewId, out byte[]? key, out string? keyProblem))
                {
                    try
                    {
                        wentOverWifi = await PostAsync(baseUrl, boatId, crewId, key!, json);
                    }
                    finally
                    {
                        // Runs whether the post succeeded or threw, so the key bytes don't stay in
                        // memory after the send.
                        System.Security.Cryptography.CryptographicOperations.ZeroMemory(key!);
                    }
                    // PostAsync sets LastError on every false return, so the WiFi failure text is
                    // captured here.
                    if (!wentOverWifi) wifiProblem = LastError;
                }
                else
                {
                    wifiProblem = keyProblem;
                }
            }

            // A WiFi delivery wins the message, with a note added when the online send also
            // worked.
            if (wentOverWifi)
            {
                LastError = null;
                LastResult = "Sent to the host phone. The owner or an admin will see it on Mark ping as a round called \"From <your name>\"."
                             + (wentOnline ? " It is also left online for the other admins' phones." : "");
                return true;
            }
            if (wentOnline)
            {
                LastError = null;
                LastResult = "Left online. The owner's and admins' phones pick it up the next time they are online; "
                             + "with no internet, press Share again when this phone is on the same WiFi as the host phone.";
                return true;
            }

            // Keeps only the non-blank problems, space-separated; online "Offline." plus WiFi
            // "Timed out." gives "Offline. Timed out.".
            LastError = string.Join(" ", new[] { onlineProblem, wifiProblem }.Where(m => !string.IsNullOrWhiteSpace(m)));
            // Covers routes that failed without giving any text, such as a null outcome message or
            // key problem.
            if (LastError.Length == 0) LastError = "Couldn't reach the host phone or the online records.";
            return false;
        }
        catch (Exception ex)
        {
            CrashLog.Record("Share my timing", ex);
            LastError = ex.Message;
            return false;
        }
    }

    private static async Task<bool> PostAsync(string baseUrl, Guid boatId, Guid crewId, byte[] key, string json)
    {
        using IDisposable? lookup = MdnsResponder.HoldForLookup(baseUrl);
        try
        {
            // Stops before any request when the device reports no network at all.
            if (Microsoft.Maui.Networking.Connectivity.Current.NetworkAccess == Microsoft.Maui.Networking.NetworkAccess.None)
            {
                LastError = "No network. Connect to the same WiFi as the host phone first.";
                return false;
            }
            LanSealClient.Result r = await LanSealClient.PostAsync(Http, baseUrl, "/api/timing",
                "timing", boatId, crewId, key, System.Text.Encoding.UTF8.GetBytes(json));
            if (r.Ok) return true;
            // Falls back to the status code when the host gave no error text.
            LastError = r.Error ?? $"The host phone didn't take the timing ({r.Status}).";
            return false;
        }
        catch (Exception ex)
        {
            // Failures that only mean the host can't be reached aren't logged as crashes, but
            // their message still reaches the user.
            if (!NetFailure.Unreachable(ex)) CrashLog.Record("Share my timing (over the WiFi)", ex);
            LastError = ex.Message;
            return false;
        }
    }
}
