using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SyneVan;

/// <summary>
/// Three-way merge of a boat's shared document: this device's copy (local),
/// the other side's copy (remote) and, where known, their common ancestor.
/// Record lists merge by key, one record at a time; field sets merge field by
/// field; anything else is compared whole. Where a record carries the member
/// who entered it, that member's own contact fields are guarded: their copy
/// wins where it is filled in. The merge yields the merged document and a
/// patch of what has to go back to the other side, which
/// <see cref="ApplyPatch"/> applies there.
/// Each key in <c>localDeleted</c> / <c>remoteDeleted</c> names a part, and its
/// ids are the rows that side deleted. A tombstone only ever lets the merge
/// agree to a deletion when there is no base — it never deletes a row the
/// other side still has changes for on its own.
/// </summary>
internal static class BoatMerge
{
    /// <summary>
    /// Rows is a JSON array of keyed records, Whole is replaced or kept as one value, and Fields is
    /// a JSON object merged member by member.
    /// </summary>
    internal enum Shape { Rows, Whole, Fields }

    /// <summary>
    /// Which side's member a row being merged belongs to. It is None when the part has no owner
    /// fields, when the key matches neither member, or when both sides are the same member.
    /// </summary>
    private enum OwnSide { None, Local, Remote }

    /// <summary>
    /// Merge settings for one top-level member. LocalOnly fields are kept from the local copy,
    /// stripped from anything sent and skipped on apply. KeepFilled lets a filled local value beat
    /// a blank remote one when nothing else decides. OwnerFields let the named member's own filled
    /// values win.
    /// </summary>
    internal sealed class Part
    {
        public string Name { get; init; } = "";
        public Shape Shape { get; init; } = Shape.Rows;
        public string KeyField { get; init; } = "Id"; // "" keys on the whole element
        /// <summary>
        /// NormaliseKey always trims keys; it lower-cases them when this is set and also whenever
        /// KeyField is "Id", even if this is false.
        /// </summary>
        public bool KeyIgnoresCase { get; init; }
        public System.Collections.Generic.HashSet<string> LocalOnly { get; init; } = new(StringComparer.Ordinal);
        /// <summary>
        /// Consulted only after the owner, base and anchor rules in MergeFields have failed to
        /// decide a conflicting field.
        /// </summary>
        public System.Collections.Generic.HashSet<string> KeepFilled { get; init; } = new(StringComparer.Ordinal);
        /// <summary>
        /// Guarded in three places: MergeFields through SideOf, TakeWhole and whole-list applies
        /// through RestoreOwnerFields, and row set/put applies through KeepsOwn.
        /// </summary>
        public System.Collections.Generic.HashSet<string> OwnerFields { get; init; } = new(StringComparer.Ordinal);
        public bool RaceScoped { get; init; } // taken whole from one side when the two sides are on different races
        public string? SameNameField { get; init; } // without a base, rows one side added under another id but with this name are one row
        public bool SameNameAlways { get; init; } // ... and that holds even when a base is known
    }

    private static HashSet<string> Set(params string[] names) => new(names, StringComparer.Ordinal);

    /// <summary>
    /// Exact, case-sensitive name match. Null means the member is not in the table: Merge then
    /// handles it in its second loop, and ApplyPatch treats it as Whole.
    /// </summary>
    internal static Part? FindPart(string name) => Parts.FirstOrDefault(p => p.Name == name);

    /// <summary>
    /// TakenIn and SentOut are counted in different units by shape. Fields parts count each field,
    /// row parts count each row (plus one for a reorder sent on its own), and whole values count
    /// one each.
    /// </summary>
    internal sealed class Outcome
    {
        public JsonObject Merged { get; } = new();
        /// <summary>
        /// Patch layout: {"v":1,"parts":{partName:{op:value,...}}}. HasPatch looks only at whether
        /// "parts" has any entry.
        /// </summary>
        public JsonObject Patch { get; } = new() { ["v"] = 1, ["parts"] = new JsonObject() };
        public int TakenIn { get; set; }
        public int SentOut { get; set; }
        public bool HasPatch => ((JsonObject)Patch["parts"]!).Count > 0;

        // Which side the race-scoped parts were taken from: "local", "remote",
        // or "same" when both sides are on the same race.
        public string RaceFrom { get; set; } = "same";

        /// <summary>
        /// Returns the part's existing ops object or creates it, so a "whole" and a "set" for the
        /// same part would share one entry.
        /// </summary>
        internal JsonObject OpsFor(string part)
        {
            var parts = (JsonObject)Patch["parts"]!;
            if (parts[part] is JsonObject ops) return ops;
            var created = new JsonObject();
            parts[part] = created;
            return created;
        }
    }

    /// <summary>
    /// A record list indexed by key, in its original order.
    /// </summary>
    private sealed class Rows
    {
        /// <summary>
        /// Index keeps only the first row per key, and Order lists keys in first-seen order. Merged
        /// output and patch order both follow Order.
        /// </summary>
        public Dictionary<string, JsonNode?> Map { get; } = new(StringComparer.Ordinal);
        public List<string> Order { get; } = [];
    }

