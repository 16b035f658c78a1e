using System.Text;
using System.Text.Json;

namespace SyneVan;

/// <summary>
/// The boat's side of a sealed crew request on the WiFi. The request arrives as a small JSON
/// envelope naming the boat and the crew member it claims to come from, around the sealed
/// request itself. The member's key is worked out here from the boat's secret, so a request
/// that opens can only have come from a phone holding that member's key: that is the only
/// thing the sender's identity is taken from. The reply goes back sealed under the request's
/// own session, so only the phone that asked can read it.
/// </summary>
internal static class LanSealServer
{
    /// <summary>What a route handler answers: a status, and the body or refusal that goes back sealed.</summary>
    internal sealed class Reply
    {
        private Reply(int status, byte[] body, int size)
        {
            Status = status;
            Body = body;
            Size = size;
        }

        public int Status { get; }

        /// <summary>The body (for a refusal, its message as UTF-8).</summary>
        internal byte[] Body { get; }

        /// <summary>The size the sealed body is padded up to a multiple of.</summary>
        internal int Size { get; }

        public static Reply Ok(byte[] body, int size) => new(200, body ?? [], size);

        public static Reply Refused(int status, string message) =>
            new(status, Encoding.UTF8.GetBytes(message ?? ""), 1024);
    }

    /// <summary>How far apart the two phones' clocks may be before a request is turned down.</summary>
    private static readonly TimeSpan ClockWindow = TimeSpan.FromHours(24);

    /// <summary>At most this many recent requests are remembered for telling a repeat.</summary>
    private const int MaxRemembered = 20000;

    /// <summary>Envelope fields and JSON around the sealed text.</summary>
    private const int EnvelopeOverhead = 512;

    private static readonly object SeenGate = new();
    private static readonly Dictionary<string, DateTimeOffset> Seen = new(StringComparer.Ordinal);

    /// <summary>
    /// One sealed request: read and check the envelope, open it with the member's key, hand the
    /// plaintext to <paramref name="apply"/> and send back what it answers, sealed.
    /// </summary>
    internal static async Task HandleAsync(
        HttpExchange ctx,
        string purpose,
        Func<Guid?> boatId,
        Func<string?> refusal,
        Func<Guid, Guid, byte[]> memberKeyFor,
        Func<Guid, byte[], Task<Reply>> apply,
        Action<string, Exception> record)
    {
        int limit = LanSeal.MaxSealedChars(LanSeal.MaxRequestBytesFor(purpose), LanSeal.RequestPad) + EnvelopeOverhead;
        var raw = await ReadBodyAsync(ctx.Request.InputStream, limit);
        if (raw == null)
        {
            await RefuseAsync(ctx, 413, "That was more than the host phone takes in one go.");
            return;
        }

        Envelope? envelope;
        try { envelope = JsonSerializer.Deserialize<Envelope>(raw); }
        catch (JsonException) { envelope = null; }
        if (envelope == null || envelope.V != 1
            || !Guid.TryParseExact(envelope.Boat ?? "", "N", out var boat)
            || !Guid.TryParseExact(envelope.Crew ?? "", "N", out var crew)
            || string.IsNullOrEmpty(envelope.Seal))
        {
            await RefuseAsync(ctx, 400, "The host phone couldn't read that request. Update SyneVan on both phones and try again.");
            return;
        }

        if (boatId() is not { } mine || mine != boat)
        {
            await RefuseAsync(ctx, 409, "That phone is sharing a different boat from yours, so nothing was sent or changed.");
            return;
        }

        if (refusal() is { } why)
        {
            await RefuseAsync(ctx, 403, why);
            return;
        }

        byte[] key = memberKeyFor(boat, crew);
        byte[] session = [];
        byte[]? plain;
        DateTimeOffset sealedAt;
        string nonce;
        try
        {
            if (!LanSeal.TryOpenRequest(key, boat, crew, purpose, envelope.Seal, out session, out plain, out sealedAt, out nonce))
            {
                await RefuseAsync(ctx, 401,
                    "The host phone couldn't unscramble what your phone sent, so the key in your invite isn't this boat's key any more. Ask whoever runs the boat for a fresh invite and join again with it.");
                return;
            }
        }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(key); }

