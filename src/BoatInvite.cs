using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SyneVan;

/// <summary>An invitation a member gives someone at their boat, carrying the boat they belong to and
/// the member record that person joins as.
///
/// The invite carries the member's own key, and the joiner takes it as theirs.</summary>
sealed class BoatInvite
{
    /// <summary>
    /// The code is this prefix and then the JSON below in base64url, with padding dropped and + and
    /// / swapped for - and _.
    /// </summary>
    internal const string Prefix = "JTB1-";
    /// <summary>
    /// Raw text longer than this is refused whole, before any scan or decode, so a huge paste costs
    /// nothing.
    /// </summary>
    const  int    MaxCodeLength = 2000; // guard before the scan and decode
    /// <summary>
    /// At most this many whitespace-separated runs are gathered, which bounds the joins tried in
    /// TryDecode to eight.
    /// </summary>
    const  int    MaxChunks     = 8;
    /// <summary>
    /// A signed token is cut to this many base64url characters, 72 bits of the 256-bit HMAC.
    /// </summary>
    internal const int TokenLength = 12;

    internal Guid   BoatId   { get; set; }
    internal string BoatName { get; set; } = "";
    internal Guid   CrewId   { get; set; }
    internal string CrewName { get; set; } = "";
    internal bool   Admin    { get; set; }

    internal string ServerUrl { get; set; } = "";

    internal string Token { get; set; } = "";

    /// <summary>This member's own key, as text.</summary>
    internal string Key { get; set; } = "";

    /// <summary>The member's record on the boat's service online. Empty where the person creating the
    /// invite has no online identity for the boat.</summary>
    internal string CloudId { get; set; } = "";

    /// <summary>The member's own online token.</summary>
    internal string CloudKey { get; set; } = "";

    /// <summary>The invite for a member, or null where this phone cannot make keys for the boat.</summary>
    internal static BoatInvite Issue(CrewMember member, bool admin)
    {
        // The boat id is made here where none exists yet, so it is in place before the check below
        // reads its secret.
        var boatId = AppSettings.EnsureBoatId();
        // A phone that holds a token of its own but not this boat's secret stops here, so it never
        // makes up a secret of its own.
        if (!CanMakeKeysFor(boatId)) return null;
        var invite = new BoatInvite
        {
            BoatId   = boatId,
            BoatName = (AppSettings.BoatName ?? "").Trim(),
            CrewId   = member.Id,
            CrewName = member.DisplayName,
            Admin    = admin,
            ServerUrl = BoatServer.IsRunning ? BoatServer.Url ?? "" : "",
            Token     = Sign(boatId, member.Id),
            Key       = LanSeal.KeyToText(MemberKeyFor(boatId, member.Id)),
        };
        // Both online fields are filled together or left empty together.
        if (CloudSync.TryIdentityFor(boatId, out var cloudId, out var cloudKey))
        {
            invite.CloudId  = cloudId;
            invite.CloudKey = cloudKey;
        }
        return invite;
    }

    internal string Encode()
    {
        var dto = new Dto
        {
            B = BoatId.ToString("N"), N = BoatName ?? "",
            C = CrewId.ToString("N"), M = CrewName ?? "",
            A = Admin,
            U = ServerUrl ?? "", S = Token ?? "",
            K = Key ?? "",
            D = CloudId ?? "", Y = CloudKey ?? "",
        };
        var json = JsonSerializer.Serialize(dto);
        return Prefix + ToBase64Url(Encoding.UTF8.GetBytes(json));
    }