    /// <summary>
    /// Merges three copies of a document. <paramref name="baseDoc"/> may be null,
    /// in which case a row only one side has is kept, unless the other side's
    /// tombstones name it; <paramref name="localAnchor"/> then stands in as the
    /// last copy both sides are known to have shared.
    /// </summary>
    internal static Outcome Merge(JsonObject? baseDoc, JsonObject local, JsonObject remote,
        IReadOnlyDictionary<string, HashSet<string>>? localDeleted = null,
        IReadOnlyDictionary<string, HashSet<string>>? remoteDeleted = null,
        string? localOwn = null, string? remoteOwn = null, JsonObject? localAnchor = null)
    {
        var outcome = new Outcome();
        var hasBase = baseDoc != null;
        // A localAnchor is ignored whenever a base is given; it is only a fallback for base-free
        // merges.
        var anchor = hasBase ? null : localAnchor;
        // Decided once, before the loop, so Config and every race-scoped part come from the same
        // side.
        var raceFrom = WhoseRace(baseDoc, local, remote, anchor);
        outcome.RaceFrom = raceFrom;
        foreach (var part in Parts)
        {
            var b = baseDoc?[part.Name];
            var l = local[part.Name];
            var r = remote[part.Name];
            var a = anchor?[part.Name];
            // Config is switched with the race even though its Part entry does not set RaceScoped.
            if ((part.RaceScoped || part.Name == "Config") && raceFrom != "same")
            {
                TakeWhole(outcome, part, l, r, raceFrom == "local", localOwn, remoteOwn);
                continue;
            }
            switch (part.Shape)
            {
                case Shape.Fields:
                    // A side whose member is not a JSON object (missing, or an array) reaches
                    // MergeObject as null.
                    MergeObject(outcome, part, b as JsonObject, l as JsonObject, r as JsonObject, hasBase, a as JsonObject);
                    break;
                case Shape.Whole:
                    MergeWhole(outcome, part, b, l, r, hasBase, a);
                    break;
                default:
                    // With a base that lacks this part, an empty array stands in for it, so every
                    // row counts as added since the base and tombstones are ignored. Without a
                    // base, null is passed and the tombstone and same-name rules apply.
                    MergeRows(outcome, part, hasBase ? b as JsonArray ?? new JsonArray() : null,
                        l as JsonArray ?? new JsonArray(), r as JsonArray ?? new JsonArray(),
                        Deleted(localDeleted, part), Deleted(remoteDeleted, part), localOwn, remoteOwn, a as JsonArray);
                    break;
            }
        }
        // Members outside Parts: NotMerged ones keep only the local value, one-sided ones are
        // copied as they are, and two-sided ones go through MergeWhole, so they can still add a
        // "whole" op to the patch.
        foreach (var name in Names(local, remote))
        {
            if (FindPart(name) != null) continue;
            if (NotMerged.Contains(name))
            {
                // A NotMerged member that only the remote has is left out of the merged document.
                if (local.ContainsKey(name)) outcome.Merged[name] = Clone(local[name]);
            }
            else if (!remote.ContainsKey(name))
            {
                outcome.Merged[name] = Clone(local[name]);
            }
            else if (!local.ContainsKey(name))
            {
                outcome.Merged[name] = Clone(remote[name]);
            }
            else
            {
                // This Part has no LocalOnly fields, so the member is compared in full.
                var whole = new Part { Name = name, Shape = Shape.Whole };
                MergeWhole(outcome, whole, baseDoc?[name], local[name], remote[name], hasBase, anchor?[name]);
            }
        }
        return outcome;
    }

    /// <summary>
    /// Returns "same", "local" or "remote", checked in this order: equal ids, the archive rules,
    /// the base, the anchor, and then "remote" by default. Two documents with no RaceId both give
    /// "" and so count as "same".
    /// </summary>
    private static string WhoseRace(JsonObject? baseDoc, JsonObject local, JsonObject remote,
        JsonObject? anchor = null)
    {
        var mine = RaceIdOf(local);
        var theirs = RaceIdOf(remote);
        if (mine == theirs) return "same";
        // A race the other side has already archived is over: the side that
        // moved on from it wins.
        if (IsRealId(mine) && Archived(remote, mine)) return "remote";
        if (IsRealId(theirs) && Archived(local, theirs)) return "local";
        // Example: base on race A, local on A, remote on B. Local has not moved, so the answer is
        // "remote" and the race-scoped parts come from the remote.
        if (baseDoc != null)
        {
            var ancestor = RaceIdOf(baseDoc);
            if (mine == ancestor) return "remote";
            if (theirs == ancestor) return "local";
            return "remote"; // both moved off it — take the master's side
        }
        // No base: the anchor is the last race both sides are known to have shared.
        if (anchor != null)
        {
            var ancestor = RaceIdOf(anchor);
            if (theirs == ancestor && mine != ancestor) return "local"; // Sound-only change rides up
        }
        return "remote";
    }

    /// <summary>
    /// A missing Config or RaceId gives "", and ids are trimmed and lower-cased so case differences
    /// do not count as a race change.
    /// </summary>
    private static string RaceIdOf(JsonObject doc) =>
        Text((doc["Config"] as JsonObject)?["RaceId"]).Trim().ToLowerInvariant();

    private static bool Archived(JsonObject doc, string raceId) =>
        doc["RaceArchive"] is JsonArray archive
        && archive.Any(e => Text((e as JsonObject)?["RaceId"]).Trim().ToLowerInvariant() == raceId);

    /// <summary>
    /// True when the id has at least one character other than '0' and '-', so an empty id and an id
    /// made only of zeros and dashes are both rejected.
    /// </summary>
    private static bool IsRealId(string id) => id.Length > 0 && id.Any(c => c != '0' && c != '-');

    /// <summary>
    /// The tombstone ids go through the same NormaliseKey as row keys, so they match the keys Index
    /// produces. Null means no tombstones for this part.
    /// </summary>
    private static HashSet<string>? Deleted(IReadOnlyDictionary<string, HashSet<string>>? deleted, Part part)
    {
        if (deleted == null || !deleted.TryGetValue(part.Name, out var ids)) return null;
        return new HashSet<string>(ids.Select(id => NormaliseKey(part, id)), StringComparer.Ordinal);
    }

