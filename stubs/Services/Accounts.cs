// Stands in for the accounts service behind AccountClient (AccountClient.BaseUrl): accounts whose
// password is proven as AccountPassword computes it (the service keeps the salt, the rounds and
// the SHA-256 of the PBKDF2 proof, and never sees the password), sign-in sessions, each account's
// boat keepsakes (WalletService) and its personal backup (PersonalBackupService). The mail it
// would send (address confirmation, password reset) is printed and appended to DIR/outbox.txt;
// its links work: GET /v1/accounts/confirm?code=..., and /v1/accounts/reset?code=... (a form).
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.WebUtilities;

namespace SyneVan.Services;

sealed class Account
{
    public string Email { get; set; } = "";
    public bool Confirmed { get; set; }
    public string Salt { get; set; } = "";
    public int Iterations { get; set; }
    public string Hash { get; set; } = "";
    /// <summary>SHA-256 of each token still signed in.</summary>
    public List<string> Sessions { get; set; } = [];
    public string? ConfirmCode { get; set; }
    public string? ResetCode { get; set; }
    public long ResetUntil { get; set; }
    /// <summary>Boat id (N form) to its keepsake as sent.</summary>
    public SortedDictionary<string, Keepsake> Boats { get; set; } = [];
    public long BackupAt { get; set; }
    public string? Backup { get; set; }
}

sealed record Keepsake(long At, string Json);

sealed class Accounts(string? data)
{
    const int MaxBoats = 100, MaxKeepsakeBytes = 16 * 1024, MaxBackupBytes = 1_000_000;
    const string Label = "synevan-accounts/password/v1:";   // AccountPassword.Label, for the reset page

    readonly object gate = new();
    readonly string? file = data is null ? null : Path.Combine(data, "accounts.json");
    readonly string? outbox = data is null ? null : Path.Combine(data, "outbox.txt");
    List<Account>? all;
    bool dirty;

    sealed record Call(HttpContext C, string Text, JsonDocument? Body, Account? Me, string Session);

    internal void Map(WebApplication app)
    {
        app.MapPost("/v1/accounts", c => Run(c, false, Create));
        app.MapGet("/v1/accounts/login", c => Run(c, false, LoginInfo));
        app.MapPost("/v1/accounts/session", c => Run(c, false, SignIn));
        app.MapPost("/v1/accounts/forgot", c => Run(c, false, Forgot));
        app.MapGet("/v1/accounts/confirm", c => Run(c, false, Confirm));
        app.MapGet("/v1/accounts/reset", c => Run(c, false, ResetPage));
        app.MapPost("/v1/accounts/reset", c => Run(c, false, Reset));
        app.MapGet("/v1/account", c => Run(c, true, k => new Reply(200, Describe(k.Me!))));
        app.MapDelete("/v1/account", c => Run(c, true, DeleteAccount));
        app.MapDelete("/v1/account/session", c => Run(c, true, k => { k.Me!.Sessions.Remove(k.Session); dirty = true; return new Reply(204); }));
        app.MapPut("/v1/account/password", c => Run(c, true, ChangePassword));
        app.MapPut("/v1/account/email", c => Run(c, true, ChangeEmail));
        app.MapPost("/v1/account/email/confirmation", c => Run(c, true, Resend));
        app.MapGet("/v1/account/boats", c => Run(c, true, Wallet));
        app.MapPut("/v1/account/boats/{boat}", (HttpContext c, string boat) => Run(c, true, k => PutKeepsake(k, boat)));
        app.MapDelete("/v1/account/boats/{boat}", (HttpContext c, string boat) => Run(c, true, k =>
        {
            dirty = k.Me!.Boats.Remove(boat.ToLowerInvariant());
            return dirty ? new Reply(204) : Reply.Error(404, "not_found", "That boat isn't in this account.");
        }));
        app.MapPut("/v1/account/backup", c => Run(c, true, PutBackup));
        app.MapGet("/v1/account/backup", c => Run(c, true, k => k.Me!.Backup is null
            ? new Reply(200, new { })
            : new Reply(200, new { at = k.Me.BackupAt, backup = JsonNode.Parse(k.Me.Backup) })));
        app.MapDelete("/v1/account/backup", c => Run(c, true, k => { k.Me!.Backup = null; k.Me.BackupAt = 0; dirty = true; return new Reply(204); }));
    }

