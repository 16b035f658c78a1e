using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SyneVan;

using CvItem = CloudCopy.CvItem;

// ═════════════════════════════════════════════════════════════ the merge rule ═══════════════════════
//
// Two copies of the directory meet, and for every crewmember the card with the later stamp wins.

/// <summary>
/// The rule for two devices' copies of the directory, worked out without the file under it
/// so that it can be checked on its own.
///
/// The unit is the CARD, and the stamp rides with it.
/// </summary>
internal static class CrewCvRules
{
    /// <summary>Lower-case hex SHA-256 of the text.</summary>
    internal static string HashOf(string json)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json))).ToLowerInvariant();

    /// <summary>A copy is blank when it is empty or only "{}".</summary>
    internal static bool IsBlank(string json) => string.IsNullOrWhiteSpace(json) || json.Replace(" ", "") == "{}";

    /// <summary>
    /// The merged directory, and whether it differs from what is held.
    ///
    /// `keep` is the caller's chance to drop a crewmember even while merging. `ignore` is an id
    /// dropped from both sides. For every other id the copy with the later stamp wins.</summary>
    internal static List<CvItem> Merge(IReadOnlyList<CvItem> held, IEnumerable<CvItem> incoming,
        Func<Guid, bool> keep, Guid? ignore, out bool changed)
    {
        var byId = new Dictionary<Guid, CvItem>();
        foreach (var c in held)
            if (keep(c.Id) && c.Id != ignore) byId[c.Id] = c;
        foreach (var c in incoming)
        {
            // Incoming cards with an empty id are dropped, while held ones are not checked for it.
            if (c.Id == Guid.Empty || c.Id == ignore || !keep(c.Id)) continue;
            // Strictly later wins; on equal stamps the held card stays, so a repeated exchange
            // changes nothing.
            if (!byId.TryGetValue(c.Id, out var cur) || cur.At < c.At) byId[c.Id] = c;
        }

        // Sorted by id so the result comes out in the same order on every device.
        var result = byId.Values.OrderBy(i => i.Id).ToList();
        // Compares stamps as well as content, so a newer stamp alone counts as a change.
        changed = !SameAs(held, result);
        return result;
    }

    /// <summary>
    /// Fold a card the local person just edited into what is held, and return it STAMPED newer
    /// than the copy it replaces — or null when the id is empty or nothing about it is new.
    ///
    /// An edited card that carried the old stamp would lose every merge.
    /// </summary>
    internal static CvItem? FromOwner(CvItem? held, Guid id, string json, long now)
    {
        if (id == Guid.Empty) return null;
        // Byte-for-byte equal JSON keeps the old stamp.
        if (held != null && held.Json == json) return null;   // saving again without an edit
        // When the clock is at or behind the held stamp, held + 1 still beats it: held 500, now
        // 480 gives 501.
        var at = held != null && held.At >= now ? held.At + 1 : now;
        return new CvItem(id, at, json);
    }

    // ── wire format for the boat Wi-Fi exchange ───────────────────────────────────────────────────

    internal static void AppendItems(StringBuilder sb, IReadOnlyList<CvItem> items)
    {
        sb.Append('[');
        for (var n = 0; n < items.Count; n++)
        {
            if (n > 0) sb.Append(',');
            // Ids go out in "N" form (32 hex digits, no dashes), which ReadItems parses exactly.
            sb.Append("{\"id\":\"").Append(items[n].Id.ToString("N")).Append("\",\"at\":")
              .Append(items[n].At.ToString(System.Globalization.CultureInfo.InvariantCulture))
              .Append(",\"cv\":").Append(string.IsNullOrWhiteSpace(items[n].Json) ? "{}" : items[n].Json).Append('}');
        }
        sb.Append(']');
    }

    internal static List<CvItem> ReadItems(JsonElement list)
    {
        var items = new List<CvItem>();
        if (list.ValueKind != JsonValueKind.Array) return items;
        foreach (var e in list.EnumerateArray())
        {
            // A malformed entry is skipped alone rather than failing the whole list.
            if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty("id", out var idE)
                || idE.ValueKind != JsonValueKind.String || !Guid.TryParseExact(idE.GetString(), "N", out var id)
                || !e.TryGetProperty("at", out var atE) || !atE.TryGetInt64(out var at)
                || !e.TryGetProperty("cv", out var cvE) || cvE.ValueKind != JsonValueKind.Object) continue;
            // GetRawText copies the text, so the card outlives the disposed document.
            items.Add(new CvItem(id, at, cvE.GetRawText()));
        }
        return items;
    }

    /// <summary>A holder's half of a boat-Wi-Fi exchange: its own card when it has one, and the
    /// copies it holds.</summary>
    internal static string WifiRequest(string? ownCv, IReadOnlyList<CvItem> held)
    {
        // Each card is given about 70 extra characters for its id, stamp and punctuation.
        var sb = new StringBuilder(64 + (ownCv?.Length ?? 0) + held.Sum(i => i.Json.Length + 70));
        sb.Append("{\"v\":1");
        // Null leaves cv out entirely, which the reader treats as no card of its own.
        if (ownCv != null) sb.Append(",\"cv\":").Append(string.IsNullOrWhiteSpace(ownCv) ? "{}" : ownCv);
        sb.Append(",\"held\":"); AppendItems(sb, held);
        sb.Append('}');
        return sb.ToString();
    }

    internal static bool TryReadWifiRequest(byte[] plaintext, out string? ownCv, out List<CvItem> held)
    {
        ownCv = null;
        held = new List<CvItem>();
        try
        {
            using var doc = JsonDocument.Parse(plaintext);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return false;
            if (doc.RootElement.TryGetProperty("cv", out var own))
            {
                // A cv that is present but not an object makes the whole request unreadable.
                if (own.ValueKind != JsonValueKind.Object) return false;
                ownCv = own.GetRawText();
            }
            // A missing held list reads as empty, not as a failure.
            if (doc.RootElement.TryGetProperty("held", out var h)) held = ReadItems(h);
            return true;
        }
        catch (JsonException) { return false; }
    }

    /// <summary>The owner's half: the copies it sends back.</summary>
    internal static string WifiReply(IReadOnlyList<CvItem> items)
    {
        var sb = new StringBuilder(32 + items.Sum(i => i.Json.Length + 70));
        sb.Append("{\"v\":1,\"cvs\":"); AppendItems(sb, items); sb.Append('}');
        return sb.ToString();
    }

    internal static bool TryReadWifiReply(byte[] plaintext, out List<CvItem> items)
    {
        items = new List<CvItem>();
        try
        {
            using var doc = JsonDocument.Parse(plaintext);
            if (doc.RootElement.ValueKind != JsonValueKind.Object
                || !doc.RootElement.TryGetProperty("cvs", out var c) || c.ValueKind != JsonValueKind.Array) return false;
            items = ReadItems(c);
            return true;
        }
        catch (JsonException) { return false; }
    }

    /// <summary>Order-free fingerprint of a set of copies: id + content, no stamps.</summary>
    internal static string ContentFingerprint(IReadOnlyList<CvItem> items)
    {
        var sb = new StringBuilder();
        // Stamps are left out, so two sets with the same cards under different stamps give the
        // same fingerprint.
        foreach (var i in items.OrderBy(i => i.Id)) sb.Append(i.Id.ToString("N")).Append(':').Append(HashOf(i.Json)).Append('\n');
        return HashOf(sb.ToString());
    }

    internal static bool SameAs(IReadOnlyList<CvItem> a, IReadOnlyList<CvItem> b)
    {
        if (a.Count != b.Count) return false;
        var x = a.OrderBy(i => i.Id).ToList();
        var y = b.OrderBy(i => i.Id).ToList();
        for (var i = 0; i < x.Count; i++)
            if (x[i].Id != y[i].Id || x[i].At != y[i].At || x[i].Json != y[i].Json) return false;
        return true;
    }

    /// <summary>Same cards in any order — for seeing whether a copy still needs rewriting.</summary>
    internal static bool SameContent(IReadOnlyList<CvItem> a, IReadOnlyList<CvItem> b)
    {
        if (a.Count != b.Count) return false;
        var x = a.OrderBy(i => i.Id).ToList();
        var y = b.OrderBy(i => i.Id).ToList();
        for (var i = 0; i < x.Count; i++)
            if (x[i].Id != y[i].Id || HashOf(x[i].Json) != HashOf(y[i].Json)) return false;
        return true;
    }
}