    /// <summary>Find an invite anywhere in <paramref name="raw"/>, whether it is the bare code or wrapped in
    /// the text <c>ShareText</c> builds. The payload is base64url, so it can run to more than one line
    /// in a copy.</summary>
    internal static bool TryDecode(string raw, out BoatInvite invite)
    {
        // The out value is never null, even on failure.
        invite = new BoatInvite();
        if (string.IsNullOrWhiteSpace(raw) || raw.Length > MaxCodeLength) return false;

        // Take the prefix wherever it is, ignoring case.
        var at = raw.IndexOf(Prefix, StringComparison.OrdinalIgnoreCase);
        if (at < 0) return false;

        // The payload is base64url, so the characters after the prefix are letters, digits, - and _.
        // Walk on until one that is not, grouping the characters by whatever whitespace came between them.
        var chunks = new List<string>();
        var cur = new StringBuilder();
        for (var i = at + Prefix.Length; i < raw.Length; i++)
        {
            var c = raw[i];
            if (char.IsWhiteSpace(c))
            {
                if (cur.Length > 0) { chunks.Add(cur.ToString()); cur.Clear(); }
                // Whitespace after the eighth run ends the scan, so later text is never read.
                if (chunks.Count >= MaxChunks) break;
                continue;
            }
            // Any other character, such as a full stop or quote after the code, ends the payload.
            // Letters and digits outside ASCII pass this test and are left for the decode to
            // refuse.
            if (!(char.IsLetterOrDigit(c) || c == '-' || c == '_')) break;
            cur.Append(c);
        }
        // A run still open at the end of the text counts only while there is room under the chunk
        // limit.
        if (cur.Length > 0 && chunks.Count < MaxChunks) chunks.Add(cur.ToString());
        if (chunks.Count == 0) return false;

        // Try the chunks joined together, from the full set down to the first one alone, so text that
        // follows the code on the same run is dropped.
        for (var take = chunks.Count; take >= 1; take--)
        {
            // Joining all chunks first lets a code broken over lines decode whole. Dropping
            // trailing chunks one at a time lets a word that follows the code still give a clean
            // decode.
            if (TryPayload(string.Concat(chunks.Take(take)), out invite)) return true;
        }
        return false;
    }

    static bool TryPayload(string encoded, out BoatInvite invite)
    {
        invite = new BoatInvite();
        try
        {
            // Bad base64 or bad JSON throws, and the catch below turns that into a plain false.
            var json = Encoding.UTF8.GetString(FromBase64Url(encoded));
            var dto  = JsonSerializer.Deserialize<Dto>(json);
            if (dto == null) return false;
            // The encoded ids are arbitrary strings until parsed.
            if (!Guid.TryParseExact(dto.B ?? "", "N", out var boatId)) return false;
            if (!Guid.TryParseExact(dto.C ?? "", "N", out var crewId)) return false;
            // An empty id is refused even when it parses.
            if (boatId == Guid.Empty || crewId == Guid.Empty) return false;
            invite = new BoatInvite
            {
                BoatId   = boatId,
                BoatName = (dto.N ?? "").Trim(),
                CrewId   = crewId,
                CrewName = (dto.M ?? "").Trim(),
                Admin    = dto.A,
                ServerUrl = (dto.U ?? "").Trim(),
                Token     = (dto.S ?? "").Trim(),
                // A key that does not parse is passed over.
                Key       = LanSeal.TryParseKey(dto.K, out _) ? dto.K.Trim() : "",
            };
            // The member's own online token is kept only when both halves are there and sane.
            if (CloudCopy.TryParseCloudId(dto.D, out var cloudId) &&
                LanSeal.TryParseKey(dto.Y, out var cloudKey))
            {
                // The parsed bytes only prove the token is sane. The text form is what is kept, so
                // the bytes are wiped at once.
                CryptographicOperations.ZeroMemory(cloudKey);
                invite.CloudId  = cloudId;
                invite.CloudKey = dto.Y.Trim();
            }
            return true;
        }
        catch { return false; }
    }

    /// <summary>The code as it is put in a QR code: the server's join URL with the code after it, or the
    /// code on its own where there is no server.</summary>
    internal string QrPayload()
    {
        var code = Encode();
        // A trailing slash is dropped, so the join path never has a double slash.
        var server = (ServerUrl ?? "").Trim().TrimEnd('/');
        // The payload goes in the fragment, not the query.
        return server.Length > 0 ? $"{server}/join#{code}" : code;
    }

