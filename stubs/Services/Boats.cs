// Stands in for the online boat copy service behind CloudClient (CloudClient.BaseUrl): boats
// registered under the SHA-256 of their publish token (the id is its first 32 hex), each with its
// sealed crew copy and named slots (admin, cvs, key-<tag>, mail-<tag>) kept as opaque text.
// Every write gets a new revision: ETag "<rev>", X-Rev and X-Updated-At (unix seconds) come back;
// If-Match (a missing slot is rev 0) gives 412 and If-None-Match 304. Writes need the boat's token,
// except a crew member's mail-<tag>; the slot listing needs it too; reads are open.
using System.Text.RegularExpressions;

namespace SyneVan.Services;

/// <summary>
/// Keeps every boat in one in-memory map guarded by a single lock, so each request's handler runs
/// one at a time. Run reads the request body before taking the lock, checks the id and hands the
/// handler the boat found under that id, or null. A handler only reports what it did as a Reply.
/// When there is a data folder, Saved writes the changed boat's file and the revision counter after
/// each change.
/// </summary>
sealed class Boat
{
    public string TokenHash { get; set; } = "";
    public Copy? CrewCopy { get; set; }
    public SortedDictionary<string, Copy> Slots { get; set; } = new(StringComparer.Ordinal);
}

sealed record Copy(string Text, long Rev, long At);

sealed partial class Boats
{
    readonly object gate = new();
    readonly string? dir;
    readonly Dictionary<string, Boat> all = [];
    /// <summary>Revisions are counted across the service, so a deleted and remade slot never repeats an ETag.</summary>
    long seq;

    sealed record Call(HttpContext C, string Id, Boat? Boat, string Text);

    internal Boats(string? data)
    {
        dir = data is null ? null : Path.Combine(data, "boats");
        if (dir is null || !Directory.Exists(dir)) return;
        foreach (var f in Directory.GetFiles(dir, "*.json"))
            all[Path.GetFileNameWithoutExtension(f)] = Web.Load<Boat>(f)!;
        seq = Math.Max(Web.Load<long>(Path.Combine(dir, "seq")),
            all.Values.SelectMany(b => b.Slots.Values.Append(b.CrewCopy)).Max(c => c?.Rev) ?? 0);
    }

    internal void Map(WebApplication app)
    {
        app.MapPut("/v1/boats/{id}", (HttpContext c, string id) => Run(c, id, Register));
        app.MapDelete("/v1/boats/{id}", (HttpContext c, string id) => Run(c, id, k => Refuse(k) ?? Gone(k)));
        app.MapPut("/v1/boats/{id}/crew-copy", (HttpContext c, string id) => Run(c, id, k =>
            Refuse(k) ?? TooBig(k.Text, 1 << 20) ?? Store(k, x => k.Boat!.CrewCopy = x)));
        app.MapGet("/v1/boats/{id}/crew-copy", (HttpContext c, string id) => Run(c, id, k =>
            k.Boat is null ? Unknown() : k.Boat.CrewCopy is { } copy ? Send(k, copy) : Reply.Error(404, "no_copy", "No crew copy yet.")));
        app.MapGet("/v1/boats/{id}/slots", (HttpContext c, string id) => Run(c, id, k => Refuse(k) ?? new Reply(200, new
        {
            slots = k.Boat!.Slots.Where(s => s.Key.StartsWith(c.Request.Query["prefix"].ToString(), StringComparison.Ordinal))
                .Select(s => new { name = s.Key, rev = s.Value.Rev, size = System.Text.Encoding.UTF8.GetByteCount(s.Value.Text), at = s.Value.At }),
        })));
        app.MapPut("/v1/boats/{id}/slots/{name}", (HttpContext c, string id, string name) => Run(c, id, k => PutSlot(k, name)));
        app.MapGet("/v1/boats/{id}/slots/{name}", (HttpContext c, string id, string name) => Run(c, id, k =>
            k.Boat is null ? Unknown() : k.Boat.Slots.TryGetValue(name, out var copy) ? Send(k, copy) : NoSlot()));
        app.MapDelete("/v1/boats/{id}/slots/{name}", (HttpContext c, string id, string name) => Run(c, id, k =>
            Refuse(k) ?? (k.Boat!.Slots.Remove(name) ? Saved(k, new Reply(204)) : NoSlot())));
    }

    async Task Run(HttpContext c, string id, Func<Call, Reply> handle)
    {
        string text = await Web.ReadTextAsync(c);
        Reply reply;
        lock (gate)
            reply = Web.IsHex(id, 32) && id == id.ToLowerInvariant()
                ? handle(new Call(c, id, all.GetValueOrDefault(id), text))
                : Reply.Error(400, "bad_id", "A boat's id is 32 lowercase hex characters.");
        await reply.WriteAsync(c);
    }