    /// <summary>
    /// Only Config can reach the Fields branch, since it is the only Fields part taken here. The
    /// local LocalOnly fields are laid over whichever copy was chosen.
    /// </summary>
    private static void TakeWhole(Outcome outcome, Part part, JsonNode? l, JsonNode? r, bool fromLocal,
        string? localOwn = null, string? remoteOwn = null)
    {
        var chosen = fromLocal ? l : r;
        JsonNode? sent = null;
        if (part.Shape == Shape.Fields)
        {
            var merged = Clone(chosen) as JsonObject ?? new JsonObject();
            if (l is JsonObject mine)
            {
                foreach (var field in part.LocalOnly)
                {
                    if (mine.ContainsKey(field)) merged[field] = Clone(mine[field]);
                }
            }
            outcome.Merged[part.Name] = merged;
        }
        else
        {
            // For row and whole parts, a missing chosen copy becomes an empty array. The other
            // side's member then gets their filled contact fields put back on their row.
            var merged = Clone(chosen) ?? new JsonArray();
            if (!SamePerson(part, localOwn, remoteOwn))
                RestoreOwnerFields(part, merged, fromLocal ? r : l, fromLocal ? remoteOwn : localOwn);
            outcome.Merged[part.Name] = merged;
            if (fromLocal) sent = Clone(merged);
        }
        // Compared with LocalOnly fields stripped. When the sides match, the merged copy is still
        // written but nothing is counted or sent.
        if (Same(l, r, part)) return;
        if (fromLocal)
        {
            // When the local copy wins, the patch carries the merged copy including the remote
            // owner's restored fields. For Config, sent is null, so the local copy minus its
            // coordinates is sent instead.
            outcome.OpsFor(part.Name)["whole"] = WithoutLocalOnly(part, sent ?? Clone(l));
            outcome.SentOut++;
            return;
        }
        outcome.TakenIn++;
    }

    /// <summary>
    /// True only when both member keys are non-blank and normalise equal. Both copies then belong
    /// to the same member, so there is nothing to guard.
    /// </summary>
    private static bool SamePerson(Part part, string? localOwn, string? remoteOwn) =>
        !string.IsNullOrWhiteSpace(localOwn) && !string.IsNullOrWhiteSpace(remoteOwn)
        && NormaliseKey(part, localOwn) == NormaliseKey(part, remoteOwn);

    // Puts the owner's own filled-in contact fields back onto their row in the chosen copy.
    private static void RestoreOwnerFields(Part part, JsonNode? chosen, JsonNode? ownersCopy, string? ownKey)
    {
        // The row is found by normalised key in both lists. Only owner values that are not blank
        // are copied, so a blank on the owner's copy leaves the chosen value in place.
        if (part.OwnerFields.Count == 0 || string.IsNullOrWhiteSpace(ownKey)) return;
        if (chosen is not JsonArray list || ownersCopy is not JsonArray owners) return;
        var key = NormaliseKey(part, ownKey);
        var at = IndexOfKey(part, list, key);
        var ownAt = IndexOfKey(part, owners, key);
        if (at < 0 || ownAt < 0 || list[at] is not JsonObject row || owners[ownAt] is not JsonObject own) return;
        foreach (var field in part.OwnerFields)
        {
            if (own.ContainsKey(field) && !IsBlank(field, own[field])) row[field] = Clone(own[field]);
        }
    }

    /// <summary>
    /// Local is checked before Remote. A row whose key matches neither member gets no owner
    /// priority.
    /// </summary>
    private static OwnSide SideOf(Part part, string key, string? localOwn, string? remoteOwn)
    {
        if (part.OwnerFields.Count == 0 || SamePerson(part, localOwn, remoteOwn)) return OwnSide.None;
        if (!string.IsNullOrWhiteSpace(localOwn) && key == NormaliseKey(part, localOwn)) return OwnSide.Local;
        if (!string.IsNullOrWhiteSpace(remoteOwn) && key == NormaliseKey(part, remoteOwn)) return OwnSide.Remote;
        return OwnSide.None;
    }

    /// <summary>
    /// Equal sides keep local and count nothing. With a base, the side that still matches the base
    /// loses. Without a base, a filled local value beats an empty remote one, and a local value
    /// that moved off the anchor beats a remote one still on it. Otherwise remote wins, including
    /// when both changed since the base.
    /// </summary>
    private static void MergeWhole(Outcome outcome, Part part, JsonNode? b, JsonNode? l, JsonNode? r,
        bool hasBase, JsonNode? anchor = null)
    {
        if (Same(l, r, part))
        {
            outcome.Merged[part.Name] = Clone(l);
            return;
        }
        bool takeLocal;
        // Example: base [1], local [1,2], remote [1]. The remote matches the base, so takeLocal is
        // true; [1,2] is merged and sent as "whole", and SentOut goes up by one.
        if (hasBase && Same(l, b, part)) takeLocal = false;
        else if (hasBase && Same(r, b, part)) takeLocal = true;
        else if (!hasBase && IsEmpty(r) && !IsEmpty(l)) takeLocal = true;
        else if (!hasBase && anchor != null && Same(r, anchor, part) && !Same(l, anchor, part)) takeLocal = true;
        else takeLocal = false;
        outcome.Merged[part.Name] = Clone(takeLocal ? l : r);
        if (takeLocal)
        {
            outcome.OpsFor(part.Name)["whole"] = Clone(l);
            outcome.SentOut++;
            return;
        }
        outcome.TakenIn++;
    }

    private static void MergeObject(Outcome outcome, Part part, JsonObject? b, JsonObject? l, JsonObject? r,
        bool hasBase, JsonObject? anchor = null)
    {
        // Only when neither side has the member does the merged document get an explicit null. A
        // side missing it is treated as an empty object.
        if (l == null && r == null)
        {
            outcome.Merged[part.Name] = null;
            return;
        }
        l ??= new JsonObject();
        r ??= new JsonObject();
        // With a base that lacks the part, an empty object is used, so no field has a base value
        // and conflicts fall through to the anchor, KeepFilled and remote-wins rules.
        var merged = MergeFields(part, hasBase ? b ?? new JsonObject() : null, l, r,
            out var send, out var tookIn, OwnSide.None, anchor);
        outcome.Merged[part.Name] = merged;
        if (send != null)
        {
            outcome.OpsFor(part.Name)["set"] = send;
            // One SentOut per field sent, and TakenIn adds one per field taken.
            outcome.SentOut += send.Count;
        }
        outcome.TakenIn += tookIn;
    }