    /// <summary>What to hand over by message: the code with text that says what it is and how to use it.</summary>
    internal string ShareText()
    {
        var boat = string.IsNullOrWhiteSpace(BoatName) ? "my boat" : BoatName.Trim();
        var lines = new List<string>
        {
            $"Join {boat} on SyneVan{(Admin ? " as an admin" : "")}. This code is just for you, so please don't forward it — " +
                (Admin
                    ? "it's also the key that scrambles everything your phone and the other phones send each other, and it lets your phone collect the boat's own key online."
                    : "it's also the key that scrambles everything your phone and the host phone send each other."),
            "",
            "Don't have SyneVan yet? On Android, install it from Google Play first: https://play.google.com/store/apps/details?id=com.synevan.app\nOn iPhone, it's coming soon.",
            "",
            "In the app: Crew ▸ My boats ▸ Join a boat, and paste this:",
            "",
            Encode(),
        };
        // The online note wins over the WiFi note, so at most one of them is added.
        if (!string.IsNullOrWhiteSpace(CloudId))
        {
            lines.Add("");
            lines.Add("The crew list and schedule come down as soon as you join, wherever you are, as long as you have internet.");
        }
        else if (!string.IsNullOrWhiteSpace(ServerUrl))
        {
            lines.Add("");
            lines.Add("You'll pick up the crew list and schedule from " + ServerUrl.Trim() + " once you're on the same WiFi as the host phone.");
        }
        return string.Join("\n", lines);
    }

