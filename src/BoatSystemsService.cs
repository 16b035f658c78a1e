using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SyneVan;

/// <summary>
/// Sends the watch systems this crew has written to the boat's server, where they are kept,
/// and asks it to remove them again.
///
/// The answer says how many were taken and why the rest were not.
/// </summary>
public static class BoatSystemsService
{
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };
    static readonly JsonSerializerOptions WireOptions = new();
    static readonly JsonSerializerOptions ResultReadOptions =
        new() { PropertyNameCaseInsensitive = true };

    public const int MaxPerPush = 50;

    public static string? LastError { get; private set; }

    /// <summary>What the last send came to, for the line under the button.</summary>
    public static string? LastResult { get; private set; }

    /// <summary>
    /// Whether there is anything to send to the boat: the phone can claim a crew line,
    /// and at least one own watch system is stored here.
    /// </summary>
    public static bool CanPush => BoatClaimService.CanClaim && HasSomethingToSend();

    static bool HasSomethingToSend()
    {
        // A store that can't be read counts as having nothing to send, so the check never throws.
        try { return FileManager.LoadMyCustomSystems().Count > 0; }
        catch { return false; }
    }

    /// <summary>
    /// Sends them while the crew can claim a line and the boat's address is known, and
    /// quietly does nothing otherwise.
    /// </summary>
    public static async Task<bool> TryPushAsync()
    {
        LastError = null;
        LastResult = null;
        // Without a claimable crew line, or without own systems, nothing is sent and no error is
        // set, so the sync shows no message for it.
        if (!BoatClaimService.CanClaim) return false;
        List<WatchSystemDefinition> systems;
        try { systems = FileManager.LoadMyCustomSystems(); }
        catch { return false; }
        if (systems.Count == 0) return false;

        var url = (AppSettings.BoatServerUrl ?? "").Trim().TrimEnd('/');
        if (url.Length == 0) return false;

        if (!BoatChannel.TryGetCredentials(out var boatId, out var crewId, out var key, out var why))
        {
            LastError = why;
            return false;
        }
        try
        {
            // Checked only after the credentials are read, so that the finally still zeroes the
            // key on this early return.
            if (Connectivity.Current.NetworkAccess == NetworkAccess.None)
            {
                LastError = "No network. Connect to the same WiFi as the host phone first.";
                return false;
            }
            return await SendAsync(url, boatId, crewId, key, systems);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
    }

    /// <summary>
    /// The explicit send behind the Send button on an own system's row. Tries the online
    /// route first where it is available, then the boat's address.
    /// </summary>
    public static async Task<bool> SendNowAsync()
    {
        LastError = null;
        LastResult = null;
        if (!CanPush) return false;

        string? onlineProblem = null;
        if (CloudMail.CanSend)
        {
            // If the online send works, the boat's address is never tried.
            var online = await CloudMail.SendAsync(force: true);
            if (online.Ok)
            {
                LastResult = "Left online for the owner's and admins' phones, which take it the next time they are online.";
                return true;
            }
            onlineProblem = online.Message;
        }

        if (string.IsNullOrWhiteSpace(AppSettings.BoatServerUrl))
        {
            // The online problem is preferred, because it explains why sending failed at all.
            LastError = onlineProblem ?? "This phone isn't set up to send anything to the boat yet.";
            return false;
        }
        var gone = await TryPushAsync();
        // When both routes fail, the online problem comes before the problem from the boat's
        // address, so the user sees both.
        if (!gone && onlineProblem != null) LastError = onlineProblem + " " + LastError;
        return gone;
    }

    /// <summary>
    /// Asks that one of this crew's own systems be removed — online where that is possible,
    /// and from the host phone.
    /// </summary>
    public static async Task<bool> TryRemoveAsync(string code)
    {
        LastError = null;
        LastResult = null;
        // An empty code has nothing to remove and counts as done.
        if (string.IsNullOrWhiteSpace(code)) return true;
        if (!BoatClaimService.CanClaim)
        {
            LastError = "This phone isn't paired to the boat by an invite, so it can't ask the host phone to remove anything.";
            return false;
        }

        var kept = false;
        if (CloudMail.CanSend)
        {
            CloudMail.NoteRemoval(code);
            // Once the removal is noted online, the request counts as passed on even if the host
            // phone can't be reached.
            kept = true;
        }

        var url = (AppSettings.BoatServerUrl ?? "").Trim().TrimEnd('/');
        if (url.Length == 0)
        {
            if (kept)
            {
                LastResult = "The owner's and admins' phones will be asked to remove their copy as soon as this phone is online.";
                return true;
            }
            LastError = "No boat address to ask.";
            return false;
        }
        if (!BoatChannel.TryGetCredentials(out var boatId, out var crewId, out var key, out var why))
        {
            if (kept)
            {
                LastResult = "The owner's and admins' phones will be asked online to remove their copy.";
                return true;
            }
            LastError = why;
            return false;
        }
        try
        {
            if (Connectivity.Current.NetworkAccess == NetworkAccess.None)
            {
                if (kept)
                {
                    LastResult = "The owner's and admins' phones will be asked online to remove their copy.";
                    return true;
                }
                LastError = "No network. Connect to the same WiFi as the host phone first.";
                return false;
            }
            // An empty list of systems with one name to remove makes this a removal only, which
            // Describe reports differently.
            var removed = await SendAsync(url, boatId, crewId, key, [], [code.Trim()]);
            if (!removed && kept)
            {
                // The host phone's error is cleared because the online note already covers the
                // removal.
                LastError = null;
                LastResult = "The host phone wasn't reached, so the owner's and admins' phones will be asked online to remove their copy.";
                return true;
            }
            return removed;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
    }

    /// <summary>
    /// A list of them to the boat, gathered up as it is.
    /// <paramref name="remove"/> asks the boat to forget the named systems instead.
    /// </summary>
    public static async Task<bool> SendAsync(
        string baseUrl, Guid boatId, Guid crewId, byte[] key,
        List<WatchSystemDefinition> systems, List<string>? remove = null)
    {
        LastError = null;
        LastResult = null;

        baseUrl = (baseUrl ?? "").Trim().TrimEnd('/');
        if (baseUrl.Length == 0)
        {
            LastError = "No boat address to send to.";
            return false;
        }
        var removing = remove is { Count: > 0 };

        using var lookup = MdnsResponder.HoldForLookup(baseUrl);
        try
        {
            var body = new ShareDto
            {
                Systems = systems.Take(MaxPerPush).ToList(),
                Remove = removing ? remove!.Take(MaxPerPush).ToList() : [],
            };
            var json = JsonSerializer.SerializeToUtf8Bytes(body, WireOptions);

            var got = await LanSealClient.PostAsync(
                Http, baseUrl, "/api/systems", "systems", boatId, crewId, key, json);
            if (got.Ok)
            {
                var result = ReadResult(got.Body);
                if (removing)
                {
                    // An answer with nothing in Removed means the boat predates removal.
                    if (result?.Removed == null)
                    {
                        LastError = "The host phone is running an older version of SyneVan that can't remove watch systems. Update it, or remove the system there.";
                        return false;
                    }
                }
                LastResult = Describe(result, body.Systems.Count > 0, removing);
                return true;
            }
            LastError = got.Error ?? $"The boat refused the systems ({got.Status}).";
            return false;
        }
        catch (Exception ex)
        {
            // The raw exception message is shown, without the plain-language guidance the boat
            // sync gives.
            LastError = ex.Message;
            return false;
        }
    }

    static ResultDto? ReadResult(byte[] body)
    {
        // An answer that can't be read gives null, which Describe reports as a plain "Sent".
        try { return JsonSerializer.Deserialize<ResultDto>(body, ResultReadOptions); }
        catch { return null; }
    }

    static string Describe(ResultDto? r, bool sent, bool removing)
    {
        if (r == null) return "Sent to the boat.";
        // A removal only: report what the boat did with its copy.
        if (removing && !sent)
        {
            return r.Removed.GetValueOrDefault() > 0
                ? "The host phone has removed its copy."
                : "The host phone didn't hold a copy of it.";
        }
        // Added and updated together count as taken; with 2 added and 1 updated, the line reads
        // "took 3 of your watch systems".
        var held = r.Added + r.Updated;
        var line = held <= 0
            ? (r.Skipped > 0 ? "The boat took none of your watch systems." : "The boat already has all of your watch systems.")
            : $"The boat took {held} of your watch system{(held == 1 ? "" : "s")}.";
        if (r.Skipped > 0)
            line += $" {r.Skipped} not taken — the boat already has a system of that name made by someone else, or it uses the name of a standard system.";
        return line;
    }

    sealed class ShareDto
    {
        [JsonPropertyName("systems")]
        public List<WatchSystemDefinition> Systems { get; set; } = [];

        [JsonPropertyName("remove")]
        public List<string> Remove { get; set; } = [];
    }

    sealed class ResultDto
    {
        [JsonPropertyName("added")] public int Added { get; set; }
        [JsonPropertyName("updated")] public int Updated { get; set; }
        [JsonPropertyName("skipped")] public int Skipped { get; set; }
        // Absent from a boat that predates removal, which leaves it null.
        [JsonPropertyName("removed")] public int? Removed { get; set; }
    }
}