    /// <summary>Reads the body, then answers under the one lock, saving what changed.</summary>
    async Task Run(HttpContext c, bool signedIn, Func<Call, Reply> handle)
    {
        string text = await Web.ReadTextAsync(c);
        using var body = Web.Parse(text);
        Reply reply;
        lock (gate)
        {
            all ??= Web.Load<List<Account>>(file) ?? [];
            string? bearer = Web.Bearer(c);
            string session = bearer is null ? "" : Web.Sha256Hex(bearer);
            var me = bearer is null ? null : all.FirstOrDefault(a => a.Sessions.Contains(session));
            reply = signedIn && me is null
                ? Reply.Error(401, "not_signed_in", "That sign-in has ended. Sign in again.")
                : handle(new Call(c, text, body, me, session));
            if (dirty) Web.Save(file, all);
            dirty = false;
        }
        await reply.WriteAsync(c);
    }

    Account? Find(string email) =>
        all!.FirstOrDefault(a => string.Equals(a.Email, email.Trim(), StringComparison.OrdinalIgnoreCase));

    static object Describe(Account a) =>
        new { email = new { address = a.Email, confirmed = a.Confirmed }, backupAt = a.BackupAt, boats = a.Boats.Count };

    // ----- making an account and signing in -----

    Reply Create(Call k)
    {
        string email = Web.Str(k.Body, "email").Trim();
        if (!LooksLikeEmail(email)) return BadEmail();
        if (ReadLogin(k.Body) is not (string salt, int rounds, string hash)) return BadLogin();
        if (Find(email) is not null)
            return Reply.Error(409, "email_taken", "There is already an account for that email address.");
        var a = new Account { Email = email, Salt = salt, Iterations = rounds, Hash = hash };
        all!.Add(a);
        string token = NewSession(a);
        SendConfirmation(k.C, a);
        return new Reply(201, new { token, email = new { address = email, confirmed = false, sent = true } });
    }

    /// <summary>The salt and rounds; an unknown address gets a made-up salt that stays the same.</summary>
    Reply LoginInfo(Call k)
    {
        string email = k.C.Request.Query["email"].ToString().Trim();
        return Find(email) is { } a
            ? new Reply(200, new { salt = a.Salt, iterations = a.Iterations })
            : new Reply(200, new { salt = Web.Sha256Hex("stand-in/no-account/" + email.ToLowerInvariant())[..32], iterations = 600000 });
    }

    Reply SignIn(Call k)
    {
        var a = Find(Web.Str(k.Body, "email"));
        if (a is null || !Proves(a, Web.Str(k.Body, "proof")))
            return Reply.Error(401, "wrong_login", "That email address and password don't match.");
        return new Reply(200, new { token = NewSession(a), email = new { address = a.Email, confirmed = a.Confirmed } });
    }

    /// <summary>Always the same answer; the mail goes only to a confirmed address.</summary>
    Reply Forgot(Call k)
    {
        if (Find(Web.Str(k.Body, "email")) is { Confirmed: true } a)
        {
            a.ResetCode = NewCode();
            a.ResetUntil = Web.Now + 3600;
            dirty = true;
            Mail(a.Email, "Choose a new password",
                $"Open {Base(k.C)}/v1/accounts/reset?code={a.ResetCode} within an hour to choose a new password.");
        }
        return new Reply(202, new { });
    }

    Reply Confirm(Call k)
    {
        string code = k.C.Request.Query["code"].ToString();
        var a = code.Length == 0 ? null : all!.FirstOrDefault(x => x.ConfirmCode == code);
        if (a is null) return Reply.Html(404, "Link not valid", "<p>This link has been used already or is out of date.</p>");
        a.Confirmed = true;
        a.ConfirmCode = null;
        dirty = true;
        return Reply.Html(200, "Address confirmed", $"<p>{Esc(a.Email)} is confirmed. You can go back to SyneVan.</p>");
    }

    Account? ByResetCode(string code) =>
        code.Length == 0 ? null : all!.FirstOrDefault(x => x.ResetCode == code && x.ResetUntil >= Web.Now);