        try
        {
            var now = DateTimeOffset.UtcNow;
            if (sealedAt < now - ClockWindow || sealedAt > now + ClockWindow)
            {
                await SendSealedAsync(ctx, session, boat, crew, purpose, Reply.Refused(400,
                    "The date and time on your phone and on the host phone are more than a day apart. Set both to the right time, then sync again."));
                return;
            }
            if (!FirstTime(nonce, sealedAt, now))
            {
                await RefuseAsync(ctx, 409, "That request had already arrived once, so it wasn't taken again.");
                return;
            }

            Reply reply;
            try
            {
                reply = await apply(crew, plain!);
            }
            catch (Exception ex)
            {
                record($"Sharing ({purpose} from a crew phone)", ex);
                reply = Reply.Refused(500,
                    "The host phone got your request but couldn't deal with it. Its Settings ▸ Sharing ▸ Last error has the details.");
            }
            await SendSealedAsync(ctx, session, boat, crew, purpose, reply);
        }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(session); }
    }

    /// <summary>A plain-text refusal, for a caller that couldn't be, or wasn't, heard under a seal.</summary>
    internal static async Task RefuseAsync(HttpExchange ctx, int status, string message)
    {
        var body = Encoding.UTF8.GetBytes(message ?? "");
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "text/plain; charset=utf-8";
        ctx.Response.ContentLength64 = body.Length;
        await ctx.Response.OutputStream.WriteAsync(body);
        ctx.Response.OutputStream.Close();
    }

    private static async Task SendSealedAsync(HttpExchange ctx, byte[] session, Guid boat, Guid crew, string purpose, Reply reply)
    {
        var text = LanSeal.SealReply(session, boat, crew, purpose, reply.Status, reply.Body, reply.Size);
        var body = Encoding.UTF8.GetBytes(text);
        ctx.Response.StatusCode = reply.Status;
        ctx.Response.ContentType = "text/plain; charset=utf-8";
        ctx.Response.ContentLength64 = body.Length;
        await ctx.Response.OutputStream.WriteAsync(body);
        ctx.Response.OutputStream.Close();
    }

    /// <summary>True the first time a request's nonce is seen; forgets nonces that have left the clock window.</summary>
    private static bool FirstTime(string nonce, DateTimeOffset sealedAt, DateTimeOffset now)
    {
        lock (SeenGate)
        {
            if (Seen.ContainsKey(nonce)) return false;
            if (Seen.Count >= MaxRemembered)
            {
                foreach (var old in Seen.Where(p => p.Value < now - ClockWindow).Select(p => p.Key).ToList())
                    Seen.Remove(old);
                // Still full of fresh ones: the oldest make room.
                if (Seen.Count >= MaxRemembered)
                    foreach (var old in Seen.OrderBy(p => p.Value).Take(Seen.Count - MaxRemembered + 1).Select(p => p.Key).ToList())
                        Seen.Remove(old);
            }
            Seen[nonce] = sealedAt;
            return true;
        }
    }

    /// <summary>The whole body, or null when it runs past <paramref name="limit"/> bytes.</summary>
    private static async Task<byte[]?> ReadBodyAsync(Stream input, int limit)
    {
        using var ms = new MemoryStream();
        var buffer = new byte[16 * 1024];
        int n;
        while ((n = await input.ReadAsync(buffer)) > 0)
        {
            if (ms.Length + n > limit) return null;
            ms.Write(buffer, 0, n);
        }
        return ms.ToArray();
    }

    /// <summary>What a crew phone posts: the boat and member it says it is, and the sealed request.</summary>
    internal sealed class Envelope
    {
        [System.Text.Json.Serialization.JsonPropertyName("v")] public int V { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("boat")] public string? Boat { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("crew")] public string? Crew { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("seal")] public string? Seal { get; set; }
    }
}
