using System.Text.Json;

namespace SyneVan;

/// <summary>Joins two copies of a checklist together, and says which to keep. Pure.</summary>
/// <remarks>Everything else about lists — sending them, storing them — is <see cref="ChecklistSync"/>
/// and <see cref="BoatChecklistService"/>. This is only the rule that decides the outcome, so it
/// can't disagree with itself in two places.
/// <para>The rule: for each id, the copy with the later ChangedAt wins; ties go to Deleted. So a
/// delete beats an edit that happened at the same moment.</para></remarks>
internal static class ChecklistMerge {
    /// <summary>
    /// Default options, built once and shared, so every comparison in SameAsStored serialises the
    /// same way and the options aren't rebuilt on each call.
    /// </summary>
    private static JsonSerializerOptions Options { get; } = new();

    /// <param name="first">The copy that is kept unless beaten.</param>
    /// <param name="second">The copy that replaces a row of <paramref name="first"/> only where it beats it.</param>
    /// <returns>The rows of <paramref name="first"/>, then the rows only <paramref name="second"/> has.</returns>
    internal static List<T> Newest<T>(IReadOnlyList<T> first, IReadOnlyList<T> second)
        where T : class, IChecklistItem
    {
        // Only the first copy of an id in second counts; later duplicates there are never looked
        // at.
        var byId = new Dictionary<Guid, T>();
        foreach (var s in second) byId.TryAdd(s.Id, s);
        var names = new List<T>(first.Count + second.Count);
        var done = new HashSet<Guid>();

        foreach (var f in first)
        {
            // A duplicate id in first is dropped after its first occurrence, so the result holds
            // each id once.
            if (!done.Add(f.Id)) continue;
            // The row keeps its place from first even when the second copy wins. For example,
            // first A at 10:00 and second A at 10:05 gives second's A in first's slot.
            names.Add(byId.TryGetValue(f.Id, out var s) && Beats(s, f) ? s : f);
        }

        // Then whatever only the second copy has.
        foreach (var s in second)
        {
            // Ids already taken from first are skipped here, so a row that lost to first's copy is
            // not added again.
            if (!done.Add(s.Id)) continue;
            names.Add(s);
        }
        return names;
    }

    /// <summary>Strictly newer wins; equal times go to the Deleted one.</summary>
    private static bool Beats(IChecklistItem challenger, IChecklistItem holder) =>
        challenger.ChangedAt != holder.ChangedAt
            ? challenger.ChangedAt > holder.ChangedAt
            : challenger.Deleted && !holder.Deleted;   // strictly newer, else the delete holds

    /// <summary>Puts the boat's own judgement back on anything a crew phone sent.</summary>
    /// <remarks>This is the reply's counterpart to <see cref="AcceptFrom{T}"/>. The boat's copy
    /// replaces the phone's only if the phone's time is no later than <paramref name="postedAt"/>.
    /// A change the phone made while that reply was in the air is left alone; it goes up with
    /// the next one.</remarks>
    internal static List<T> ApplyReply<T>(IReadOnlyList<T> mine, IReadOnlyList<T> reply, DateTime postedAt)
        where T : class, IChecklistItem
    {
        // Duplicate ids in the reply: the first one wins.
        var byId = new Dictionary<Guid, T>();
        foreach (var r in reply) byId.TryAdd(r.Id, r);
        var names = new List<T>(mine.Count + reply.Count);
        var done = new HashSet<Guid>();
        foreach (var m in mine)
        {
            if (!done.Add(m.Id)) continue;      // duplicate on the phone: keep the first
            // The reply's copy is taken even when it is older than the phone's, as long as the
            // phone's change predates postedAt. The boat's verdict stands for anything the boat
            // has seen. For example, a phone row changed at 09:00 with postedAt at 09:05 takes the
            // boat's row; one changed at 09:06 is kept.
            names.Add(byId.TryGetValue(m.Id, out var r) && m.ChangedAt <= postedAt ? r : m);
        }

        // What the boat has that this phone didn't send.
        foreach (var r in reply)
            if (done.Add(r.Id)) names.Add(r);
        // The phone's own order comes first, and rows only the boat has are appended after it.
        return names;
    }

