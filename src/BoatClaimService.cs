using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SyneVan;

/// <summary>
/// Identifies this phone to the boat's host phone, using the invite's key as
/// proof. It also reports why the boat refused when it says no.
/// </summary>
public static class BoatClaimService
{
	/// <summary>Why the last claim didn't take, for the UI; null after a success.</summary>
	public static string? LastError { get; private set; }

	/// <summary>
	/// True when this phone has a boat, a crew id and an invite token, and has
	/// either a boat server address or a way to send by mail.
	/// </summary>
	public static bool CanClaim =>
		AppSettings.BoatId is not null && AppSettings.MyCrewId is not null &&
		!string.IsNullOrWhiteSpace(AppSettings.MyInviteToken) &&
		(!string.IsNullOrWhiteSpace(AppSettings.BoatServerUrl) || CloudMail.CanSend);

	/// <summary>
	/// Sends this phone's claim to the boat server address it has saved.
	/// Returns false when there is nothing to claim, no network, or the claim
	/// failed; <see cref="LastError"/> says why.
	/// </summary>
	public static async Task<bool> TryClaimAsync()
	{
		LastError = null;
		if (!CanClaim)
			return false;
		// CanClaim also passes with mail alone, but this path needs an address, so it stops here
		// quietly.
		var baseUrl = (AppSettings.BoatServerUrl ?? "").Trim().TrimEnd('/');
		if (baseUrl.Length == 0)
			return false;
		if (!BoatChannel.TryGetCredentials(out var boatId, out var crewId, out var key, out var problem))
		{
			LastError = problem;
			return false;
		}
		try
		{
			// With no network at all there is no point trying.
			if (Microsoft.Maui.Networking.Connectivity.Current.NetworkAccess ==
					Microsoft.Maui.Networking.NetworkAccess.None)
			{
				LastError = "No network. Connect to the same WiFi as the host phone first.";
				return false;
			}
			return await SendClaimAsync(baseUrl, boatId, crewId, key, AppSettings.PersonId);
		}
		finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(key); }
	}

	/// <summary>
	/// Sends a claim to the given boat address with the given credentials.
	/// Success is recorded in AppSettings.MyClaimVerifiedAt. A definite refusal
	/// (401, 404 or 409) is recorded in MyClaimRejectedReason. Returns true when
	/// the boat took the claim.
	/// </summary>
	public static async Task<bool> SendClaimAsync(
		string baseUrl, Guid boatId, Guid crewId, byte[] key, Guid personId)
	{
		LastError = null;
		baseUrl = (baseUrl ?? "").Trim().TrimEnd('/');
		if (baseUrl.Length == 0)
		{
			LastError = "No boat address to send to.";
			return false;
		}
		try
		{
			var body = JsonSerializer.SerializeToUtf8Bytes(new ClaimDto { Person = personId.ToString() });
			var result = await LanSealClient.PostAsync(
				Http, baseUrl, "/api/claim", "claim", boatId, crewId, key, body);
			if (result.Ok)
			{
				// The verified time is local time, and any earlier refusal is cleared.
				AppSettings.MyClaimVerifiedAt = DateTime.Now;
				AppSettings.MyClaimRejectedReason = null;
				return true;
			}
			LastError = result.Error
				?? $"The boat refused the claim ({result.Status}).";
			// Only a response the client could read counts as a definite refusal. Other statuses
			// and transport errors leave any saved reason alone.
			if (result.Understood && result.Status
				is 401
				or 404
				or 409)
				AppSettings.MyClaimRejectedReason = LastError;
			return false;
		}
		catch (Exception ex)
		{
			LastError = ex.Message;
			return false;
		}
	}

	/// <summary>
	/// One shared client is reused across claims instead of making a new one per call.
	/// </summary>
	static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

	sealed class ClaimDto
	{
		[JsonPropertyName("person")]
		public string Person { get; set; } = "";
	}
}