    /// <summary>
    /// Walks the union of field names, local order first. Conflicts are decided in this order:
    /// equal values, local owner, remote owner, base unchanged on one side, anchor (only without a
    /// base), KeepFilled, and finally remote. Only fields decided for local go into send.
    /// </summary>
    private static JsonObject MergeFields(Part part, JsonObject? b, JsonObject l, JsonObject r,
        out JsonObject? send, out int tookIn, OwnSide own = OwnSide.None, JsonObject? anchor = null)
    {
        var merged = new JsonObject();
        var changes = new JsonObject();
        tookIn = 0;
        foreach (var field in Names(l, r))
        {
            // The local value is kept and the remote one ignored. A LocalOnly field present only
            // on the remote is dropped.
            if (part.LocalOnly.Contains(field))
            {
                if (l.ContainsKey(field)) merged[field] = Clone(l[field]);
            }
            else if (!r.ContainsKey(field))
            {
                merged[field] = Clone(l[field]);
            }
            else if (!l.ContainsKey(field))
            {
                merged[field] = Clone(r[field]);
            }
            else
            {
                var mine = l[field];
                var theirs = r[field];
                JsonNode? chosen;
                if (Same(mine, theirs))
                {
                    chosen = mine;
                }
                else if (own == OwnSide.Local && part.OwnerFields.Contains(field) && !IsBlank(field, mine))
                {
                    chosen = mine;
                    changes[field] = Clone(mine);
                }
                else if (own == OwnSide.Remote && part.OwnerFields.Contains(field) && !IsBlank(field, theirs))
                {
                    chosen = theirs;
                    tookIn++;
                }
                else if (b != null && b.ContainsKey(field) && Same(mine, b[field]))
                {
                    chosen = theirs;
                    tookIn++;
                }
                else if (b != null && b.ContainsKey(field) && Same(theirs, b[field]))
                {
                    chosen = mine;
                    changes[field] = Clone(mine);
                }
                else if (b == null && anchor != null && anchor.ContainsKey(field)
                         && Same(theirs, anchor[field]) && !Same(mine, anchor[field]))
                {
                    chosen = mine;
                    changes[field] = Clone(mine);
                }
                else if (part.KeepFilled.Contains(field) && IsBlank(field, theirs) && !IsBlank(field, mine))
                {
                    chosen = mine;
                    changes[field] = Clone(mine);
                }
                else
                {
                    chosen = theirs;
                    tookIn++;
                }
                merged[field] = Clone(chosen);
            }
        }
        send = changes.Count > 0 ? changes : null;
        return merged;
    }

