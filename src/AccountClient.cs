using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SyneVan;

/// <summary>
/// Talks to the account server: accounts, each account's boat keepsakes and its backup.
/// </summary>
static class AccountClient
{
    /// <summary>
    /// The address. One place to say where the account server is.
    /// </summary>
    internal static string BaseUrl { get; set; } = "https://accounts.example";

    /// <summary>The largest answer that is read.</summary>
    const long MaxAnswerBytes = 3L * 1024 * 1024;

    static HttpClient? _http;
    /// <summary>
    /// One client is made on first use and kept for every call. A body over MaxAnswerBytes (3 ×
    /// 1024 × 1024 = 3,145,728 bytes) makes the read throw instead of returning a Reply.
    /// </summary>
    static HttpClient Http => _http ??= new HttpClient
    {
        Timeout = TimeSpan.FromSeconds(20),
        MaxResponseContentBufferSize = MaxAnswerBytes
    };

    /// <summary>
    /// Lets a test replace the client the calls below go through.
    /// </summary>
    internal static void UseHttpClient(HttpClient client) => _http = client;

    static object Login(AccountPassword.Login l) =>
        new {salt = l.Salt, iterations = l.Iterations, hash = l.Hash};

    /// <summary>Makes an account on the server.</summary>
    internal static Task<Reply> CreateAsync(string email, AccountPassword.Login login, CancellationToken ct = default) =>
        SendAsync(HttpMethod.Post, "/v1/accounts", body: new {email, login = Login(login)}, ct: ct);

    /// <summary>How to sign in: the salt and the work. Asked of the server.</summary>
    internal static async Task<(Reply Reply, string Salt, int Iterations)> LoginInfoAsync(
        string email, CancellationToken ct = default)
    {
        var reply = await SendAsync(HttpMethod.Get,
            "/v1/accounts/login?email=" + Uri.EscapeDataString(email), ct: ct);
        // A missing salt comes back as an empty string and missing or non-integer iterations as 0,
        // so the caller gets a value to check rather than a null. A count above int.MaxValue is
        // truncated by the cast.
        return (reply, reply.String("salt") ?? "", (int)reply.Number("iterations"));
    }

    /// <summary>Signs in, proving the password.</summary>
    internal static Task<Reply> SignInAsync(string email, string proof, CancellationToken ct = default) =>
        SendAsync(HttpMethod.Post, "/v1/accounts/session", body: new {email, proof}, ct: ct);

    /// <summary>Asks for the password-change mail to be sent.</summary>
    internal static Task<Reply> ForgotAsync(string email, CancellationToken ct = default) =>
        SendAsync(HttpMethod.Post, "/v1/accounts/forgot", body: new {email}, ct: ct);

    /// <summary>Whether the token still signs in, and the address it holds.</summary>
    internal static Task<Reply> GetAccountAsync(string token, CancellationToken ct = default) =>
        SendAsync(HttpMethod.Get, "/v1/account", token, ct: ct);

    /// <summary>Ends this token's sign-in.</summary>
    internal static Task<Reply> SignOutAsync(string token, CancellationToken ct = default) =>
        SendAsync(HttpMethod.Delete, "/v1/account/session", token, ct: ct);

    /// <summary>Changes the password, proving the current one.</summary>
    internal static Task<Reply> ChangePasswordAsync(string token, string proof,
        AccountPassword.Login login, CancellationToken ct = default) =>
        SendAsync(HttpMethod.Put, "/v1/account/password", token, new {proof, login = Login(login)}, ct);

    /// <summary>Changes the address, proving the password.</summary>
    internal static Task<Reply> ChangeEmailAsync(string token, string proof, string email, CancellationToken ct = default) =>
        SendAsync(HttpMethod.Put, "/v1/account/email", token, new {proof, email}, ct);

    /// <summary>Sends the confirmation mail again.</summary>
    internal static Task<Reply> ResendConfirmationAsync(string token, CancellationToken ct = default) =>
        SendAsync(HttpMethod.Post, "/v1/account/email/confirmation", token, ct: ct);

