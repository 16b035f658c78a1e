using System.Net.Http;
using System.Text.Json;
using Microsoft.Maui.Networking;

namespace SyneVan;

/// <summary>
/// Sends this phone's own crew details to the boat's host phone, so the host is not
/// the only one holding everyone's phone numbers.
/// </summary>
public static class BoatProfileService
{
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    /// <summary>What went wrong the last time a send failed, for Settings ▸ Sharing ▸ Last error.</summary>
    public static string? LastError { get; private set; }

    /// <summary>When this phone last got a reply from the boat (null if it never has this run).</summary>
    public static DateTime? LastSentAt { get; private set; }

    /// <summary>Whether this phone has a boat key at all.</summary>
    public static bool HasKey => BoatChannel.HasKey;

    /// <summary>
    /// True only when this phone may claim its place on the boat AND has something
    /// about themselves to send.
    /// </summary>
    public static bool CanPush => BoatClaimService.CanClaim && HasSomethingToSend();

    static bool HasSomethingToSend()
    {
        // needs someone's own crew record to have anything to send
        var me = MyRow();
        // Matches the check in TryPushAsync, so CanPush and an actual send agree.
        return me is not null && !ProfileDetails.From(me).IsEmpty; // no point sending an empty record
    }

    /// <summary>This phone's own live row off the local list, or null early in startup before it's loaded.</summary>
    static CrewMember? MyRow()
    {
        try
        {
            if (AppSettings.MyCrewId is not { } me) return null;            // not set yet early in startup
            return FileManager.LoadAllKnownCrew().FirstOrDefault(c => c.Id == me); // the crew member on this device
        }
        catch (Exception) { return null; } // best-effort — the next send will retry
    }

    /// <summary>
    /// Sends the update now if it can. Safe to call when switching to the Crew tab,
    /// which is when it most needs to go: somebody only finds out the host has
    /// details for them when they come and look.
    /// </summary>
    public static async Task<bool> TryPushAsync()
    {
        LastError = null;
        // Each early return leaves LastError null: these are "nothing to do", not failures.
        if (!BoatClaimService.CanClaim) return false;
        var me = MyRow();
        if (me is null) return false;
        if (ProfileDetails.From(me).IsEmpty) return false;              // no point sending an empty record

        var baseUrl = (AppSettings.BoatServerUrl ?? "").Trim().TrimEnd('/');
        if (baseUrl.Length == 0) return false;

        // On failure the last out value holds the reason, shown as the error.
        if (!BoatChannel.TryGetCredentials(out var boatId, out var crewId, out var key, out var hex))
        { LastError = hex; return false; }

        try
        {
            // An early exit with no network, before the send is attempted; the finally still wipes
            // the key.
            if (Connectivity.Current.NetworkAccess == NetworkAccess.None)
            { LastError = "No network. Connect to the same WiFi as the host phone first."; return false; }
            return await SendProfileAsync(baseUrl, boatId, crewId, key, me);
        }
        catch (Exception ex) { LastError = ex.Message; return false; }
        finally
        {
            // This method owns the key it got from the channel, so it is zeroed here on every
            // path, including the early returns inside the try.
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(key);
        }
    }

    /// <summary>Fire and forget, for saving a person's own details.</summary>
    public static void PushSoon()
    {
        // Exceptions are caught inside the task so the discarded task never leaves an unobserved
        // fault.
        _ = Task.Run(async () => { try { await TryPushAsync(); } catch (Exception ex) { LastError = ex.Message; } });
        // The same change goes to the relay too, independently of the LAN send.
        if (CloudMail.CanSend) CloudMail.SendSoon();
    }

    /// <summary>
    /// The actual send, split out so it can be tried against a fake host without
    /// going through QR codes or the phone's current state.
    /// </summary>
    public static async Task<bool> SendProfileAsync(
        string baseUrl, Guid boatId, Guid crewId, byte[] key, CrewMember me)
    {
        LastError = null;
        baseUrl = (baseUrl ?? "").Trim().TrimEnd('/');
        if (baseUrl.Length == 0) { LastError = "No boat address to send to."; return false; }

        try
        {
            var payload = JsonSerializer.SerializeToUtf8Bytes(ProfileDetails.From(me));
            var got = await LanSealClient.PostAsync(
                Http, baseUrl, "/api/profile", "profile", boatId, crewId, key, payload);
            if (got.Ok) { LastSentAt = DateTime.Now; return true; }
            LastError = got.Error ?? $"The boat refused the update ({got.Status}).";
            return false;
        }
        catch (Exception ex)
        {
            // An unreachable host gets a retry hint; any other failure shows the exception's own
            // text.
            LastError = BoatSyncService.Unreachable(ex)
                ? "The host phone couldn't be reached. Your details will go the next time you sync on the same WiFi, with that phone sharing."
                : ex.Message;
            return false;
        }
        // The key belongs to the caller, which wipes it; it is not zeroed here.
    }
}