    /// <summary>
    /// Two passes build the result. The first walks remote order: shared rows are merged field by
    /// field, and remote-only rows are either taken in or sent back as deletions. The second
    /// appends local-only rows, which are either dropped as deleted on the remote or kept and sent
    /// as puts. A reorder made only locally is then applied.
    /// </summary>
    private static void MergeRows(Outcome outcome, Part part, JsonArray? b, JsonArray l, JsonArray r,
        HashSet<string>? localDeleted, HashSet<string>? remoteDeleted,
        string? localOwn = null, string? remoteOwn = null, JsonArray? anchor = null)
    {
        var hasBase = b != null;
        var bRows = b == null ? null : Index(part, b);
        var aRows = b == null && anchor != null ? Index(part, anchor) : null;
        var lRows = Index(part, l);
        var rRows = Index(part, r);
        var sameUnderOtherIds = SameRowsUnderOtherIds(part, hasBase, lRows, rRows);
        var merged = new List<(string Key, JsonNode? Row)>();
        var ops = new JsonObject();
        var put = new JsonArray();
        var set = new JsonArray();
        var del = new JsonArray();

        // The merged list follows remote order, and local-only rows end up after it.
        foreach (var key in rRows.Order)
        {
            var theirs = rRows.Map[key];
            if (lRows.Map.TryGetValue(key, out var mine))
            {
                if (theirs is JsonObject theirRow && mine is JsonObject myRow)
                {
                    JsonObject? baseRow = null;
                    if (bRows != null && bRows.Map.TryGetValue(key, out var fromBase)) baseRow = fromBase as JsonObject;
                    JsonObject? anchorRow = null;
                    if (aRows != null && aRows.Map.TryGetValue(key, out var fromAnchor)) anchorRow = fromAnchor as JsonObject;
                    // The base row and anchor row are looked up by the same key, and SideOf
                    // decides whether owner priority applies to this row.
                    var row = MergeFields(part, baseRow, myRow, theirRow, out var send, out var tookIn,
                        SideOf(part, key, localOwn, remoteOwn), anchorRow);
                    merged.Add((key, row));
                    // A row counts once however many of its fields came in.
                    if (tookIn > 0) outcome.TakenIn++;
                    if (send == null) continue;
                    set.Add(new JsonObject { ["key"] = key, ["fields"] = send });
                    outcome.SentOut++;
                    continue;
                }
                // If either side's row is not an object (for example, AlmanacTypes strings keyed
                // on the whole value), the local copy is kept and nothing is counted. Example:
                // "Tides" locally and "tides" remotely share a key, so "Tides" stays.
                merged.Add((key, Clone(mine)));
            }
            else
            {
                bool deletedHere;
                // With a base, the row counts as deleted locally only if the remote has not
                // changed it since the base. A remote edit keeps the row. Tombstones are consulted
                // only when there is no base.
                if (bRows != null && bRows.Map.TryGetValue(key, out var baseRow))
                    deletedHere = Same(theirs, baseRow, part);
                else
                    deletedHere = !hasBase && (localDeleted?.Contains(key) ?? false);
                if (deletedHere)
                {
                    del.Add(key);
                    outcome.SentOut++;
                }
                else
                {
                    merged.Add((key, Clone(theirs)));
                    outcome.TakenIn++;
                }
            }
        }

        // Local-only rows. A row already shared with the remote was handled in the first pass.
        foreach (var key in lRows.Order)
        {
            if (rRows.Map.ContainsKey(key)) continue;
            var mine = lRows.Map[key];
            bool deletedThere;
            // A base-free (or SameNameAlways) row that the remote holds under another key with the
            // same name is dropped here, and the remote's row is kept instead.
            if (sameUnderOtherIds.Contains(key))
                deletedThere = true;
            else if (bRows != null && bRows.Map.TryGetValue(key, out var baseRow))
                deletedThere = Same(mine, baseRow, part);
            else
                deletedThere = !hasBase && (remoteDeleted?.Contains(key) ?? false);
            if (deletedThere)
            {
                // Dropping a local row that the remote deleted counts as a change taken in; no op
                // is sent for it.
                outcome.TakenIn++;
            }
            else
            {
                merged.Add((key, Clone(mine)));
                // The put carries the row minus its LocalOnly fields, while the merged copy keeps
                // them.
                put.Add(WithoutLocalOnly(part, Clone(mine)));
                outcome.SentOut++;
            }
        }

        // A reordering made only on this side goes back as the merged order.
        if (bRows != null)
        {
            // Only keys present in the merged list and in all three copies are used to judge the
            // order, so additions and deletions do not look like a reorder.
            var common = new HashSet<string>(merged.Select(x => x.Key)
                .Where(k => lRows.Map.ContainsKey(k) && rRows.Map.ContainsKey(k) && bRows.Map.ContainsKey(k)),
                StringComparer.Ordinal);
            var localOrder = lRows.Order.Where(common.Contains).ToList();
            var remoteOrder = rRows.Order.Where(common.Contains).ToList();
            var baseOrder = bRows.Order.Where(common.Contains).ToList();
            // Example: base [a,b,c], remote [a,b,c], local [c,a,b]. The remote kept the base order
            // and local changed it, so the merged list becomes [c,a,b] and is sent as "order".
            if (!localOrder.SequenceEqual(remoteOrder) && remoteOrder.SequenceEqual(baseOrder))
            {
                var rank = new Dictionary<string, int>(StringComparer.Ordinal);
                for (var i = 0; i < lRows.Order.Count; i++) rank[lRows.Order[i]] = i;
                // Rows are sorted by their local position. Remote-only rows, which have no local
                // rank, follow in their current order.
                merged = merged.Where(x => rank.ContainsKey(x.Key)).OrderBy(x => rank[x.Key])
                    .Concat(merged.Where(x => !rank.ContainsKey(x.Key)))
                    .ToList();
                ops["order"] = new JsonArray(merged.Select(x => (JsonNode?)JsonValue.Create(x.Key)).ToArray());
                // A reorder is counted only when the part sends nothing else, so it adds at most
                // one to SentOut.
                if (put.Count == 0 && set.Count == 0 && del.Count == 0) outcome.SentOut++;
            }
        }

        var list = new JsonArray();
        foreach (var (_, row) in merged) list.Add(row);
        outcome.Merged[part.Name] = list;
        if (put.Count > 0) ops["put"] = put;
        if (set.Count > 0) ops["set"] = set;
        if (del.Count > 0) ops["del"] = del;
        // The ops are written straight into the patch, and only when they are non-empty, so a part
        // with no changes leaves no entry.
        if (ops.Count > 0) ((JsonObject)outcome.Patch["parts"]!)[part.Name] = ops;
    }

    // Local-only rows whose name a remote-only row also carries: the same row added on both sides.
    private static HashSet<string> SameRowsUnderOtherIds(Part part, bool hasBase, Rows lRows, Rows rRows)
    {
        var found = new HashSet<string>(StringComparer.Ordinal);
        var nameField = part.SameNameField;
        // Without a name field nothing matches, and with a base the match applies only to parts
        // that set SameNameAlways.
        if (nameField == null || hasBase && !part.SameNameAlways) return found;

        string NameOf(JsonNode? row)
        {
            var name = Text((row as JsonObject)?[nameField]).Trim().ToLowerInvariant();
            if (name.Length == 0) return "";
            if (nameField == "RaceId" && !IsRealId(name)) return "";
            return name;
        }

        // Only rows the remote alone has take part. Names are trimmed and lower-cased, and blank
        // names never match. Example: a local-only "Spring" and a remote-only "spring " make the
        // local key a match.
        var remoteNames = new HashSet<string>(rRows.Order.Where(k => !lRows.Map.ContainsKey(k))
            .Select(k => NameOf(rRows.Map[k])).Where(n => n.Length > 0), StringComparer.Ordinal);
        foreach (var key in lRows.Order)
        {
            if (rRows.Map.ContainsKey(key)) continue;
            var name = NameOf(lRows.Map[key]);
            if (name.Length > 0 && remoteNames.Contains(name)) found.Add(key);
        }
        return found;
    }

