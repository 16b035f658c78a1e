using System.Globalization;

namespace SyneVan;

/// <summary>
/// The host phone's nudge to members whose passport details are missing.
/// <para>
/// The host marks that it has asked; the request is then offered with a manifest
/// push, and the member's phone records it, prompts once on the crew page, and
/// declares it answered once the details are complete.
/// </para>
/// <para>
/// Every key here is per boat, so two boats' requests cannot cross wires.
/// </para>
/// </summary>
internal static class CrewDetailsRequest
{
    /// <summary>
    /// Requests saved before any boat id exists share the "local" keys, so they stay apart from
    /// every real boat's.
    /// </summary>
    private static string BoatPart() => AppSettings.BoatId?.ToString() ?? "local";

    // One nudge per boat, so two boats' switches can't cross wires.
    private static string RaisedKey() => $"CrewDetailsRequestedAt::{BoatPart()}";

    /// <summary>When the host last asked, or null if they never have.</summary>
    internal static DateTime? RaisedAt
    {
        get
        {
            // An unset key reads as an empty string, which fails to parse and gives null.
            try { return TryRead(Preferences.Get(RaisedKey(), "")); }
            catch { return null; }
        }
    }

    /// <summary>Mark that the host has asked.</summary>
    internal static void Raise()
    {
        // Round-trip "o" format keeps the kind and full precision, so TryRead with RoundtripKind
        // gets back the same instant.
        try { Preferences.Set(RaisedKey(), DateTime.Now.ToString("o", CultureInfo.InvariantCulture)); }
        catch { /* best effort: never throw from here */ }
    }

    /// <summary>
    /// What to send as the request for this person. Null means "nothing to ask":
    /// either the host never asked, or the person's details are already complete.
    /// </summary>
    internal static string? ForMember(CrewMember member)
    {
        try
        {
            // A host that asked but finds this member complete still sends null, so complete
            // members are never nudged.
            if (RaisedAt is not { } raisedAt || PassportDetails.IsComplete(member))
                return null;
            // The instant itself is the request; the member's side compares it against what it
            // already answered.
            return raisedAt.ToString("o", CultureInfo.InvariantCulture);
        }
        catch { return null; }
    }

    /// <summary>The names of the boat's crew with incomplete passport details on this phone.</summary>
    internal static List<string> MissingNames()
    {
        var missing = new List<string>();
        try
        {
            // Uses the manifest roster, so only crew who would print on the manifest count as
            // missing.
            foreach (var c in CrewManifest.ManifestMembers())
                if (!PassportDetails.IsComplete(c))
                    missing.Add(c.DisplayName);
        }
        catch { }
        // An error part way through returns the names gathered so far, not an empty list.
        return missing;
    }

    /// <summary>
    /// The nudge itself, in plain words, pointing the member at Sync.
    /// </summary>
    internal static string NudgeText()
    {
        var boat = AppSettings.BoatName;
        // A blank boat name falls back to "the boat" so the sentence still reads.
        var name = string.IsNullOrWhiteSpace(boat) ? "the boat" : boat.Trim();
        return $"Please open SyneVan and tap Sync now (Settings ▸ Sharing), so the crew " +
               $"manifest for {name} gets your passport details. If SyneVan asks for them, " +
               $"add them on Crew ▸ Personal. They go only to my phone, scrambled, and my " +
               $"phone clears them again after three months.";
    }

    // ─── the member's side ─────────────────────────────────────────────────
    // Two keys: the request instant still to act on, and the last instant answered.
    // A request is only pending when it is newer than what was already answered.

    private static string PendingKey() => $"CrewDetailsAskPending::{BoatPart()}";
    private static string AnsweredKey() => $"CrewDetailsAskAnswered::{BoatPart()}";

    /// <summary>Parses a round-trip instant, or null if there is none.</summary>
    private static DateTime? TryRead(string? raw) =>
        DateTime.TryParse(raw, null, DateTimeStyles.RoundtripKind, out var t)
            ? t
            : null;
    private static DateTime? Stored(string key)
    {
        try { return TryRead(Preferences.Get(key, "")); }
        catch { return null; }
    }