    internal static string Sign(Guid boatId, Guid crewId)
    {
        // An HMAC rather than a bare hash, so that the boat's secret is never exposed raw
        // inside the code that changes hands ("f(boatId, crewId, secret)").
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(SecretFor(boatId)));
        var mac = hmac.ComputeHash(Encoding.UTF8.GetBytes(crewId.ToString("N")));
        // For example, 32 bytes of HMAC become 43 base64url characters, and the first 12 are kept.
        return ToBase64Url(mac)[..TokenLength];
    }

    /// <summary>The key a member joins as, derived from the boat's secret, the boat and the member.</summary>
    internal static byte[] MemberKeyFor(Guid boatId, Guid crewId)
        => LanSeal.DeriveRootKey(Encoding.UTF8.GetBytes(SecretFor(boatId)), boatId, crewId);

    /// <summary>The preferences key a boat's secret is kept under on this phone.</summary>
    static string SecretKeyFor(Guid boatId) => $"BoatInviteSecret::{boatId}";

    /// <summary>The boat's secret, made and stored here where none is held yet.</summary>
    static string SecretFor(Guid boatId)
    {
        var key    = SecretKeyFor(boatId);
        var secret = Preferences.Get(key, "");
        if (!string.IsNullOrEmpty(secret)) return secret;

        // The secret is 32 random bytes written as 43 base64url characters.
        secret = ToBase64Url(RandomNumberGenerator.GetBytes(32));
        // This write happens while the secret is still being read, so the first invite or key for
        // a boat fixes the secret for all later ones.
        Preferences.Set(key, secret);
        // The task is not awaited, so the secret is returned before the backup ends.
        AutoBackup.WriteAsync();
        return secret;
    }

    /// <summary>Put the secret in place for a boat this phone can make keys for.</summary>
    internal static void EnsureSecret(Guid boatId)
    {
        if (boatId == Guid.Empty || !CanMakeKeysFor(boatId)) return;
        SecretFor(boatId);
    }

    /// <summary>The boat's secret held on this phone, or "" where none is held.</summary>
    internal static string HeldSecretFor(Guid boatId)
        => boatId == Guid.Empty ? "" : Preferences.Get(SecretKeyFor(boatId), "");

    internal static bool HoldsSecret(Guid boatId) => HeldSecretFor(boatId).Length > 0;

    internal static bool CanMakeKeysFor(Guid boatId)
        => HoldsSecret(boatId) || string.IsNullOrWhiteSpace(AppSettings.MyInviteToken);

    /// <summary>The key a member acts as: their own key where this boat's secret is held, or a random key
    /// where it is not.</summary>
    internal static byte[] HeldMemberKeyFor(Guid boatId, Guid crewId)
    {
        var secret = HeldSecretFor(boatId);
        // Without the secret the key is random and new on each call, so it never matches a key
        // made from the secret.
        return secret.Length == 0
            ? RandomNumberGenerator.GetBytes(32)
            : LanSeal.DeriveRootKey(Encoding.UTF8.GetBytes(secret), boatId, crewId);
    }

    /// <summary>Take from a boat the secret it hands over. A different secret replaces the held one.</summary>
    internal static SecretChange TakeSecretFromBoat(Guid boatId, string secret)
    {
        if (boatId == Guid.Empty) return SecretChange.None;
        var s = (secret ?? "").Trim();
        // Only a secret that parses as a key is written.
        if (!LanSeal.TryParseKey(s, out var parsed)) return SecretChange.None;
        System.Security.Cryptography.CryptographicOperations.ZeroMemory(parsed);
        var held = HeldSecretFor(boatId);
        // Taking the same secret twice writes nothing and reports None.
        if (held == s) return SecretChange.None;
        Preferences.Set(SecretKeyFor(boatId), s);
        // Replaced means keys made from the old secret no longer match this phone's.
        return held.Length == 0 ? SecretChange.Taken : SecretChange.Replaced;
    }

    /// <summary>Forget a boat's secret, wherever it came from. Called when a boat is removed.</summary>
    internal static void ForgetSecret(Guid boatId)
    {
        if (boatId != Guid.Empty) Preferences.Remove(SecretKeyFor(boatId));
    }

    /// <summary>Store a boat's secret, where it parses as a key.</summary>
    internal static bool AdoptSecret(Guid boatId, string secret)
    {
        if (boatId == Guid.Empty) return false;
        var s = (secret ?? "").Trim();
        if (!LanSeal.TryParseKey(s, out var parsed)) return false;
        System.Security.Cryptography.CryptographicOperations.ZeroMemory(parsed);
        // This write happens even when the same or another secret is already held, and reports no
        // change.
        Preferences.Set(SecretKeyFor(boatId), s);
        return true;
    }

    static string ToBase64Url(byte[] bytes)
        => Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    static byte[] FromBase64Url(string value)
    {
        var b = value.Replace('-', '+').Replace('_', '/');
        // The padding brings the length up to a multiple of 4. For example, 43 characters get one
        // "=" and 42 get two.
        b = b.PadRight(b.Length + (4 - b.Length % 4) % 4, '=');
        return Convert.FromBase64String(b);
    }

    internal enum SecretChange { None, Taken, Replaced }

    /// <summary>
    /// These one-letter JSON names keep the encoded code short. Changing any of them breaks every
    /// code already handed out.
    /// </summary>
    private sealed class Dto
    {
        [System.Text.Json.Serialization.JsonPropertyName("b")] public string B { get; set; } = "";
        [System.Text.Json.Serialization.JsonPropertyName("n")] public string N { get; set; } = "";
        [System.Text.Json.Serialization.JsonPropertyName("c")] public string C { get; set; } = "";
        [System.Text.Json.Serialization.JsonPropertyName("m")] public string M { get; set; } = "";
        [System.Text.Json.Serialization.JsonPropertyName("a")] public bool   A { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("u")] public string U { get; set; } = "";
        [System.Text.Json.Serialization.JsonPropertyName("s")] public string S { get; set; } = "";
        [System.Text.Json.Serialization.JsonPropertyName("k")] public string K { get; set; } = "";
        // The member's id on the boat's service online and their token there.
        [System.Text.Json.Serialization.JsonPropertyName("d")] public string D { get; set; } = "";
        [System.Text.Json.Serialization.JsonPropertyName("y")] public string Y { get; set; } = "";
    }
}
