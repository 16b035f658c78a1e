/*
 * Sends a crew member's contact suggestion to the boat. SuggestAsync checks CanSuggest, tries
 * CloudMail first, and only when that fails or cannot send does it post over the local network
 * through SendAsync, using credentials from BoatChannel. LastError is a shared static that each
 * call resets, so SuggestAsync reads problems from SendAsync after it returns and prepends any
 * earlier online failure.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SyneVan;

// A crew member offers the boat a contact. The suggestion goes online through the mail
// relay when possible, otherwise as a sealed message to the boat over its local network.
public static class BoatSuggestionService
{
    /// <summary>
    /// One client for every local post; the 10-second timeout bounds how long a call can wait on an
    /// unreachable boat.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    /// <summary>
    /// Static, so concurrent calls overwrite each other's message.
    /// </summary>
    public static string? LastError { get; private set; }

    // Online first; if that fails or is unavailable, send to the boat's local address.
    public static async Task<bool> SuggestAsync(ContactEntry contact)
    {
        LastError = null;

        if (!CanSuggest)
        {
            LastError = "This device isn't set up to send anything to the boat yet.";
            return false;
        }

        string? onlineProblem = null;

        // A failed cloud send does not stop the call: its message is kept and later shown alone or
        // in front of the local error.
        if (CloudMail.CanSend)
        {
            CloudMail.NoteSuggestion(contact);

            var queued = await CloudMail.SendAsync(true);
            if (queued.Ok) return true;

            onlineProblem = queued.Message;
        }

        // Checked before the network is looked at, so a device without a boat address is
        // told that first.
        var baseUrl = (AppSettings.BoatServerUrl ?? "").Trim().TrimEnd('/');
        if (baseUrl.Length == 0)
        {
            // Without a boat address, the online failure is the more useful message, when there is
            // one.
            LastError =
                onlineProblem
                ?? "This device isn't set up to send anything to the boat yet.";
            return false;
        }

        if (!BoatChannel.TryGetCredentials(out var boatId, out var crewId, out var key, out var payloadProblem))
        {
            LastError = payloadProblem;
            return false;
        }

        try
        {
            // A device with no network at all fails here rather than waiting out the HTTP timeout.
            if (Microsoft.Maui.Networking.Connectivity.Current.NetworkAccess ==
                Microsoft.Maui.Networking.NetworkAccess.None)
            {
                LastError =
                    onlineProblem
                    ?? "No network. Connect to the same WiFi as the host phone first.";
                return false;
            }

            // SendAsync clears LastError first, so the online problem is added afterwards, giving
            // "online message" then a space and the local message.
            var ok = await SendAsync(baseUrl, boatId, crewId, key, contact);
            if (!ok && onlineProblem is not null)
                LastError = onlineProblem + " " + LastError;
            return ok;
        }
        finally
        {
            // The key is cleared on every exit from the try, including the early return and any
            // exception.
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(key);
        }
    }

    /// <summary>
    /// Needs boat id, crew id and invite token, plus either a boat address or working cloud mail.
    /// </summary>
    public static bool CanSuggest =>
        AppSettings.BoatId.HasValue && AppSettings.MyCrewId.HasValue && !string.IsNullOrWhiteSpace(AppSettings.MyInviteToken)
        && (!string.IsNullOrWhiteSpace(AppSettings.BoatServerUrl) || CloudMail.CanSend);

    public static async Task<bool> SendAsync(
        string baseUrl, Guid boatId, Guid crewId, byte[] key, ContactEntry contact)
    {
        LastError = null;

        baseUrl = (baseUrl ?? "").Trim().TrimEnd('/');
        if (baseUrl.Length == 0)
        {
            LastError = "No boat address to send to.";
            return false;
        }

        // The hold lasts until the method returns, because the using is disposed then.
        using var lookup = MdnsResponder.HoldForLookup(baseUrl);

        try
        {
            // Null fields become empty strings and all are trimmed before serialising.
            var inner = JsonSerializer.SerializeToUtf8Bytes(new SuggestDto
            {
                Name = (contact.Name ?? "").Trim(),
                Surname = (contact.Surname ?? "").Trim(),
                Phone = (contact.Phone ?? "").Trim(),
                Email = (contact.Email ?? "").Trim(),
                Notes = (contact.Notes ?? "").Trim()
            });

            var posted = await LanSealClient.PostAsync(
                Http, baseUrl, "/api/suggest-contact", "suggest",
                boatId, crewId, key, inner);

            if (posted.Ok) return true;

            // When no error text comes back, the HTTP status is reported instead.
            LastError = posted.Error ?? $"The boat refused the suggestion ({posted.Status}).";
            return false;
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            return false;
        }
    }

    sealed class SuggestDto
    {
        [JsonPropertyName("name")] public string Name { get; set; } = "";
        [JsonPropertyName("surname")] public string Surname { get; set; } = "";
        [JsonPropertyName("phone")] public string Phone { get; set; } = "";
        [JsonPropertyName("email")] public string Email { get; set; } = "";
        [JsonPropertyName("notes")] public string Notes { get; set; } = "";
    }
}