    /// <summary>Deletes the account.</summary>
    internal static Task<Reply> DeleteAccountAsync(string token, string proof, CancellationToken ct = default) =>
        SendAsync(HttpMethod.Delete, "/v1/account", token, new {proof}, ct);

    /// <summary>Offers a boat's keepsake, as of the date given. The body goes as written.</summary>
    internal static Task<Reply> PutKeepsakeAsync(
        string token, Guid boat, long at, string keepsakeJson, CancellationToken ct = default) =>
        SendRawAsync(HttpMethod.Put, "/v1/account/boats/" + boat.ToString("N"), token,
            $"{{\"at\":{at},\"keepsake\":{keepsakeJson}}}", ct);

    /// <summary>Every boat on the account.</summary>
    internal static Task<Reply> GetWalletAsync(string token, CancellationToken ct = default) =>
        SendAsync(HttpMethod.Get, "/v1/account/boats", token, ct: ct);

    /// <summary>Removes one boat from this account's wallet.</summary>
    internal static Task<Reply> DeleteKeepsakeAsync(
        string token, Guid boat, CancellationToken ct = default) =>
        SendAsync(HttpMethod.Delete, "/v1/account/boats/" + boat.ToString("N"), token, ct: ct);

    /// <summary>Offers the backup, as of the date given. The body goes as written.</summary>
    internal static Task<Reply> PutBackupAsync(
        string token, long at, string backupJson, CancellationToken ct = default) =>
        SendRawAsync(HttpMethod.Put, "/v1/account/backup", token,
            $"{{\"at\":{at},\"backup\":{backupJson}}}", ct);

    /// <summary>This account's backup.</summary>
    internal static Task<Reply> GetBackupAsync(string token, CancellationToken ct = default) =>
        SendAsync(HttpMethod.Get, "/v1/account/backup", token, ct: ct);

    /// <summary>Removes this account's backup.</summary>
    internal static Task<Reply> DeleteBackupAsync(string token, CancellationToken ct = default) =>
        SendAsync(HttpMethod.Delete, "/v1/account/backup", token, ct: ct);

    /// <summary>
    /// Sends a request and reads the answer. An answer that is not JSON is a reply with no code in it.
    /// </summary>
    static Task<Reply> SendAsync(HttpMethod method, string path, string? bearer = null,
        object? body = null, CancellationToken ct = default) =>
        SendRawAsync(method, path, bearer, body is null ? null : JsonSerializer.Serialize(body), ct);

    static async Task<Reply> SendRawAsync(HttpMethod method, string path, string? bearer,
        string? json, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(method, BaseUrl.TrimEnd('/') + path);

        request.Headers.TryAddWithoutValidation("User-Agent", "SyneVan");
        if (bearer is not null)
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", bearer);
        if (json is not null)
            request.Content = new StringContent(json, Encoding.UTF8, "application/json");

        // Network failures, timeouts and cancellation throw out of here rather than becoming a
        // Reply; only answers the server actually sent become one.
        using var response = await Http.SendAsync(request, ct);

        // A 204 answer has no body to read, so the body stays empty and no code or message is
        // taken from it.
        var body2 = response.StatusCode == HttpStatusCode.NoContent
            ? "" : await response.Content.ReadAsStringAsync(ct);

        var code = "";
        var message = "";
        // Only a body starting with '{' is parsed; an empty body, an HTML error page or a JSON
        // array gives a reply whose code and message are both empty, so Explain falls back on the
        // status.
        if (body2.Length > 0 && body2[0] == '{')
            try
            {
                using var reply = JsonDocument.Parse(body2);

                if (reply.RootElement.TryGetProperty("error", out var named) &&
                    named.ValueKind == JsonValueKind.String)
                    code = named.GetString() ?? "";

                if (reply.RootElement.TryGetProperty("message", out var detail) &&
                    detail.ValueKind == JsonValueKind.String)
                    message = detail.GetString() ?? "";
            }
            catch (JsonException)
            {
                // Not JSON after all: the reply has nothing in it.
            }

        var retry = 0;
        // Only a whole number of seconds is taken from Retry-After; the date form, a sign or
        // spaces fail the parse and leave 0, meaning no wait was given.
        if (response.Headers.TryGetValues("Retry-After", out var after) &&
            int.TryParse(after.FirstOrDefault(), NumberStyles.None, CultureInfo.InvariantCulture, out var howLong))
            retry = howLong;

        return new Reply(response.StatusCode, body2, code, message, retry);
    }

