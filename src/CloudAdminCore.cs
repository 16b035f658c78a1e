/*
 * Runs one sync of a boat's admin copy, held online in a sealed slot, against the copy on this
 * phone, retrying up to MaxAttempts times. Each attempt fetches the slot, opens and checks it, and
 * merges it with the local boat inside phone.Locked, applying the merge when allowed. It then
 * writes the merge back with the fetched revision, and starts over when that write comes back
 * stale. The phone's stored base document, revision and fingerprint are read once at the start and
 * saved again through Settle on each way out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace SyneVan;

/// <summary>
/// Keeps the admins' copy of a boat online in step with this phone: reads the sealed slot,
/// merges it with the local boat, and writes the merge back when it differs.
/// </summary>
internal static class CloudAdminCore
{
	/// <summary>
	/// A write that keeps coming back stale is retried this many times; after the fourth stale
	/// write the run stops.
	/// </summary>
	internal const int MaxAttempts = 4;

	/// <summary>
	/// MayPublishCrewCopy is false on every stop, on a deferred merge, after stepping down and once
	/// this phone can no longer run the boat.
	/// </summary>
	internal sealed record Result(bool Ok, string Message, bool MayPublishCrewCopy, string? Warning = null);

	private static Result Stop(string message) => new Result(false, message, false, null);

	internal static async Task<Result> RunAsync(ICloudAdminPhone phone, byte[] adminKey, string cloudId, string token, bool force, Func<Task<bool>> mayApplyNow, CancellationToken ct)
	{
		Guid boat = phone.Boat;
		Guid? me = phone.Me;
		JsonObject? baseDoc = phone.LoadBase();
		long baseRev = phone.Rev;
		string lastHash = phone.Hash;
		// Kept across attempts so that, once the loop runs out, the last copy seen online becomes
		// the base.
		JsonObject? lastRemote = null;
		long lastRemoteRev = 0;

		for (int attempt = 0; attempt < MaxAttempts; attempt++)
		{
			ct.ThrowIfCancellationRequested();
			// The etag only goes on the first plain attempt that has a base, so the service can
			// answer NotModified; a base at revision 7 sends "\"7\"" with the quotes included.
			string? etag = attempt == 0 && !force && baseDoc != null && baseRev > 0 ? "\"" + baseRev + "\"" : null;
			CloudClient.Reply reply = await CloudClient.GetSlotAsync(cloudId, "admin", null, etag, ct);

			Guid by = Guid.Empty;
			Dictionary<string, HashSet<string>>? remoteDeleted = null;
			JsonObject? remote;
			long remoteRev;
			// A NotModified reply counts only when a base exists; otherwise it drops through to
			// the later checks.
			if (reply.NotModified && baseDoc != null)
			{
				remote = baseDoc;
				remoteRev = baseRev;
			}
			else if (reply.NotFound)
			{
				remote = null;
				remoteRev = 0;
			}
			else if (reply.Ok)
			{
				if (!CloudCopy.TryOpenAdmin(adminKey, boat, reply.Body, out CloudCopy.AdminOpened? opened, out string error) || opened == null)
					return Stop(error.Length > 0 ? error : "The admins' copy online couldn't be opened.");
				remote = ParseObject(opened.DocJson);
				if (remote == null)
					return Stop("The admins' copy online didn't hold a boat, so nothing was changed.");
				if (!Guid.TryParse(Str(remote["BoatId"]), out Guid remoteBoat) || remoteBoat != boat)
					return Stop("The admins' copy online is for a different boat from this one, so nothing was changed.");
				// A revision of 0 would leave the later write nothing to check against, so the run
				// stops.
				if (reply.Rev == 0)
					return Stop("The online service didn't say which version of the admins' copy this is.");
				remoteRev = reply.Rev;
				by = opened.By;
				// Tombstones from the slot are read only for a merge that has no base.
				if (baseDoc == null)
					remoteDeleted = BoatMerge.ReadDeleted(ParseNode(opened.TombJson));
			}
			else
			{
				return Stop(CloudClient.Explain(reply));
			}

			lastRemote = remote;
			lastRemoteRev = remoteRev;

			// This is asked before taking the lock, and only when force is not set.
			bool mayApply = force || await mayApplyNow();
			JsonObject? merged = null;
			BoatMerge.Outcome? outcome = null;
			JsonObject? settledLocal = null;
			bool deferred = false;
			bool repaired = false;
			string ownerBefore = "";
			Result? early = null;

			phone.Locked(() =>
			{
				JsonObject local = phone.BuildLocal();
				if (remote == null)
				{
					merged = local;
					settledLocal = local;
					return 0;
				}
				// This is the fast path: nothing changed online and the local fingerprint matches
				// the one stored at the last settle, so no merge is needed. A Settle with an empty
				// hash turns it off for the next run.
				if (reply.NotModified && !force && lastHash.Length > 0 && CloudCopy.Fingerprint(local.ToJsonString()) == lastHash)
				{
					early = new Result(true, "In step with the other admins' phones.", true, null);
					merged = local;
					settledLocal = local;
					return 0;
				}
				// Local deletions, remote tombstones and the anchor are passed only for a merge
				// that has no base.
				outcome = BoatMerge.Merge(baseDoc, local, remote,
					baseDoc == null ? phone.DeletedIds() : null,
					remoteDeleted,
					me?.ToString(),
					by == Guid.Empty ? null : by.ToString(),
					baseDoc == null ? phone.LoadAnchor() : null);
				merged = outcome.Merged;
				// The owner is taken from the local copy before any repair, and the
				// owner-step-down check after the lock uses it.
				ownerBefore = OwnerOf(local);
				// The repair runs before the Same check, so putting ownership back counts as a
				// change to apply, and it also forces a write.
				repaired = KeepMyOwnership(merged, local, baseDoc, me);
				if (BoatMerge.Same(local, merged))
				{
					settledLocal = local;
				}
				else if (!mayApply)
				{
					deferred = true;
					settledLocal = local;
				}
				else
				{
					string? applyError = phone.Apply(merged);
					if (applyError != null)
					{
						early = Stop(applyError);
						settledLocal = local;
					}
					else
					{
						// The local copy is rebuilt after applying, so the base that gets saved
						// matches what the phone now holds.
						settledLocal = phone.BuildLocal();
					}
				}
				return 0;
			});

			if (early != null)
			{
				if (early.Ok)
					phone.NoteSynced();
				return early;
			}
			if (deferred)
				return new Result(true, "Changes from the other admins are waiting. They are taken in the next time Home is open.", false, null);
			if (remote != null)
				phone.NoteSynced();

			// Stepping down happens only when the remote copy was last written by whoever owned
			// the boat locally before the merge.
			if (remote != null && me is Guid myId && SaidByTheOwnerThatIAmNoAdmin(remote, by, myId, ownerBefore))
			{
				phone.StepDown();
				return new Result(true, "Synced with the owner's copy online.", false,
					"The owner's phone says you're no longer an admin on this boat, so this phone now follows it like the rest of the crew.");
			}

			if (!phone.CanStillRunBoat)
			{
				if (remote != null)
					Settle(phone, remote, remoteRev, "");
				return new Result(true, "This boat's crew list no longer has this phone down as an admin, so it has stopped keeping the online copy.", false, null);
			}

			// A write is needed for a new slot, a forced run, an ownership repair, or a merge with
			// changes for the online copy.
			bool mustPut = remote == null || force || repaired || (outcome?.HasPatch ?? false);
			if (!mustPut)
			{
				Settle(phone, settledLocal!, remoteRev, CloudCopy.Fingerprint(settledLocal!.ToJsonString()));
				return new Result(true, Describe(outcome), true, null);
			}

			string sealedCopy = CloudCopy.SealAdmin(adminKey, boat, me ?? Guid.Empty, merged!.ToJsonString(), TombJson(phone), DateTime.UtcNow);
			// The limit is 1,500,000 characters of the sealed text; integer division by 1024 gives
			// the 1464 KB shown in the message.
			if (sealedCopy.Length > 1500000)
			{
				if (remote != null)
					Settle(phone, remote, remoteRev, "");
				return Stop("The admins' copy of this boat is too big to keep online " +
					$"({sealedCopy.Length / 1024} KB; the limit is {1464} KB). " +
					"Syncing with another admin over the WiFi still works.");
			}

			CloudClient.Reply put;
			try
			{
				put = await CloudClient.PutSlotAsync(cloudId, "admin", sealedCopy, token, remoteRev, ct);
			}
			catch
			{
				if (remote != null)
					Settle(phone, remote, remoteRev, "");
				throw;
			}

			// A stale write means another admin wrote first, so the loop fetches and merges again.
			if (put.Stale)
				continue;
			if (put.NotFound)
			{
				// The registration is dropped after a NotFound on the write, and the message is
				// picked by put.Code.
				phone.ForgetRegistration();
				if (remote != null)
					Settle(phone, remote, remoteRev, "");
				return Stop(ExplainNotFound(put.Code));
			}
			if (!put.Ok)
			{
				if (remote != null)
					Settle(phone, remote, remoteRev, "");
				return Stop(CloudClient.Explain(put));
			}
			// When the service gives back no revision, the next one is assumed, so remoteRev 7
			// becomes 8.
			Settle(phone, settledLocal!, put.Rev != 0 ? put.Rev : remoteRev + 1, CloudCopy.Fingerprint(settledLocal!.ToJsonString()));
			return new Result(true, remote == null ? "Put this phone's copy of the boat online for the other admins." : Describe(outcome), true, null);
		}

		if (lastRemote != null)
			Settle(phone, lastRemote, lastRemoteRev, "");
		return Stop("The other admins' phones were changing the boat as fast as this one could merge. It will try again at the next sync.");
	}

	internal static string ExplainNotFound(string code)
	{
		string detail = string.IsNullOrEmpty(code) ? "" : " (Technical detail: " + code + ".)";
		// Any code other than "unknown_boat", an empty one included, gets the message saying the
		// service needs updating.
		if (code != "unknown_boat")
			return "Sharing changes with the other admins over the internet isn't available yet: the online service looks older than this version of SyneVan and needs updating. Nothing is lost, and you can still sync with another admin's phone over the same WiFi." + detail;
		return "The online service had lost track of this boat, so SyneVan will add it again at the next sync. Nothing on your phone has been changed or lost." + detail;
	}

	/// <summary>
	/// Puts this phone's ownership back into the merge when both the local copy and the base
	/// had this phone as owner but the merge lost it. Returns true when it did so.
	/// </summary>
	internal static bool KeepMyOwnership(JsonObject merged, JsonObject local, JsonObject? baseDoc, Guid? me)
	{
		if (me is not Guid myId || baseDoc == null)
			return false;
		if (!SameGuid(OwnerOf(local), myId) || !SameGuid(OwnerOf(baseDoc), myId))
			return false;
		if (SameGuid(OwnerOf(merged), myId))
			return false;
		if (merged["BoatProfile"] is not JsonObject profile)
			return false;
		// The trimmed owner text from the local copy is written back into the merged profile.
		profile["OwnerCrewId"] = OwnerOf(local);
		return true;
	}

	internal static string OwnerOf(JsonObject doc)
	{
		if (doc["BoatProfile"] is not JsonObject profile)
			return "";
		return Str(profile["OwnerCrewId"]).Trim();
	}

	private static bool SameGuid(string text, Guid id)
	{
		return Guid.TryParse(text, out Guid parsed) && parsed == id;
	}

	internal static bool SaidByTheOwnerThatIAmNoAdmin(JsonObject remote, Guid by, Guid me, string ownerBefore)
	{
		// The test needs a known writer who is not this phone and who was the owner beforehand.
		if (by == Guid.Empty || by == me || !SameGuid(ownerBefore, by))
			return false;
		if (remote["AllCrew"] is not JsonArray crew)
			return false;
		bool found = false;
		foreach (JsonNode? node in crew)
		{
			// Every entry for this phone is checked; if any of them has IsBoatAdmin set to true,
			// the answer is false.
			if (node is JsonObject member && Guid.TryParse(Str(member["Id"]), out Guid id) && id == me)
			{
				found = true;
				if (member["IsBoatAdmin"] is JsonValue isAdmin && isAdmin.GetValueKind() == JsonValueKind.True)
					return false;
			}
		}
		// If this phone is missing from the crew list, the answer is false, so only a listed,
		// non-admin entry makes this phone step down.
		return found;
	}

	private static void Settle(ICloudAdminPhone phone, JsonObject baseDoc, long rev, string hash)
	{
		// The base, revision and fingerprint are saved together, so the next run's etag and fast
		// path agree with each other.
		phone.SaveBase(baseDoc);
		phone.Rev = rev;
		phone.Hash = hash;
	}

	private static string Describe(BoatMerge.Outcome? outcome)
	{
		if (outcome != null)
			return BoatMerge.Summarise("the other admins' phones online", outcome, true);
		return "In step with the other admins' phones.";
	}

	private static string TombJson(ICloudAdminPhone phone)
	{
		var tombs = new JsonObject();
		// Each kind of deletion becomes an array of its ids as strings, keyed by that kind.
		foreach (var (kind, ids) in phone.DeletedIds())
			tombs[kind] = new JsonArray(ids.Select(id => (JsonNode?)JsonValue.Create(id)).ToArray());
		return tombs.ToJsonString();
	}

	private static JsonObject? ParseObject(string json)
	{
		try
		{
			// Valid JSON that is not an object also gives null.
			return JsonNode.Parse(json) as JsonObject;
		}
		catch (JsonException)
		{
			return null;
		}
	}

	private static JsonNode? ParseNode(string json)
	{
		try
		{
			return JsonNode.Parse(json);
		}
		catch (JsonException)
		{
			return null;
		}
	}

	private static string Str(JsonNode? node)
	{
		// Numbers, booleans, null and missing nodes all read as an empty string.
		if (node is not JsonValue value || value.GetValueKind() != JsonValueKind.String)
			return "";
		return value.GetValue<string>() ?? "";
	}
}
