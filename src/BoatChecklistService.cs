using System.Text.Json;

namespace SyneVan;

/// <summary>
/// Pushes this phone's checklists shelf to the boat's host phone. It then takes
/// back the shared shelf that the host phone answers with.
/// </summary>
internal static class BoatChecklistService
{
	static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

	/// <summary>
	/// The reason the last push failed, in plain words. Null after a success.
	/// </summary>
	internal static string? LastError { get; private set; }

	/// <summary>
	/// Posts the shelf and folds the reply in. Returns false when nothing was
	/// synced: the phone syncs as admin, there is no boat address, there are no
	/// credentials, or the push failed. Unexpected failures are also recorded in
	/// the crash log.
	/// </summary>
	internal static async Task<bool> TrySyncAsync()
	{
		LastError = null;
		try
		{
			// A phone that syncs as the boat's admin doesn't post its shelf to
			// the host phone.
			if (Capabilities.SyncsAsAdmin)
				return false;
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
				// The key is wiped in every case, including when the post throws.
				return await PostAsync(baseUrl, boatId, crewId, key);
			}
			finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(key); }
		}
		catch (Exception ex)
		{
			// An unreachable host is expected on a boat, so only other failures reach the crash
			// log.
			if (!NetFailure.Unreachable(ex))
				CrashLog.Record("Checklists (over the WiFi)", ex);
			LastError = ex.Message;
			return false;
		}
	}

	static async Task<bool> PostAsync(string baseUrl, Guid boatId, Guid crewId, byte[] key)
	{
		using var lookup = MdnsResponder.HoldForLookup(baseUrl);
		// The time is taken before the shelf is built, so the reply is folded in against what was
		// actually sent.
		var postedAt = DateTime.UtcNow;
		var body = JsonSerializer.SerializeToUtf8Bytes(ChecklistSync.BuildWire(postedAt));
		// A shelf larger than the request limit is not sent.
		if (body.Length > LanSeal.MaxRequestBytesFor("checklists"))
		{
			LastError = "The lists are too big to send in one go.";
			return false;
		}
		var result = await LanSealClient.PostAsync(
			Http, baseUrl, "/api/checklists", "checklists", boatId, crewId, key, body);
		if (!result.Ok)
		{
			LastError = result.Error ?? $"The host phone didn't take the lists ({result.Status}).";
			return false;
		}
		ChecklistSync.Wire? reply;
		try
		{
			reply = JsonSerializer.Deserialize<ChecklistSync.Wire>(result.Body);
		}
		catch (JsonException)
		{
			// A reply that won't parse is treated the same as an empty one.
			reply = null;
		}
		if (reply is null)
		{
			LastError = "The host phone's answer had no lists in it.";
			return false;
		}
		// Fold the host's shared shelf in, measured against the time this push
		// was built.
		ChecklistSync.TakeReply(reply, postedAt);
		return true;
	}
}