    /// <summary>What <see cref="AcceptFrom{T}"/> made of what a crew phone sent.</summary>
    internal sealed class Accepted<T> where T : class, IChecklistItem
    {
        /// <summary>
        /// The boat's rows, with accepted changes in place and new rows at the end; duplicate host
        /// ids are kept once.
        /// </summary>
        public List<T> List { get; init; } = new();

        /// How many of the items sent were written in — new or changed. Zero means the bundle
        /// said nothing the boat didn't already know, and the file needn't be rewritten at all.
        public int Taken { get; set; }

        /// Changes the sender wasn't allowed to make. The boat refuses; the reply that comes
        /// back carries the boat's version.
        public int Refused { get; set; }
    }

    /// <summary>The largest bundle that will be worked through in one go; further rows are ignored.</summary>
    internal const int MaxItems = 2000;

    /// What a boat is prepared to believe of a phone's clock: a sent time later than this past
    /// the boat's own is pulled back to it.
    internal static readonly TimeSpan ClockSlack = TimeSpan.FromMinutes(10);

    /// <summary>Joins what a crew phone sent with what the boat has.</summary>
    /// <remarks>A row the boat has never had is added, with the sender as its author (and as who
    /// finished it, if it's finished), unless an admin sent it with those already filled in.
    /// A row the boat has is only changed by a strictly newer copy, and only as far as
    /// <see cref="Decide{T}"/> allows; ties and older copies leave the boat's own.</remarks>
    internal static Accepted<T> AcceptFrom<T>(IReadOnlyList<T> host, IReadOnlyList<T> incoming,
        ChecklistActor sender, DateTime nowUtc) where T : class, IChecklistItem
    {
        var a = new Accepted<T>();
        // Maps each id to its index in a.List, so a replacement lands in the same slot.
        var known = new Dictionary<Guid, int>();
        foreach (var h in host)
            if (known.TryAdd(h.Id, a.List.Count))
                a.List.Add(h);

        // The moment after which a phone's clock is no longer believed.
        var clockCap = nowUtc + ClockSlack;

        // Rows past MaxItems are dropped silently; they count as neither Taken nor Refused.
        foreach (var sent in incoming.Take(MaxItems))
        {
            if (sent.Id == Guid.Empty) continue;      // an empty id names no row
            // Works on a clone, so nothing changes the caller's incoming list.
            var copy = Copy(sent);
            copy.Sanitise();
            // A phone clock that runs fast cannot date a row far into the future and so win every
            // later merge. For example, a time of now + 1 hour becomes now + 10 minutes.
            if (copy.ChangedAt > clockCap) copy.ChangedAt = clockCap;
            // A duplicate id in the same bundle finds the row added a moment ago, so it goes
            // through Decide like any change.
            if (!known.TryGetValue(copy.Id, out var at))
            {
                // A row the boat has never had. Authorship is stamped from the sender; an
                // admin's own post keeps whatever author its phone gave, if it gave one.
                if (!sender.IsAdmin || copy.CreatedByCrewId == null)
                {
                    copy.CreatedByCrewId = sender.CrewId;
                    copy.CreatedByName = sender.Name;
                }
                if (copy.IsFinished)
                {
                    if (!sender.IsAdmin || copy.DoneByCrewId == null)
                    {
                        copy.DoneByCrewId = sender.CrewId;
                        copy.DoneByName = sender.Name;
                    }
                }
                // The id is recorded before the row is added, so the index is the new row's slot.
                known[copy.Id] = a.List.Count;
                a.List.Add(copy);
                a.Taken++;
                continue;
            }

            var existing = a.List[at];
            // The time compared is the clamped one. Equal times never change the boat's row,
            // unlike Newest, where a delete wins a tie.
            if (copy.ChangedAt <= existing.ChangedAt) continue;      // ties and older: the boat keeps its own

            var revised = Decide(existing, copy, sender);
            if (revised == null) { a.Refused++; continue; }          // it isn't this person's to change

            // Replaces in place, so the list keeps the boat's order.
            a.List[at] = revised;
            a.Taken++;
        }
        return a;
    }