    /// <summary>What an answer reads as to a person.</summary>
    internal static string Explain(Reply r)
    {
        // A known code wins over the status, so a 401 carrying "wrong_login" reads as a wrong
        // password rather than an ended sign-in.
        switch (r.Code)
        {
            case "wrong_login":     return "That email address and password don't match.";
            case "wrong_password":  return "That isn't your current password.";
            case "email_taken":     return "There is already an account for that email address. Sign in instead, or choose a new password.";
            case "bad_email":       return "That doesn't look like an email address.";
            case "slow_down":       return "Too many tries from here for now. Wait a while and try again.";
            case "full":            return "The accounts service is full at the moment. Try again later.";
            case "mail_paused":
            case "paused":          return "The accounts service is switched off for a while. Try again later.";
            case "mail_busy":       return "A lot of emails have gone out today, so no more can be sent until tomorrow.";
            case "not_set_up":      return "The accounts service isn't ready yet. Try again later.";
            case "vault_changed":   return "The accounts service is being put right. Try again later.";
            case "too_many_boats":  return "This account already holds as many boats as it can.";
            case "too_big":         return "That is bigger than the accounts service keeps.";
        }

        if (r.Status == HttpStatusCode.Unauthorized) return "Your sign-in has ended. Sign in again.";
        // 429 has no named member in HttpStatusCode, so it is compared as a number.
        if ((int)r.Status == 429) return "Too many tries from here for now. Wait a while and try again.";
        // On a 503 without a code, the server's own message is shown if it sent one; on any other
        // status the message comes before the bare status number.
        return r.Status == HttpStatusCode.ServiceUnavailable
            ? (r.Message.Length > 0 ? r.Message
                : "The accounts service isn't taking this just now. Try again later.")
            : r.Message.Length > 0 ? r.Message : $"The accounts service answered {(int)r.Status}.";
    }

    /// <summary>What the server answered.</summary>
    internal sealed record Reply(HttpStatusCode Status, string Body, string Code, string Message,
        int RetryAfterSeconds)
    {
        internal bool Ok => (int)Status is >= 200 and < 300;
        internal bool Unauthorised => Status == HttpStatusCode.Unauthorized;

        /// <summary>
        /// Each call parses the body afresh and disposes of it, so reading several fields parses it
        /// several times. A property that is absent or not a string gives null.
        /// </summary>
        internal string? String(string name)
        {
            using var doc = Json();
            return doc is not null
                && doc.RootElement.TryGetProperty(name, out var value)
                && value.ValueKind == JsonValueKind.String
                    ? value.GetString() : null;
        }

        /// <summary>
        /// Absent, non-number, fractional or out-of-range values all read as 0, so 0 cannot be told
        /// apart from a missing field.
        /// </summary>
        internal long Number(string name)
        {
            using var doc = Json();
            return doc is not null
                && doc.RootElement.TryGetProperty(name, out var value)
                && value.ValueKind == JsonValueKind.Number
                && value.TryGetInt64(out var number)
                    ? number : 0;
        }

        /// <summary>
        /// The caller owns the returned document and must dispose of it; null means the body is not
        /// a JSON object.
        /// </summary>
        internal JsonDocument? Json()
        {
            if (Body.Length == 0 || Body[0] != '{') return null;
            try { return JsonDocument.Parse(Body); } catch (JsonException) { return null; }
        }
    }
}