    /// <summary>
    /// Applies a patch made by <see cref="Merge"/> to <paramref name="doc"/>.
    /// Returns how many changes were applied and how many were refused.
    /// </summary>
    internal static (int, int) ApplyPatch(JsonObject doc, JsonObject patch,
        Func<string, string, bool>? allow = null, string? ownCrew = null)
    {
        var applied = 0;
        var refused = 0;
        // A patch without a "parts" object applies nothing. Each part's ops are applied in turn,
        // and the counts from all parts are summed.
        if (patch["parts"] is not JsonObject parts) return (0, 0);
        foreach (var (name, node) in parts)
        {
            if (node is not JsonObject ops) continue;
            // A NotMerged part counts as one refusal, whatever ops it carries.
            if (NotMerged.Contains(name))
            {
                refused++;
                continue;
            }
            // A name outside Parts is treated as Whole, so only a "whole" op has any effect for
            // it.
            var part = FindPart(name) ?? new Part { Name = name, Shape = Shape.Whole };
            var whole = ops["whole"];
            // A "whole" op takes precedence; any set or row ops beside it in the same part are not
            // applied.
            if (whole != null)
            {
                if (part.Shape == Shape.Fields)
                {
                    var current = doc[name] as JsonObject ?? new JsonObject();
                    var incoming = whole as JsonObject ?? new JsonObject();
                    var result = new JsonObject();
                    foreach (var field in Names(current, incoming))
                    {
                        var keep = part.LocalOnly.Contains(field);
                        if (!keep && allow != null && !allow(name, field))
                        {
                            keep = true;
                            // A field the callback refuses keeps its current value. It counts as
                            // refused only if the incoming value differs, while the whole op still
                            // counts as one applied change.
                            if (!Same(current[field], incoming[field])) refused++;
                        }
                        var source = keep ? current : incoming;
                        if (source.ContainsKey(field)) result[field] = Clone(source[field]);
                    }
                    doc[name] = result;
                }
                else
                {
                    var before = doc[name];
                    doc[name] = Clone(whole);
                    // After replacing the list, the receiving member's own filled contact fields
                    // are copied back from the copy it replaced.
                    RestoreOwnerFields(part, doc[name], before, ownCrew);
                }
                applied++;
            }
            else if (part.Shape == Shape.Fields)
            {
                if (ops["set"] is JsonObject set)
                {
                    if (doc[name] is not JsonObject target)
                    {
                        target = new JsonObject();
                        doc[name] = target;
                    }
                    foreach (var (field, value) in set)
                    {
                        // LocalOnly fields are skipped without counting them either way. Every
                        // other field counts one applied or one refused.
                        if (part.LocalOnly.Contains(field)) continue;
                        if (allow != null && !allow(name, field))
                        {
                            refused++;
                        }
                        else
                        {
                            target[field] = Clone(value);
                            applied++;
                        }
                    }
                }
            }
            else if (part.Shape == Shape.Rows)
            {
                // A missing or non-array member becomes an empty list before the row ops run.
                if (doc[name] is not JsonArray list)
                {
                    list = new JsonArray();
                    doc[name] = list;
                }
                var (rowsApplied, rowsRefused) = ApplyRowOps(part, list, ops, allow, ownCrew);
                applied += rowsApplied;
                refused += rowsRefused;
            }
        }
        return (applied, refused);
    }

    /// <summary>
    /// Applies del, then put, then set, then order. A row deleted and re-put in the same patch
    /// therefore ends up present, and the order op sorts the final set of rows.
    /// </summary>
    private static (int, int) ApplyRowOps(Part part, JsonArray list, JsonObject ops,
        Func<string, string, bool>? allow, string? ownCrew = null)
    {
        var applied = 0;
        var refused = 0;
        if (ops["del"] is JsonArray del)
        {
            var keys = new HashSet<string>(del.Select(k => NormaliseKey(part, Text(k))), StringComparer.Ordinal);
            // Walking backwards keeps RemoveAt from shifting rows that have not been checked yet.
            // Every matching row is removed, duplicates included.
            for (var i = list.Count - 1; i >= 0; i--)
            {
                if (keys.Contains(KeyOf(part, list[i]) ?? "\0"))
                {
                    list.RemoveAt(i);
                    applied++;
                }
            }
        }
        if (ops["put"] is JsonArray put)
        {
            foreach (var row in put)
            {
                var key = KeyOf(part, row);
                if (key == null) continue;
                var at = IndexOfKey(part, list, key);
                if (at < 0)
                {
                    list.Add(Clone(row));
                    applied++;
                    continue;
                }
                // An existing row is updated field by field, not replaced, so fields the incoming
                // row lacks stay as they are. A non-object row on either side is left alone
                // without counting.
                if (list[at] is not JsonObject existing || row is not JsonObject incoming) continue;
                foreach (var (field, value) in incoming)
                {
                    if (part.LocalOnly.Contains(field)) continue;
                    if (allow != null && !allow(part.Name, field)) refused++;
                    else if (KeepsOwn(part, key, field, existing, value, ownCrew)) refused++;
                    else existing[field] = Clone(value);
                }
                // The row counts as one applied change even if every one of its fields was
                // refused.
                applied++;
            }
        }
        if (ops["set"] is JsonArray set)
        {
            foreach (var change in set)
            {
                var key = NormaliseKey(part, Text((change as JsonObject)?["key"]));
                var at = IndexOfKey(part, list, key);
                if (at < 0 || list[at] is not JsonObject existing
                    || (change as JsonObject)?["fields"] is not JsonObject fields)
                {
                    // A set whose row is not found, or whose "fields" object is missing, counts as
                    // one refusal.
                    refused++;
                    continue;
                }
                foreach (var (field, value) in fields)
                {
                    if (part.LocalOnly.Contains(field)) continue;
                    if (allow != null && !allow(part.Name, field)) refused++;
                    else if (KeepsOwn(part, key, field, existing, value, ownCrew)) refused++;
                    else existing[field] = Clone(value);
                }
                applied++;
            }
        }
        if (ops["order"] is JsonArray order)
        {
            var rank = new Dictionary<string, int>(StringComparer.Ordinal);
            var next = 0;
            // TryAdd keeps the first position of a repeated key.
            foreach (var key in order) rank.TryAdd(NormaliseKey(part, Text(key)), next++);
            // Rows listed in the order go first by rank, and the rest follow in their current
            // order. They are cloned because each node still belongs to the list until Clear runs.
            var rows = list.ToList();
            var sorted = rows.Where(n => rank.ContainsKey(KeyOf(part, n) ?? "\0"))
                .OrderBy(n => rank[KeyOf(part, n)!])
                .Concat(rows.Where(n => !rank.ContainsKey(KeyOf(part, n) ?? "\0")))
                .Select(Clone)
                .ToList();
            list.Clear();
            foreach (var row in sorted) list.Add(row);
            applied++;
        }
        return (applied, refused);
    }