    /// <summary>What <paramref name="inc"/> is allowed to do to <paramref name="ex"/>, on behalf
    /// of <paramref name="sender"/>, or null if nothing is to change.
    /// A delete needs the right to delete and a row that isn't deleted already. A deleted row is
    /// only brought back by someone who may edit it. Otherwise a change of text needs the right to
    /// edit, and a tick the right to finish or unfinish. The author always stays the boat's.</summary>
    private static T? Decide<T>(T ex, T inc, ChecklistActor sender) where T : class, IChecklistItem
    {
        if (inc.Deleted)
        {
            // Deleting a row that is already deleted changes nothing, so it counts as refused and
            // not as taken.
            if (ex.Deleted) return null;
            if (!ChecklistRights.MayDelete(ex, sender)) return null;
            // The boat's own content is kept, and only the flag and time change, so a delete
            // cannot also rewrite the text.
            var removed = Copy(ex);
            removed.Deleted = true;
            removed.ChangedAt = inc.ChangedAt;
            return removed;
        }
        if (ex.Deleted)
        {
            if (!ChecklistRights.MayEdit(ex, sender)) return null;
            // The sender's content is taken whole, finish fields included, with only the author
            // taken from the boat.
            var restored = Copy(inc);
            KeepAuthor(restored, ex);
            return restored;
        }

        // If both the text and the tick change, both rights are needed; either one missing refuses
        // the whole change.
        var renamed = !ex.SameContent(inc);
        var ticked = ex.IsFinished != inc.IsFinished;
        // Returning null here also adds to Refused in AcceptFrom, even though nothing was refused.
        if (!renamed && !ticked) return null;                          // ChangedAt only moved along

        if (renamed && !ChecklistRights.MayEdit(ex, sender)) return null;
        if (ticked && (inc.IsFinished ? !ChecklistRights.MayFinish(ex, sender)
                                      : !ChecklistRights.MayUndoFinish(ex, sender))) return null;

        var kept = Copy(inc);
        KeepAuthor(kept, ex);
        // Unfinished: the finish fields are cleared, whatever the sender sent.
        if (!inc.IsFinished) { kept.DoneByCrewId = null; kept.DoneByName = ""; kept.DoneAt = null; }
        else if (ex.IsFinished) { kept.DoneByCrewId = ex.DoneByCrewId; kept.DoneByName = ex.DoneByName; kept.DoneAt = ex.DoneAt; }
        else
        {
            // Newly finished: the sender is who finished it.
            kept.DoneByCrewId = sender.CrewId;
            // Any DoneBy the sender sent is overwritten, even an admin's.
            kept.DoneByName = sender.Name;
            // A DoneAt the sender gave is kept, and it is not clamped by ClockSlack.
            kept.DoneAt ??= inc.ChangedAt;      // the sender's own moment, if they sent none
        }
        return kept;
    }

    /// <summary>
    /// Used so that a crew phone can never reassign who created a row.
    /// </summary>
    private static void KeepAuthor(IChecklistItem into, IChecklistItem from)
    {
        into.CreatedByCrewId = from.CreatedByCrewId;
        into.CreatedByName = from.CreatedByName;
    }

