using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace SyneVan;

/// <summary>
/// A crew phone's side of a sealed request on the WiFi: the request goes sealed with the
/// member's key, and the answer is read back under that request's own session. Only an answer
/// that opens counts as the boat's; anything else is reported with whatever plain words came
/// with it. Network failures are thrown to the caller, which words them itself.
/// </summary>
internal static class LanSealClient
{
    /// <summary>The most of an answer that is read.</summary>
    private const int MaxReplyBytes = 64 * 1024 * 1024;

    /// <summary>How one request went.</summary>
    internal sealed class Result
    {
        /// <summary>The boat answered, sealed, and took the request.</summary>
        public bool Ok => Understood && Status is >= 200 and < 300;

        /// <summary>The status the boat gave (inside its seal), or the plain HTTP status otherwise.</summary>
        public int Status { get; init; }

        /// <summary>Why it didn't work, in words a person can read; null when there were none.</summary>
        public string? Error { get; init; }

        /// <summary>The opened answer; empty unless Understood.</summary>
        public byte[] Body { get; init; } = [];

        /// <summary>The answer opened under this request's session, so it really is the boat's.</summary>
        public bool Understood { get; init; }
    }

    internal static async Task<Result> PostAsync(
        HttpClient http, string baseUrl, string path, string purpose,
        Guid boatId, Guid crewId, byte[] key, byte[] body)
    {
        var url = (baseUrl ?? "").Trim().TrimEnd('/');
        if (!url.Contains("://", StringComparison.Ordinal)) url = "http://" + url;
        url += path;

        var sealedText = LanSeal.SealRequest(key, boatId, crewId, purpose, body, out var session);
        try
        {
            var envelope = JsonSerializer.SerializeToUtf8Bytes(new LanSealServer.Envelope
            {
                V = 1,
                Boat = boatId.ToString("N"),
                Crew = crewId.ToString("N"),
                Seal = sealedText,
            });
            using var content = new ByteArrayContent(envelope);
            content.Headers.ContentType = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };
            using var response = await http.PostAsync(url, content);

            var text = await ReadTextAsync(response.Content);
            int httpStatus = (int)response.StatusCode;

            if (LanSeal.IsReplyText(text)
                && LanSeal.TryOpenReply(session, boatId, crewId, purpose, text!, out var status, out var opened))
            {
                bool ok = status is >= 200 and < 300;
                return new Result
                {
                    Understood = true,
                    Status = status,
                    Body = ok ? opened : [],
                    Error = ok ? null : Words(Encoding.UTF8.GetString(opened)),
                };
            }

            // Not the boat's sealed answer: a plain refusal from a host, or something else at that address.
            bool plain = response.Content.Headers.ContentType?.MediaType == "text/plain";
            string? error = plain && text != null ? Words(text) : null;
            if (error == null && response.IsSuccessStatusCode)
                error = "That address answered, but not as a SyneVan host phone sharing this boat. Check the address, and that both phones have an up-to-date SyneVan.";
            return new Result { Understood = false, Status = httpStatus, Error = error };
        }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(session); }
    }

    /// <summary>The answer as text, cut off (and so left unopenable) past the cap.</summary>
    private static async Task<string?> ReadTextAsync(HttpContent content)
    {
        await using var stream = await content.ReadAsStreamAsync();
        using var ms = new MemoryStream();
        var buffer = new byte[16 * 1024];
        int n;
        while ((n = await stream.ReadAsync(buffer)) > 0)
        {
            if (ms.Length + n > MaxReplyBytes) return null;
            ms.Write(buffer, 0, n);
        }
        return Encoding.UTF8.GetString(ms.GetBuffer(), 0, (int)ms.Length);
    }

    /// <summary>A refusal's words, tidied; null when there are none.</summary>
    private static string? Words(string text)
    {
        var t = (text ?? "").Trim();
        if (t.Length == 0) return null;
        return t.Length > 600 ? t[..600] + "…" : t;
    }
}