    Reply ResetPage(Call k)
    {
        string code = k.C.Request.Query["code"].ToString();
        return ByResetCode(code) is null
            ? Reply.Html(404, "Link not valid", "<p>This link has been used already or is out of date. Ask SyneVan for a new one.</p>")
            : Reply.Html(200, "Choose a new password", ResetForm(code, ""));
    }

    static string ResetForm(string code, string note) =>
        $"<p>{note}</p><form method=post action=/v1/accounts/reset><input type=hidden name=code value=\"{Esc(code)}\">" +
        "<label>New password <input type=password name=password></label> <button>Set the password</button></form>";

    /// <summary>The reset page's form: the page makes the login itself, just as AccountPassword does.</summary>
    Reply Reset(Call k)
    {
        var form = QueryHelpers.ParseQuery(k.Text);
        string code = form["code"].ToString(), password = form["password"].ToString();
        if (ByResetCode(code) is not { } a)
            return Reply.Html(404, "Link not valid", "<p>This link has been used already or is out of date.</p>");
        if (password.Length < 8)
            return Reply.Html(400, "Choose a new password", ResetForm(code, "Choose a password of at least 8 characters."));
        a.Salt = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        a.Iterations = 600000;
        byte[] salt = [.. Encoding.UTF8.GetBytes(Label), .. Convert.FromHexString(a.Salt)];
        a.Hash = Web.Sha256Hex(Convert.ToHexString(Rfc2898DeriveBytes.Pbkdf2(
            Encoding.UTF8.GetBytes(password.Normalize(NormalizationForm.FormKC)), salt, a.Iterations, HashAlgorithmName.SHA256, 32)).ToLowerInvariant());
        a.ResetCode = null;
        a.Sessions.Clear();
        dirty = true;
        return Reply.Html(200, "Password changed", "<p>Sign in on SyneVan with the new password. Every phone has been signed out.</p>");
    }

    // ----- the signed-in account -----

    Reply ChangePassword(Call k)
    {
        var a = k.Me!;
        if (!Proves(a, Web.Str(k.Body, "proof"))) return WrongPassword();
        if (ReadLogin(k.Body) is not (string salt, int rounds, string hash)) return BadLogin();
        (a.Salt, a.Iterations, a.Hash) = (salt, rounds, hash);
        a.Sessions.RemoveAll(s => s != k.Session);   // the other phones sign in again
        dirty = true;
        return new Reply(200, new { });
    }

    Reply ChangeEmail(Call k)
    {
        var a = k.Me!;
        if (!Proves(a, Web.Str(k.Body, "proof"))) return WrongPassword();
        string email = Web.Str(k.Body, "email").Trim();
        if (!LooksLikeEmail(email)) return BadEmail();
        if (Find(email) is { } other && other != a)
            return Reply.Error(409, "email_taken", "There is already an account for that email address.");
        a.Email = email;
        a.Confirmed = false;
        SendConfirmation(k.C, a);
        return new Reply(200, new { email = new { address = email, confirmed = false, sent = true } });
    }

    Reply Resend(Call k)
    {
        var a = k.Me!;
        if (!a.Confirmed) SendConfirmation(k.C, a);
        return new Reply(200, new { email = new { address = a.Email, confirmed = a.Confirmed, sent = !a.Confirmed } });
    }

    Reply DeleteAccount(Call k)
    {
        if (!Proves(k.Me!, Web.Str(k.Body, "proof"))) return WrongPassword();
        all!.Remove(k.Me!);
        dirty = true;
        return new Reply(204);
    }

    // ----- boat keepsakes and the backup -----

    Reply PutKeepsake(Call k, string boat)
    {
        boat = boat.ToLowerInvariant();
        if (!Web.IsHex(boat, 32) || k.Body is null
            || !k.Body.RootElement.TryGetProperty("at", out var at) || !at.TryGetInt64(out long when)
            || !k.Body.RootElement.TryGetProperty("keepsake", out var keep) || keep.ValueKind != JsonValueKind.Object)
            return Reply.Error(400, "bad_request", "A keepsake goes as {\"at\":<unix seconds>,\"keepsake\":{...}} under a boat id.");
        string json = keep.GetRawText();
        if (Encoding.UTF8.GetByteCount(json) > MaxKeepsakeBytes)
            return Reply.Error(413, "too_big", "That is bigger than the accounts service keeps.");
        var a = k.Me!;
        if (!a.Boats.ContainsKey(boat) && a.Boats.Count >= MaxBoats)
            return Reply.Error(409, "too_many_boats", "This account already holds as many boats as it can.");
        a.Boats[boat] = new Keepsake(when, json);
        dirty = true;
        return new Reply(200, new { boatId = boat, at = when });
    }