    /// <summary>Idempotent: the same token registers the same boat again with no change.</summary>
    Reply Register(Call k)
    {
        using var body = Web.Parse(k.Text);
        string hash = Web.Str(body, "tokenHash"), bearer = Web.Bearer(k.C) ?? "";
        if (!Web.IsHex(hash, 64) || hash != hash.ToLowerInvariant())
            return Reply.Error(400, "bad_request", "Send {\"tokenHash\":\"<64 lowercase hex>\"}.");
        if (bearer.Length == 0) return Reply.Error(401, "no_token", "Registering a boat needs its token.");
        if (Web.Sha256Hex(bearer) != hash || hash[..32] != k.Id || (k.Boat is not null && k.Boat.TokenHash != hash))
            return Reply.Error(403, "wrong_token", "That token isn't this boat's.");
        if (k.Boat is not null) return new Reply(200, new { id = k.Id, registered = false });
        all[k.Id] = new Boat { TokenHash = hash };
        return Saved(k, new Reply(201, new { id = k.Id, registered = true }));
    }

    Reply PutSlot(Call k, string name)
    {
        if (!SlotName().IsMatch(name)) return Reply.Error(400, "bad_name", "A slot's name is lowercase letters, digits and '-'.");
        if (k.Boat is null) return Unknown();
        if (!name.StartsWith("mail-") && Refuse(k) is { } refused) return refused;
        int limit = name == "admin" ? 1_500_000 : name.StartsWith("key-") ? 4096 : name.StartsWith("mail-") ? 256 * 1024 : 1 << 20;
        if (TooBig(k.Text, limit) is { } big) return big;
        k.Boat.Slots.TryGetValue(name, out var held);
        string match = k.C.Request.Headers.IfMatch.ToString().Trim();
        if (match.Length > 0 && !(match == "*" ? held is not null : match.Replace("W/", "").Trim('"') == (held?.Rev ?? 0).ToString()))
            return Reply.Error(412, "stale", "The slot has moved on since that revision.");
        return Store(k, x => k.Boat.Slots[name] = x);
    }

    Reply Store(Call k, Action<Copy> put)
    {
        var copy = new Copy(k.Text, ++seq, Web.Now);
        put(copy);
        return Saved(k, new Reply(200, new { rev = copy.Rev, at = copy.At }, Rev: copy.Rev, At: copy.At));
    }

    static Reply Send(Call k, Copy copy) =>
        k.C.Request.Headers.IfNoneMatch.ToString().Split(',').Any(t => t.Trim().Replace("W/", "") is var tag && (tag == Web.Tag(copy.Rev) || tag == "*"))
            ? new Reply(304, Rev: copy.Rev, At: copy.At)
            : new Reply(200, Text: copy.Text, Rev: copy.Rev, At: copy.At);

    Reply Gone(Call k)
    {
        all.Remove(k.Id);
        return Saved(k, new Reply(204));
    }

    /// <summary>Null when the call carries this boat's token.</summary>
    static Reply? Refuse(Call k)
    {
        if (k.Boat is null) return Unknown();
        string? bearer = Web.Bearer(k.C);
        if (bearer is null) return Reply.Error(401, "no_token", "This needs the boat's token.");
        return Web.Sha256Hex(bearer) == k.Boat.TokenHash ? null : Reply.Error(403, "wrong_token", "That token isn't this boat's.");
    }

    static Reply? TooBig(string text, int limit) => text.Length == 0
        ? Reply.Error(400, "empty", "Nothing was sent.")
        : text.Length > limit ? Reply.Error(413, "too_big", $"That is bigger than the online service keeps ({limit / 1024} KB).") : null;

    static Reply Unknown() => Reply.Error(404, "unknown_boat", "No boat is registered at that id.");
    static Reply NoSlot() => Reply.Error(404, "no_slot", "Nothing is kept under that name.");

    /// <summary>Writes the boat (or removes its file) and the revision counter.</summary>
    Reply Saved(Call k, Reply reply)
    {
        if (dir is null) return reply;
        string path = Path.Combine(dir, k.Id + ".json");
        if (all.TryGetValue(k.Id, out var boat)) Web.Save(path, boat);
        else File.Delete(path);
        Web.Save(Path.Combine(dir, "seq"), seq);
        return reply;
    }

    [GeneratedRegex("^[a-z0-9][a-z0-9-]{0,79}$")]
    private static partial Regex SlotName();
}