    // The member's own filled-in contact field is not overwritten by someone else's copy.
    private static bool KeepsOwn(Part part, string key, string field, JsonObject existing, JsonNode? incoming,
        string? ownCrew) =>
        !string.IsNullOrWhiteSpace(ownCrew) && part.OwnerFields.Contains(field)
        && key == NormaliseKey(part, ownCrew) && existing.ContainsKey(field)
        && !IsBlank(field, existing[field]) && !Same(existing[field], incoming);

    /// <summary>
    /// Rows with a blank key are left out, so they vanish from the merged list. A repeated key
    /// keeps its first row.
    /// </summary>
    private static Rows Index(Part part, JsonArray list)
    {
        var rows = new Rows();
        foreach (var row in list)
        {
            var key = KeyOf(part, row);
            if (key != null && !rows.Map.ContainsKey(key))
            {
                rows.Map[key] = row;
                rows.Order.Add(key);
            }
        }
        return rows;
    }

    private static int IndexOfKey(Part part, JsonArray list, string key)
    {
        for (var i = 0; i < list.Count; i++)
        {
            if (KeyOf(part, list[i]) == key) return i;
        }
        return -1;
    }

    /// <summary>
    /// With KeyField "" the element itself is the key: strings by value, other nodes as JSON text.
    /// Example: " Tides " in AlmanacTypes gives "tides". A blank key gives null.
    /// </summary>
    internal static string? KeyOf(Part part, JsonNode? row)
    {
        if (row == null) return null;
        var key = part.KeyField.Length == 0 ? Text(row) : Text((row as JsonObject)?[part.KeyField]);
        return key.Trim().Length == 0 ? null : NormaliseKey(part, key);
    }

    /// <summary>
    /// Example: the CustomSystems code "ABC " becomes "abc" because that part ignores case. A
    /// non-Id key on a case-sensitive part is only trimmed.
    /// </summary>
    private static string NormaliseKey(Part part, string key) =>
        part.KeyIgnoresCase || part.KeyField == "Id" ? key.Trim().ToLowerInvariant() : key.Trim();

    /// <summary>
    /// Strips the fields in place and returns the same node, so callers pass a clone. Inside an
    /// array, only the top-level objects are stripped.
    /// </summary>
    private static JsonNode? WithoutLocalOnly(Part part, JsonNode? node)
    {
        if (part.LocalOnly.Count == 0) return node;
        if (node is JsonArray list)
        {
            foreach (var item in list)
            {
                if (item is not JsonObject row) continue;
                foreach (var field in part.LocalOnly) row.Remove(field);
            }
            return list;
        }
        if (node is JsonObject obj)
        {
            foreach (var field in part.LocalOnly) obj.Remove(field);
        }
        return node;
    }

    /// <summary>
    /// Yields every name in a, then the names only b has, so results follow a's order.
    /// </summary>
    private static IEnumerable<string> Names(JsonObject a, JsonObject b)
    {
        foreach (var (name, _) in a) yield return name;
        foreach (var (name, _) in b)
        {
            if (!a.ContainsKey(name)) yield return name;
        }
    }

    /// <summary>
    /// Both sides are cloned before stripping, so the inputs keep their LocalOnly fields.
    /// </summary>
    private static bool Same(JsonNode? a, JsonNode? b, Part part) =>
        part.LocalOnly.Count == 0
            ? Same(a, b)
            : Same(WithoutLocalOnly(part, Clone(a)), WithoutLocalOnly(part, Clone(b)));

    /// <summary>
    /// Reads {partName:[ids]}. Entries that are not arrays are skipped, and ids that are not
    /// strings or are empty are dropped. Ids are not normalised here; Deleted does that per part.
    /// </summary>
    internal static Dictionary<string, HashSet<string>>? ReadDeleted(JsonNode? node)
    {
        if (node is not JsonObject obj) return null;
        var deleted = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        foreach (var (name, value) in obj)
        {
            if (value is not JsonArray ids) continue;
            deleted[name] = new HashSet<string>(ids
                .Select(n => n is JsonValue v && v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() ?? "" : "")
                .Where(s => s.Length > 0), StringComparer.Ordinal);
        }
        return deleted;
    }

    /// <summary>
    /// When the patch was not delivered, the "went back" half is left out.
    /// </summary>
    internal static string Summarise(string who, Outcome outcome, bool sentOk)
    {
        if (outcome.TakenIn == 0 && outcome.SentOut == 0)
            return "Already in step with " + who + " — nothing to swap.";
        var came = outcome.TakenIn == 1 ? "1 change came in" : $"{outcome.TakenIn} changes came in";
        if (!sentOk) return $"Merged with {who}: {came}.";
        var went = outcome.SentOut == 1 ? "1 went back" : $"{outcome.SentOut} went back";
        return $"Merged with {who}: {came}, {went}.";
    }

    /// <summary>
    /// Example: {"a":1,"b":null} equals {"a":1}, but [1,2] does not equal [2,1].
    /// </summary>
    internal static bool Same(JsonNode? a, JsonNode? b) => Canon(a) == Canon(b);

    // Canonical text of a node: object keys sorted, null-valued keys left out.
    internal static string Canon(JsonNode? node) => node switch
    {
        null => "null",
        JsonObject obj => "{" + string.Join(",", obj
            .Where(kv => kv.Value != null)
            .OrderBy(kv => kv.Key, StringComparer.Ordinal)
            .Select(kv => JsonSerializer.Serialize(kv.Key) + ":" + Canon(kv.Value))) + "}",
        JsonArray arr => "[" + string.Join(",", arr.Select(Canon)) + "]",
        _ => node.GetValueKind() == JsonValueKind.Null ? "null" : node.ToJsonString(),
    };

