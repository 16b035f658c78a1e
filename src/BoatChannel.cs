using System;
using System.Security.Cryptography;

namespace SyneVan;

/// <summary>
/// The key rules that every boat-facing action shares. They live in one place so
/// that ticking a confirmation, sending a claim and posting a checklist can't
/// drift apart in what they count as a joined phone.
/// </summary>
internal static class BoatChannel
{
	// Shown when the invite carries no key: this phone has nothing to seal what
	// it sends to the boat with.
	internal const string NoKeyMessage =
		"Your invite is from an older version of SyneVan, so this phone can't scramble what it " +
		"sends to the boat or read what comes back. Ask whoever runs the boat for a fresh invite, " +
		"then join again with that one.";

	/// <summary>
	/// Shown when this phone has no invite token and does not hold the boat's key yet.
	/// </summary>
	internal const string NoKeyHereMessage =
		"This phone hasn't got the boat's key yet — it's made the first time somebody is " +
		"invited from this phone (Crew Directory ▸ a crew member ▸ Invite to this boat).";

	/// <summary>
	/// True when this phone holds a key it can send to its boat with. That is
	/// either the invite's own key or, for a joined crew member, the boat's secret.
	/// </summary>
	internal static bool HasKey
	{
		get
		{
			// The parsed key is wiped at once because this only asks whether one exists.
			if (LanSeal.TryParseKey(AppSettings.MyInviteKey, out var key))
			{
				CryptographicOperations.ZeroMemory(key);
				return true;
			}
			// The boat's secret counts only for a phone that also knows its crew id, the same rule
			// TryGetCredentials applies.
			return AppSettings.BoatId is { } id
				&& AppSettings.MyCrewId is not null
				&& BoatInvite.HoldsSecret(id);
		}
	}

	/// <summary>
	/// Returns the boat and crew identities a boat-facing action sends under, and
	/// the key it seals with. The invite's own key is preferred; otherwise the
	/// member key held under the boat's secret is used. Returns false, with a
	/// reason the user reads, when nothing can be sent.
	/// </summary>
	internal static bool TryGetCredentials(
		out Guid boatId, out Guid crewId, out byte[] key, out string problem)
	{
		boatId = default;
		crewId = default;
		// On every false return the key is empty, so callers can always zero it.
		key = [];
		problem = "";
		if (AppSettings.BoatId is not { } myBoat)
		{
			problem = "This phone hasn't joined a boat yet. Join one with an invite from whoever " +
				"runs it.";
			return false;
		}
		if (AppSettings.MyCrewId is not { } me)
		{
			problem = "This phone doesn't know which crew member it is on this boat. Join with " +
				"an invite from whoever runs the boat — a boat's address typed in by hand is no " +
				"longer enough, because everything is scrambled with a key that only an invite carries.";
			return false;
		}
		// The invite's own key wins over the member key derived from the boat's secret.
		if (!LanSeal.TryParseKey(AppSettings.MyInviteKey, out key))
		{
			// Without the invite's own key, the member key kept under the boat's
			// secret is used instead.
			if (BoatInvite.HoldsSecret(myBoat))
				key = BoatInvite.HeldMemberKeyFor(myBoat, me);
			else
			{
				// A phone with no invite token has never joined by invite, so it is told how the
				// key gets made. A phone with a token has a keyless invite instead.
				problem = string.IsNullOrWhiteSpace(AppSettings.MyInviteToken)
					? NoKeyHereMessage : NoKeyMessage;
				return false;
			}
		}
		// The ids are set only on success, so a false return leaves them at default.
		boatId = myBoat;
		crewId = me;
		return true;
	}

}