    Reply Wallet(Call k) => new(200, new
    {
        boats = k.Me!.Boats.Select(b => new { boatId = b.Key, at = b.Value.At, keepsake = JsonNode.Parse(b.Value.Json) }),
        unreadable = 0,
    });

    Reply PutBackup(Call k)
    {
        if (k.Body is null
            || !k.Body.RootElement.TryGetProperty("at", out var at) || !at.TryGetInt64(out long when)
            || !k.Body.RootElement.TryGetProperty("backup", out var backup) || backup.ValueKind != JsonValueKind.Object)
            return Reply.Error(400, "bad_request", "A backup goes as {\"at\":<unix seconds>,\"backup\":{...}}.");
        string json = backup.GetRawText();
        if (Encoding.UTF8.GetByteCount(json) > MaxBackupBytes)
            return Reply.Error(413, "too_big", "That is bigger than the accounts service keeps.");
        (k.Me!.Backup, k.Me.BackupAt) = (json, when);
        dirty = true;
        return new Reply(200, new { at = when });
    }

    // ----- helpers -----

    static (string Salt, int Rounds, string Hash)? ReadLogin(JsonDocument? body)
    {
        if (body is null || !body.RootElement.TryGetProperty("login", out var l) || l.ValueKind != JsonValueKind.Object) return null;
        string salt = l.TryGetProperty("salt", out var s) && s.ValueKind == JsonValueKind.String ? s.GetString()! : "";
        string hash = l.TryGetProperty("hash", out var h) && h.ValueKind == JsonValueKind.String ? h.GetString()! : "";
        int rounds = l.TryGetProperty("iterations", out var i) && i.TryGetInt32(out int n) ? n : 0;
        return Web.IsHex(salt, 32) && Web.IsHex(hash, 64) && rounds is >= 1000 and <= 10_000_000
            ? (salt.ToLowerInvariant(), rounds, hash.ToLowerInvariant()) : null;
    }

    /// <summary>The proof is right when its SHA-256 is the stored fingerprint.</summary>
    static bool Proves(Account a, string proof) =>
        proof.Length > 0 && CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(Web.Sha256Hex(proof)), Encoding.ASCII.GetBytes(a.Hash));

    string NewSession(Account a)
    {
        string token = System.Buffers.Text.Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));
        a.Sessions.Add(Web.Sha256Hex(token));
        dirty = true;
        return token;
    }

    static string NewCode() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    void SendConfirmation(HttpContext c, Account a)
    {
        a.ConfirmCode = NewCode();
        dirty = true;
        Mail(a.Email, "Confirm your address", $"Open {Base(c)}/v1/accounts/confirm?code={a.ConfirmCode} to confirm {a.Email}.");
    }

    /// <summary>The mail a real service would send.</summary>
    void Mail(string to, string subject, string text)
    {
        string letter = $"--- mail {DateTime.UtcNow:u} to {to}: {subject}\n{text}\n";
        Console.Write(letter);
        if (outbox is not null) File.AppendAllText(outbox, letter);
    }

    static string Base(HttpContext c) => $"{c.Request.Scheme}://{c.Request.Host}";

    static string Esc(string s) => System.Net.WebUtility.HtmlEncode(s);

    static bool LooksLikeEmail(string text)
    {
        int at = text.IndexOf('@');
        return text.Length is >= 6 and <= 254 && at > 0 && at == text.LastIndexOf('@') && text.IndexOf('.', at) > at + 1
            && !text.EndsWith('.') && !text.Any(char.IsWhiteSpace);
    }

    static Reply BadEmail() => Reply.Error(400, "bad_email", "That doesn't look like an email address.");
    static Reply BadLogin() => Reply.Error(400, "bad_request", "The login needs a 32-hex salt, the rounds and a 64-hex hash.");
    static Reply WrongPassword() => Reply.Error(403, "wrong_password", "That isn't your current password.");
}