    /// <summary>
    /// Record what the boat sent over. Null, empty or unreadable values return at
    /// once, touching nothing.
    /// </summary>
    internal static void NoteFromBoat(string? at)
    {
        try
        {
            // Anything that doesn't parse as an instant is dropped without clearing a request
            // already pending.
            if (string.IsNullOrWhiteSpace(at) || TryRead(at) is not { } asked)
                return;

            // Never let an older request re-arm one that was already answered.
            if (Stored(AnsweredKey()) is { } answered && asked <= answered)
                return;
            // A newer request replaces any pending one; only the latest instant is kept.
            Preferences.Set(PendingKey(), asked.ToString("o", CultureInfo.InvariantCulture));
        }
        catch { }
    }

    /// <summary>Discard the note from this sync without acting on it.</summary>
    internal static void ResetSyncNote() { _syncNote = null; }

    /// <summary>
    /// Settle a pending request after the push: once this member's details are
    /// complete, mark the request answered and leave a note saying whether they
    /// were sent.
    /// </summary>
    internal static void ResolveAfterPush(bool pushed)
    {
        try
        {
            if (Stored(PendingKey()) is not { } asked)
                return;
            // Without a known row for this phone there is no way to judge completeness, so the
            // request stays pending.
            var me = MyRow();
            if (me == null || !PassportDetails.IsComplete(me))
                return;   // Genuinely not there yet; nothing to settle.

            // Marking answered before writing the note means a failed push still counts as
            // answered; the note promises the next sync.
            MarkAnswered(asked);
            _syncNote = pushed
                ? "The host phone asked for your passport details, and your phone has sent them."
                : "The host phone asked for your passport details. They're filled in here, but sending them didn't work just now — they'll go at your next sync.";
        }
        catch { }
    }
    /// <summary>
    /// Held in memory only, so a note not taken before the app stops is lost.
    /// </summary>
    private static string? _syncNote;

    /// <summary>
    /// What just got settled, taken once. Null where nothing was settled.
    /// </summary>
    internal static string? TakeSyncNote()
    {
        // Take-and-clear: a second call returns null until another request is settled.
        var note = _syncNote;
        _syncNote = null;
        return note;
    }

    /// <summary>
    /// Is a request from the host waiting on this phone right now?
    /// </summary>
    internal static bool Pending => Stored(PendingKey()) != null;

    /// <summary>
    /// The member's prompt — once, on the crew page, per pending request.
    /// </summary>
    internal static async Task OfferAsync(Page page)
    {
        try
        {
            if (Stored(PendingKey()) is not { } asked)
                return;
            var me = MyRow();
            // A phone with no crew row, or a complete one, settles silently with no prompt.
            if (me == null || PassportDetails.IsComplete(me))
            {
                MarkAnswered(asked);
                return;
            }

            // Ask once per request: mark first, so cancelling for now doesn't
            // re-raise the same prompt on every later visit to this page.
            MarkAnswered(asked);

            var boat = AppSettings.BoatName;
            var who = string.IsNullOrWhiteSpace(boat) ? "The host phone" : boat.Trim();
            var yes = await Dialogs.ShowAlert(page,
                $"Your passport details are wanted",
                $"{who} has asked for your passport details for the crew manifest: passport " +
                $"number and expiry, date of birth, place of birth and nationality. They aren't " +
                $"all filled in on this phone yet.\n\nThey go only to the host phone, scrambled, " +
                $"and it clears them again after three months.",
                "Add them now", "Not now");
            // Declining leaves the request answered, so it won't be offered again until a newer
            // one arrives.
            if (yes)
                await page.Navigation.PushAsync(new CrewDetailsPage(me, false));
        }
        catch (Exception ex) { CrashLog.Record("Crew details request", ex); }
    }

    private static void MarkAnswered(DateTime asked)
    {
        try
        {
            // Answered is written before pending is removed, so an interruption between them
            // leaves a pending request NoteFromBoat-style compares could still see as answered.
            Preferences.Set(AnsweredKey(), asked.ToString("o", CultureInfo.InvariantCulture));
            Preferences.Remove(PendingKey());
        }
        catch { }
    }

    private static CrewMember? MyRow()
    {
        try
        {
            if (AppSettings.MyCrewId is not { } me)
                return null;
            return FileManager.LoadAllKnownCrew().FirstOrDefault(c => c.Id == me);
        }
        catch { return null; }
    }
}