    /// <summary>What to put in the file when a list is saved on the boat.</summary>
    /// <remarks>Rows new on the screen are stamped now, with <paramref name="actor"/> as author
    /// (and finisher) where none is set. Rows that differ from what's stored get a new change time;
    /// rows that don't are kept as stored. A row in the file but not on the screen is marked
    /// <c>Deleted</c>; one already deleted is kept for <see cref="KeepDeletedFor"/> and then dropped.</remarks>
    internal static List<T> ForSave<T>(IReadOnlyList<T> stored, IReadOnlyList<T> live,
        ChecklistActor actor, DateTime nowUtc) where T : class, IChecklistItem
    {
        // The first stored copy of an id is the one compared against.
        var wasStored = new Dictionary<Guid, T>();
        foreach (var s in stored) wasStored.TryAdd(s.Id, s);
        var names = new List<T>(live.Count + stored.Count);
        var done = new HashSet<Guid>();

        foreach (var item in live)
        {
            // A duplicate on the screen after the first is dropped.
            if (!done.Add(item.Id)) continue;
            if (!wasStored.TryGetValue(item.Id, out var s))
            {
                // Added on the boat.
                item.Deleted = false;
                item.ChangedAt = nowUtc;
                // With no actor crew id, a new row stays unauthored.
                if (item.CreatedByCrewId == null && actor.CrewId != null)
                {
                    item.CreatedByCrewId = actor.CrewId;
                    item.CreatedByName = actor.Name;
                }
                if (item.IsFinished && item.DoneByCrewId == null && actor.CrewId != null)
                {
                    item.DoneByCrewId = actor.CrewId;
                    item.DoneByName = actor.Name;
                    item.DoneAt ??= nowUtc;
                }
                names.Add(item);
                continue;
            }

            // Only a deleted stored row can come back this way, and a plain edit of it also
            // undeletes it.
            if (s.Deleted)
            {
                // Deleted in the file: unchanged, it stays as stored; otherwise it comes back.
                if (SameAsStored(s, item, ignoreDeleted: true)) { names.Add(s); continue; }
                item.Deleted = false;
                item.ChangedAt = nowUtc;
                names.Add(item);
                continue;
            }
            // Finish fields and the change time are left out of the comparison, so toggling who
            // finished a row alone does not re-date it.
            if (SameAsStored(s, item, ignoreDeleted: false)) { names.Add(s); continue; }   // nothing changed; don't re-date it

            item.ChangedAt = nowUtc;
            // The author is always taken from the file, whatever the screen holds.
            item.CreatedByCrewId = s.CreatedByCrewId;
            item.CreatedByName = s.CreatedByName;
            if (item.IsFinished && !s.IsFinished)
            {
                item.DoneByCrewId = actor.CrewId;
                // With no crew id, the finisher name is blank too, so there is never a name
                // without an id.
                item.DoneByName = actor.CrewId != null ? actor.Name : "";
                item.DoneAt = nowUtc;
            }
            else if (!item.IsFinished)
            {
                item.DoneByCrewId = null;
                item.DoneByName = "";
                item.DoneAt = null;
            }
            else
            {
                item.DoneByCrewId = s.DoneByCrewId;
                item.DoneByName = s.DoneByName;
                item.DoneAt = s.DoneAt;
            }
            names.Add(item);
        }
        foreach (var stored2 in stored)
        {
            // Every id already on the screen, and stored duplicates, are skipped.
            if (!done.Add(stored2.Id)) continue; // listed above, already dealt with
            // In the file but not on the screen. A deleted one is kept until KeepDeletedFor has
            // passed; any other is marked Deleted.
            if (stored2.Deleted)
            {
                // Purged once 180 days have passed since the delete. For example, a row deleted
                // 200 days ago is dropped.
                if (nowUtc - stored2.ChangedAt < KeepDeletedFor) names.Add(stored2);
                continue;
            }
            // Deletion is marked on a clone, so the stored list is never changed.
            var gone = Copy(stored2);
            gone.Deleted = true;
            gone.ChangedAt = nowUtc;
            names.Add(gone);
        }
        return names;
    }

    /// <summary>True if <paramref name="item"/> serialises the same as <paramref name="was"/>,
    /// leaving aside the change time, who finished it and when, and optionally Deleted.</summary>
    private static bool SameAsStored(IChecklistItem was, IChecklistItem item, bool ignoreDeleted)
    {
        // Clone, edit, compare — so this can never drift out of step with what is in the file.
        var probe = was.CloneItem();
        // The fields left out of the comparison are overwritten on the clone so they always match
        // item.
        probe.ChangedAt = item.ChangedAt;
        if (ignoreDeleted) probe.Deleted = item.Deleted;
        probe.DoneByCrewId = item.DoneByCrewId;
        probe.DoneByName = item.DoneByName;
        probe.DoneAt = item.DoneAt;
        // This depends on serialisation order being stable for a given runtime type, which holds
        // for System.Text.Json with the same options.
        return Ser(probe) == Ser(item);
    }

    private static string Ser(IChecklistItem item)
        => JsonSerializer.Serialize(item, item.GetType(), Options);

    private static T Copy<T>(T item) where T : class, IChecklistItem => (T)item.CloneItem();

    /// <summary>The items worth drawing: those not deleted.</summary>
    internal static List<T> Live<T>(IEnumerable<T> all) where T : class, IChecklistItem =>
        all.Where(i => !i.Deleted).ToList();

    /// <summary>How long a <b>Deleted</b> row that isn't on the screen is kept in the file
    /// before <see cref="ForSave{T}"/> drops it.</summary>
    internal static readonly TimeSpan KeepDeletedFor = TimeSpan.FromDays(180);
}