    /// <summary>
    /// Blank means null, JSON null, an empty array or object, a whitespace-only string, a string
    /// starting "0001-01-01" (DateTime.MinValue's date), or a number equal to the field's default
    /// in BlankNumbers. Booleans never count as blank.
    /// </summary>
    internal static bool IsBlank(string field, JsonNode? value)
    {
        switch (value)
        {
            case null:
                return true;
            case JsonArray arr:
                return arr.Count == 0;
            case JsonObject obj:
                return obj.Count == 0;
        }
        var kind = value.GetValueKind();
        if (kind == JsonValueKind.Null) return true;
        if (kind == JsonValueKind.String)
        {
            var text = Text(value);
            return string.IsNullOrWhiteSpace(text) || text.StartsWith("0001-01-01", StringComparison.Ordinal);
        }
        return kind == JsonValueKind.Number && BlankNumbers.TryGetValue(field, out var blank)
            && double.TryParse(value.ToJsonString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var number)
            && number == blank;
    }

    /// <summary>
    /// An empty object is not treated as empty here; only null and an empty array are.
    /// </summary>
    private static bool IsEmpty(JsonNode? node) => node == null || node is JsonArray { Count: 0 };

    /// <summary>
    /// Strings are returned without quotes, other nodes as JSON text, and null as "".
    /// </summary>
    private static string Text(JsonNode? node)
    {
        if (node == null) return "";
        if (node is JsonValue && node.GetValueKind() == JsonValueKind.String) return node.GetValue<string>() ?? "";
        return node.ToJsonString();
    }

    /// <summary>
    /// Deep-cloned so the result and the patch never share nodes with the inputs, which a
    /// JsonNode's single parent requires.
    /// </summary>
    private static JsonNode? Clone(JsonNode? node) => node?.DeepClone();

    /// <summary>
    /// The passport details are also LocalOnly for both crew parts, through CrewLocalOnly.
    /// </summary>
    internal static readonly string[] PassportFields =
    [
        "DateOfBirth", "Nationality", "PassportNumber",
        "PassportExpiry", "PlaceOfBirth", "PassportDetailsAt"
    ];
    // Crew fields that stay with the copy that holds them: never sent, never
    // taken in. The passport details ride the same list.
    private static readonly string[] CrewLocalOnly =
        ["ContactId", "Bio", "ManualRaces", "Qualifications", .. PassportFields];
    // Crew fields a blank never overwrites: a filled-in value on either side wins over an empty one.
    private static readonly string[] CrewKeepFilled =
        ["Phone", "Email", "EmergencyContactName", "EmergencyContactRelationship",
         "EmergencyContactPhone", "Reminders", "WakeUpLeadMinutes", "PersonId",
         "PersonClaimedAt"];

    // The member's OWN contact details. Where a row names the member
    // themselves, their filled-in copy of these fields wins outright.
    private static readonly string[] CrewOwnerFields =
        ["Phone", "Email", "EmergencyContactName", "EmergencyContactRelationship",
         "EmergencyContactPhone"];

    // Numbers that count as blank while they hold their default value.
    private static readonly Dictionary<string, double> BlankNumbers =
        new(StringComparer.Ordinal) { ["WakeUpLeadMinutes"] = 12d };
    // The parts of a boat's document. Record lists merge by key, one record at
    // a time; a part that travels whole compares as a single value.
    internal static readonly IReadOnlyList<Part> Parts =
    [
        new Part { Name = "Config", Shape = Shape.Fields,
            LocalOnly = Set("LatitudeDeg", "LongitudeDeg") }, // the coordinates stay with each copy
        new Part { Name = "BoatProfile", Shape = Shape.Fields,
            KeepFilled = Set("OwnerCrewId", "WhatsAppGroupLink") },
        new Part { Name = "AllCrew", Shape = Shape.Rows, LocalOnly = Set(CrewLocalOnly),
            KeepFilled = Set(CrewKeepFilled), OwnerFields = Set(CrewOwnerFields) },
        new Part { Name = "RaceCrew", Shape = Shape.Rows, RaceScoped = true, LocalOnly = Set(CrewLocalOnly),
            KeepFilled = Set(CrewKeepFilled), OwnerFields = Set(CrewOwnerFields) },
        new Part { Name = "Schedule", Shape = Shape.Whole, RaceScoped = true },
        new Part { Name = "HelmLog", Shape = Shape.Rows, RaceScoped = true },
        new Part { Name = "SeasickLog", Shape = Shape.Rows, RaceScoped = true },
        new Part { Name = "Competitors", Shape = Shape.Rows },
        new Part { Name = "CustomSystems", Shape = Shape.Rows, KeyField = "Code", KeyIgnoresCase = true },
        new Part { Name = "Snags", Shape = Shape.Rows },
        new Part { Name = "Almanac", Shape = Shape.Rows },
        new Part { Name = "ClassBandSets", Shape = Shape.Rows, SameNameField = "Name" },
        new Part { Name = "RaceArchive", Shape = Shape.Rows, SameNameField = "RaceId", SameNameAlways = true },
        new Part { Name = "UpcomingRaces", Shape = Shape.Rows },
        new Part { Name = "RaceJobs", Shape = Shape.Rows },
        new Part { Name = "JobTemplates", Shape = Shape.Rows, SameNameField = "Name" },
        new Part { Name = "Maintenance", Shape = Shape.Rows },
        new Part { Name = "AlmanacTypes", Shape = Shape.Rows, KeyField = "", KeyIgnoresCase = true },
        new Part { Name = "Availability", Shape = Shape.Rows },
        new Part { Name = "ExtraLinks", Shape = Shape.Rows },
        new Part { Name = "SuggestedContacts", Shape = Shape.Rows },
    ];

    // Carried by the packet, never merged: each side's own copy is right for it.
    internal static readonly HashSet<string> NotMerged =
        Set("FetchedAt", "BoatId", "InviteSecret", "ClassBands", "DetailsRequestedAt",
            "ListsComplete");
}
