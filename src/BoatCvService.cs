using System.Net.Http.Json;

namespace SyneVan;

/// <summary>
///     Swap each crew's CV over the boat's WiFi.
/// </summary>
internal static class BoatCvService
{
    /// <summary>Filled when a swap returns false.</summary>
    internal static string LastError { get; private set; }

    /// <summary>A phone asks the host to swap; says true when it did.</summary>
    internal static async Task<bool> TrySwapAsync()
    {
        // Cleared first, so an early false from a blank URL carries no stale error.
        LastError = null;
        var baseUrl = (AppSettings.BoatServerUrl ?? "").Trim().TrimEnd('/');
        if (baseUrl.Length == 0) return false; // not on the boat's WiFi

        if (!BoatChannel.TryGetCredentials(out var boatId, out var crewId, out var key, out var why))
        {
            LastError = why;
            return false;
        }

        try
        {
            return await SwapAsync(baseUrl, boatId, crewId, key);
        }
        finally
        {
            // the boat's CV key, wiped as soon as the swap is done with it
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(key);
        }
    }

    /// <summary>
    ///     This member's own CV, onward, so every mate holds it.
    /// </summary>
    internal static void SendOwnSoon() => Task.Run(async () =>
    {
        try
        {
            // through cloud mail when it can send, else over the WiFi
            if (CloudMail.CanSend && (await CloudMail.SendAsync(force: true)).Ok) return;
            await TrySwapAsync();
        }
        catch (Exception ex) { CrashLog.Record("Crew CVs (sending)", ex); }
    });

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    private static async Task<bool> SwapAsync(string baseUrl, Guid boatId, Guid crewId, byte[] key)
    {
        // The lookup is held for the whole swap and let go by the using when the method leaves, on
        // success or failure alike.
        using var lookup = MdnsResponder.HoldForLookup(baseUrl);
        try
        {
            var member = FileManager.LoadAllKnownCrew().FirstOrDefault(c => c.Id == crewId);
            // A member not found among the known crew sends no own CV.
            string own = member != null ? CrewCvs.OwnToSend(boatId, member) : null;
            // Only an admin sends the CVs it holds; any other member sends an empty set, so the
            // reply is its only way to learn the others.
            var held = Capabilities.SyncsAsAdmin ? CrewCvs.Held() : new List<CloudCopy.CvItem>();
            var body = System.Text.Encoding.UTF8.GetBytes(CrewCvRules.WifiRequest(own, held));
            // the host's size limit
            if (body.Length > LanSeal.MaxRequestBytesFor("cvs"))
                body = System.Text.Encoding.UTF8.GetBytes(CrewCvRules.WifiRequest(own, new List<CloudCopy.CvItem>())); // own CV alone

            // sealed, so the CVs aren't carried in clear on the WiFi
            var r = await LanSealClient.PostAsync(
                Http, baseUrl, "/api/cvs", "cvs", boatId, crewId, key, body);
            if (!r.Ok)
            {
                LastError = r.Error ?? $"The host phone didn't take the CVs ({r.Status}).";
                return false;
            }
            if (!CrewCvRules.TryReadWifiReply(r.Body, out var theirs))
            {
                LastError = "The host phone's answer had no CVs in it.";
                return false;
            }
            // Cloud sync is told only when the merge changed something.
            if (CrewCvs.MergeIn(theirs)) CloudSync.NotifyChanged();
            return true;
        }
        catch (Exception ex)
        {
            // An unreachable host is a normal state off the boat, so only other failures are
            // logged; LastError is set either way.
            if (!NetFailure.Unreachable(ex))
                CrashLog.Record("Crew CVs (over the WiFi)", ex);
            LastError = ex.Message;
            return false;
        }
    }
}
