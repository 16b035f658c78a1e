using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SyneVan;

// ----------------------------------------------------------------------------
//  CloudCopy — the cloud share, written as pure data functions so its shape
//  can be tested without a phone, an internet connection, or a cloud account.
//
//  Each copy of a boat's data sits in its own small slot (the crew's log, the
//  admins' copy, the crew's CVs, key-<tag> for a member's key box and
//  mail-<tag> for a member's mail), gzipped and sealed with the LanSeal
//  constructions.
// ----------------------------------------------------------------------------
internal static class CloudCopy
{
    /// <summary>The sealed-copy version this build reads and writes.</summary>
    internal const int Version = 1;

    /// <summary>The ceiling on one copy's unpacked size. The cap is what stops a bad file from running away in memory.</summary>
    internal const int MaxUnpackedBytes = 64 * 1024 * 1024;

    /// <summary>The ceiling, in characters, on one sealed cloud file read back.
    /// Somebody could put anything on the cloud: this stops one bad file from
    /// running away in memory before the unpacking-size cap ever runs.</summary>
    internal const int MaxSealedChars = 1 << 20;

    /// <summary>The ceiling, in characters, on the admins' sealed copy.</summary>
    internal const int MaxAdminChars = 1500000;

    /// <summary>The ceiling, in characters, on one sealed mail.</summary>
    internal const int MaxMailChars = 256 * 1024;

    /// <summary>The size argument the sealed copies pass to LanSeal.</summary>
    internal const int MaxKeyChars = 4096;

    /// <summary>The admins' copy slot name.</summary>
    internal const string AdminSlot = "admin";

    /// <summary>The crew's CV slot name, also the property holding the CV list.</summary>
    internal const string CvsSlot = "cvs";

    /// <summary>The ceiling on the crew CV list, in characters.</summary>
    internal const int MaxCvsChars = 1 << 20;

    // ---- keys & names --------------------------------------------------------

    /// <summary>The shared read's address: derived from the boat's own secret through the publish token, never made from the boat's id alone.</summary>
    internal static byte[] DeriveCloudId(byte[] boatSecret, Guid boatId) =>
        CloudIdForToken(CloudCopy.PublishTokenText(CloudCopy.DerivePublishToken(boatSecret, boatId)));

    /// <summary>The cloud id behind a given publish token: the first 16 bytes of sha256 of the token's text — the cloud name is the token's hash, never the bearer.</summary>
    internal static byte[] CloudIdForToken(string tokenText) =>
        SHA256.HashData(Encoding.UTF8.GetBytes(tokenText)).AsSpan(0, 16).ToArray();

    /// <summary>The boat's CREW key, used for the crew's log and CV copies.</summary>
    internal static byte[] DeriveCrewKey(byte[] boatSecret, Guid boatId) =>
        CloudCopy.Derive(boatSecret, "crew-key", boatId);

    /// <summary>The boat's ADMIN key, used for the admins' copy.</summary>
    internal static byte[] DeriveAdminKey(byte[] boatSecret, Guid boatId) =>
        CloudCopy.Derive(boatSecret, "admin-key", boatId);

    /// <summary>A member's slot tag: a hash of their member key — entirely offline, no server-issued id. `sha256("synevan/cloud/tag/v1|" || key)[0..16]` as 32 lowercase hex.</summary>
    internal static string MemberTag(byte[] memberKey)
    {
        // The fixed prefix keeps this hash apart from other SHA-256 uses of the same key. Changing
        // the prefix renames every member's key and mail slot.
        byte[] head = Encoding.UTF8.GetBytes("synevan/cloud/tag/v1|");
        byte[] buf = new byte[head.Length + memberKey.Length];
        Buffer.BlockCopy(head, 0, buf, 0, head.Length);
        Buffer.BlockCopy(memberKey, 0, buf, head.Length, memberKey.Length);
        // The joined buffer holds the raw member key, so it is zeroed even if hashing throws. 16
        // bytes become 32 hex characters.
        try { return Convert.ToHexString(SHA256.HashData(buf).AsSpan(0, 16)).ToLowerInvariant(); }
        finally { CryptographicOperations.ZeroMemory(buf); }
    }

    /// <summary>A member's KEY BOX slot name: "key-" + the tag.</summary>
    internal static string KeySlot(byte[] memberKey) => "key-" + CloudCopy.MemberTag(memberKey);

    /// <summary>A member's MAIL slot name — names, not URLs: "mail-" + the tag.</summary>
    internal static string MailSlot(byte[] memberKey) => "mail-" + CloudCopy.MemberTag(memberKey);

    /// <summary>The boat's publish token, derived from the boat secret; distinctness from the other keys is by the label inside the derivation input.</summary>
    internal static byte[] DerivePublishToken(byte[] boatSecret, Guid boatId) =>
        CloudCopy.Derive(boatSecret, "publish", boatId);

    // The derivation's shape, named once: HMAC-SHA256 under the boat secret over
    // "synevan/cloud/<use>/v1|" followed by the boat id in its N form.
    private static byte[] Derive(byte[] boatSecret, string use, Guid boatId) =>
        HMACSHA256.HashData(boatSecret,
            Encoding.UTF8.GetBytes($"synevan/cloud/{use}/v1|{boatId:N}"));

    /// <summary>The cloud ID's text form: 32 lowercase hex.</summary>
    internal static string CloudIdText(byte[] cloudId) =>
        Convert.ToHexString(cloudId).ToLowerInvariant();

    /// <summary>One shape for a cloud id everywhere it's typed: trimmed and folded to lowercase. False when there aren't exactly 32 hex characters.</summary>
    internal static bool TryParseCloudId(string? text, out string normalised)
    {
        normalised = "";
        // Null reads as empty and fails the length check. Surrounding spaces and uppercase hex are
        // accepted, so a pasted id still matches the 32-lowercase form from CloudIdText.
        string s = (text ?? "").Trim().ToLowerInvariant();
        if (s.Length != 32) return false;
        foreach (char c in s)
            if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))) return false;
        // normalised stays "" on every false return, so a caller never sees a half-checked value.
        normalised = s;
        return true;
    }

    /// <summary>The publish token's on-the-wire text: unpadded base64url.</summary>
    internal static string PublishTokenText(byte[] token) => ToBase64Url(token);

    /// <summary>The publish key the server stores: sha256 of the token's TEXT, as lowercase hex.</summary>
    internal static string PublishTokenHash(string tokenText) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(tokenText))).ToLowerInvariant();

    // ---- the crew's boat log --------------------------------------------------

    /// <summary>The shared read's sealed text: the boat state, gzipped and sealed to the boat's crew key.</summary>
    internal static string Seal(byte[] crewKey, Guid boatId, string stateJson, DateTime publishedAt)
    {
        // The document is assembled by hand, so stateJson is spliced in raw and must already be
        // one JSON value. The reserve of 120 covers the fixed fields around it.
        StringBuilder o = new(stateJson.Length + 120);
        o.Append("{\"v\":").Append(CloudCopy.Version.ToString(CultureInfo.InvariantCulture))
         .Append(",\"boat\":\"").Append(boatId.ToString("N"))
         .Append("\",\"at\":\"").Append(CloudCopy.FormatTime(publishedAt))
         .Append("\",\"state\":").Append(stateJson).Append('}');
        // The version, boat and time fields are inside the sealed plaintext, so TryRead can check
        // them after opening.
        return LanSeal.SealPublished(crewKey, boatId, Pack(o.ToString()), CloudCopy.MaxKeyChars);
    }

    /// <summary>Opens a boat's shared sealed text into the frozen copy plus its publish time. Never throws; a problem is reported in words.</summary>
    internal static bool TryOpen(byte[] crewKey, Guid boatId, string sealedText,
        out CloudCopy.Opened? opened, out string problem)
    {
        opened = null; problem = "";
        // A wrong key, a wrong boat or a damaged file all end up here. The message cannot tell
        // which one it was.
        if (!LanSeal.TryOpenPublished(crewKey, boatId, sealedText, out byte[]? plain))
        {
            problem = "The copy in the cloud couldn't be opened with this invite's key. Either it isn't a copy of this boat, or the key has changed since your invite was made: ask whoever runs the boat for a fresh invite.";
            return false;
        }
        // TryRead disposes its document on every failure. Only on success does the using block
        // below take ownership of doc.
        if (!CloudCopy.TryRead(plain!, boatId, "the copy in the cloud", out JsonElement root, out JsonDocument doc, out problem)) return false;
        using (doc)
        {
            if (!CloudCopy.TryTime(root, out DateTime when))
            { problem = "The copy in the cloud doesn't say when it was made."; return false; }
            // The state object IS the boat doc's shape: hand back its raw text
            // rather than a second copy of the field list.
            if (!(root.TryGetProperty("state", out JsonElement stateEl) && stateEl.ValueKind == JsonValueKind.Object))
            { problem = "The copy in the cloud has no boat in it."; return false; }
            // The raw text is copied out before doc is disposed, because JsonElement values are
            // unusable once their document is gone.
            opened = new CloudCopy.Opened(when, stateEl.GetRawText());
            return true;
        }
    }

    /// <summary>The admin copy's sealed text: gzipped, sealed to the boat's ADMIN key under the role tag "cloudadmin".</summary>
    internal static string SealAdmin(byte[] adminKey, Guid boatId, Guid by, string docJson, string tombJson, DateTime publishedAt)
    {
        // "by" is written as "" for an empty Guid. On open, that fails the "N" parse and reads
        // back as Guid.Empty.
        StringBuilder o = new(docJson.Length + tombJson.Length + 160);
        o.Append("{\"v\":").Append(CloudCopy.Version.ToString(CultureInfo.InvariantCulture))
         .Append(",\"boat\":\"").Append(boatId.ToString("N"))
         .Append("\",\"at\":\"").Append(CloudCopy.FormatTime(publishedAt))
         .Append("\",\"by\":\"").Append(by == Guid.Empty ? "" : by.ToString("N"))
         .Append("\",\"doc\":").Append(docJson)
         .Append(",\"tomb\":").Append(string.IsNullOrWhiteSpace(tombJson) ? "{}" : tombJson)
         .Append('}');
        // The role tag "cloudadmin" and Guid.Empty must match TryOpenAdmin exactly, or the admin
        // copy will not open.
        return LanSeal.SealPublishedAs("cloudadmin", adminKey, boatId, Guid.Empty, CloudCopy.Pack(o.ToString()), CloudCopy.MaxKeyChars);
    }

    /// <summary>Opens a boat's shared admin text into the admin doc and deleted-records raw texts plus its publish time and last-writer id. A missing deleted-records list reads as empty. Same never-throws discipline as TryOpen.</summary>
    internal static bool TryOpenAdmin(byte[] adminKey, Guid boatId, string sealedText,
        out CloudCopy.AdminOpened? opened, out string problem)
    {
        opened = null; problem = "";
        if (!LanSeal.TryOpenPublishedAs("cloudadmin", adminKey, boatId, Guid.Empty, sealedText, out byte[]? plain))
        {
            problem = "The admins' copy in the cloud couldn't be opened with this phone's key for the boat.";
            return false;
        }
        if (!CloudCopy.TryRead(plain!, boatId, "the admins' copy in the cloud", out JsonElement root, out JsonDocument doc, out problem)) return false;
        using (doc)
        {
            if (!CloudCopy.TryTime(root, out DateTime when))
            { problem = "The admins' copy in the cloud doesn't say when it was made."; return false; }
            if (!(root.TryGetProperty("doc", out JsonElement dEl) && dEl.ValueKind == JsonValueKind.Object))
            { problem = "The admins' copy in the cloud has no boat in it."; return false; }
            Guid by = Guid.Empty;
            if (root.TryGetProperty("by", out JsonElement byEl) && byEl.ValueKind == JsonValueKind.String)
                Guid.TryParseExact(byEl.GetString(), "N", out by);
            // An absent or non-object tomb reads as "{}", so an old copy without the list still
            // opens as if nothing were deleted.
            string tomb = root.TryGetProperty("tomb", out JsonElement tEl) && tEl.ValueKind == JsonValueKind.Object
                ? tEl.GetRawText() : "{}";
            opened = new CloudCopy.AdminOpened(when, by, dEl.GetRawText(), tomb);
            return true;
        }
    }

    /// <summary>The crew's CV copy's sealed text: gzipped, sealed to the boat's CREW key under the role tag "cloudcvs".</summary>
    internal static string SealCvs(byte[] crewKey, Guid boatId, IReadOnlyList<CloudCopy.CvItem> items, DateTime publishedAt)
    {
        // This is only a capacity guess: about 70 characters of wrapping per item plus 160 for the
        // header.
        StringBuilder o = new(items.Sum(static i => i.Json.Length + 70) + 160);
        o.Append("{\"v\":").Append(CloudCopy.Version.ToString(CultureInfo.InvariantCulture))
         .Append(",\"boat\":\"").Append(boatId.ToString("N"))
         .Append("\",\"at\":\"").Append(CloudCopy.FormatTime(publishedAt))
         .Append("\",\"cvs\":");
        // CrewCvRules writes the list, and CrewCvRules.ReadItems reads it back in TryOpenCvs, so
        // the two must stay in step.
        CrewCvRules.AppendItems(o, items);
        o.Append('}');
        return LanSeal.SealPublishedAs("cloudcvs", crewKey, boatId, Guid.Empty, CloudCopy.Pack(o.ToString()), CloudCopy.MaxKeyChars);
    }

    /// <summary>Opens the crew's shared CV text into its items. Same never-throws discipline as TryOpen.</summary>
    internal static bool TryOpenCvs(byte[] crewKey, Guid boatId, string sealedText,
        out List<CloudCopy.CvItem> items, out string problem)
    {
        // items starts as an empty list, not null, so callers get an empty list on every failure.
        items = new();
        problem = "";
        if (!LanSeal.TryOpenPublishedAs("cloudcvs", crewKey, boatId, Guid.Empty, sealedText, out byte[]? plain))
        {
            problem = "The crew's CVs in the cloud couldn't be opened with this invite's key.";
            return false;
        }
        if (!CloudCopy.TryRead(plain!, boatId, "the crew's CVs in the cloud", out JsonElement root, out JsonDocument doc, out problem)) return false;
        using (doc)
        {
            // CvsSlot also names the property inside the copy. Renaming the slot would change this
            // JSON shape too.
            if (!(root.TryGetProperty(CloudCopy.CvsSlot, out JsonElement cEl) && cEl.ValueKind == JsonValueKind.Array))
            { problem = "The crew's CVs in the cloud have no list in them."; return false; }
            items = CrewCvRules.ReadItems(cEl);
            return true;
        }
    }

    // ---- a member's key box ---------------------------------------------------

    /// <summary>A member's key box: the boat's invite key, gzipped and sealed to that member's OWN member key under the role tag "cloudkey".</summary>
    internal static string SealKeyBox(byte[] memberKey, Guid boatId, Guid crewId, string secretText, DateTime at)
    {
        StringBuilder o = new(secretText.Length + 160);
        o.Append("{\"v\":").Append(CloudCopy.Version.ToString(CultureInfo.InvariantCulture))
         .Append(",\"boat\":\"").Append(boatId.ToString("N"))
         .Append("\",\"crew\":\"").Append(crewId.ToString("N"))
         .Append("\",\"at\":\"").Append(CloudCopy.FormatTime(at))
         .Append("\",\"secret\":").Append(JsonSerializer.Serialize(secretText))
         .Append('}');
        // The key box passes a size argument of 512 where the other copies pass MaxKeyChars. It is
        // also bound to crewId, so only that member's box matches.
        return LanSeal.SealPublishedAs("cloudkey", memberKey, boatId, crewId, CloudCopy.Pack(o.ToString()), 512);
    }

    /// <summary>Opens a member's key box. Same never-throws discipline as TryOpen.</summary>
    internal static bool TryOpenKeyBox(byte[] memberKey, Guid boatId, Guid crewId, string sealedText,
        out string secretText, out string problem)
    {
        secretText = ""; problem = "";
        if (!LanSeal.TryOpenPublishedAs("cloudkey", memberKey, boatId, crewId, sealedText, out byte[]? plain))
        {
            problem = "The boat's key waiting in the cloud couldn't be opened with this invite's key.";
            return false;
        }
        if (!CloudCopy.TryRead(plain!, boatId, "the boat's key in the cloud", out JsonElement root, out JsonDocument doc, out problem)) return false;
        using (doc)
        {
            // The crew id is checked inside the plaintext as well as in the seal, so a box for
            // another member is refused even if it opens.
            if (!(root.TryGetProperty("crew", out JsonElement c) && c.ValueKind == JsonValueKind.String && Guid.TryParseExact(c.GetString(), "N", out Guid who) && who == crewId))
            { problem = "The boat's key in the cloud is for somebody else."; return false; }
            // Whitespace-only secrets count as empty, so an accepted key box always carries some
            // text.
            if (!(root.TryGetProperty("secret", out JsonElement s) && s.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(s.GetString())))
            { problem = "The boat's key in the cloud was empty."; return false; }
            secretText = s.GetString()!;
            return true;
        }
    }

    /// <summary>The key box, ACCEPTED: opened and CHECKED against the member's own key through LanSeal.DeriveRootKey. A box for another key is refused outright.</summary>
    internal static bool TryAcceptKeyBox(byte[] memberKey, Guid boatId, Guid crewId, string sealedText,
        out string secretText, out string problem)
    {
        if (!CloudCopy.TryOpenKeyBox(memberKey, boatId, crewId, sealedText, out secretText, out problem))
            return false;
        // Parsing only checks that the text is a key. The parsed bytes are zeroed at once, because
        // the check below derives from the text, not from these bytes.
        if (!LanSeal.TryParseKey(secretText, out byte[]? key))
        {
            secretText = "";
            problem = "The boat's key waiting online wasn't a key.";
            return false;
        }
        CryptographicOperations.ZeroMemory(key!);
        // The box is accepted only if the secret re-derives the very member key that opened it.
        // This ties the boat key to this invite.
        byte[] derived = LanSeal.DeriveRootKey(Encoding.UTF8.GetBytes(secretText), boatId, crewId);
        try
        {
            // The comparison runs in fixed time over the derived root key. On a mismatch,
            // secretText is cleared so no unchecked key leaves this method.
            if (!CryptographicOperations.FixedTimeEquals(derived, memberKey))
            {
                secretText = "";
                problem = "The boat's key waiting online isn't the one this invite was made from, so it was not taken.";
                return false;
            }
            return true;
        }
        finally { CryptographicOperations.ZeroMemory(derived); }
    }

    // ---- the member's letter to the admins (mail-<tag>) ----------------------

    /// <summary>Seals a member's letter to the admins as a "mail" request, for their mail-&lt;tag&gt; slot.</summary>
    internal static string SealMail(byte[] memberKey, Guid boatId, Guid crewId, string json)
    {
        // Mail goes through the request seal under the kind "mail" rather than a published seal.
        // The out value from sealing is not used here.
        return LanSeal.SealRequest(memberKey, boatId, crewId, "mail", CloudCopy.Pack(json), out _);
    }

    /// <summary>Opens a slot's mail. Same never-throws discipline as TryOpen.</summary>
    internal static bool TryOpenMail(byte[] memberKey, Guid boatId, Guid crewId, string sealedText,
        out string json, out string problem)
    {
        json = ""; problem = "";
        if (!LanSeal.TryOpenRequest(memberKey, boatId, crewId, "mail", sealedText, out _, out byte[]? plain))
        {
            problem = "That mail couldn't be opened with this person's key.";
            return false;
        }
        // Mail carries no version, boat or time fields of its own, so it is only unpacked and not
        // passed through TryRead.
        return CloudCopy.TryUnpack(plain!, out json, out problem);
    }

    // ---- folding --------------------------------------------------------------

    /// <summary>Gzips a copy's JSON and appends the pinned one-zero-byte version tail — one copy of these lines for every writer.</summary>
    private static byte[] Pack(string json)
    {
        byte[] gz = CloudCopy.Gzip(Encoding.UTF8.GetBytes(json));
        byte[] plaintext = new byte[gz.Length + 1];
        // The new array is zero-filled, so leaving its last byte unwritten is what puts the 0x00
        // version tail in place. Writing into that byte would make every copy fail TryUnpack's
        // tail check.
        Buffer.BlockCopy(gz, 0, plaintext, 0, gz.Length);
        return plaintext;
    }

    /// <summary>The shared opening of every sealed copy this build reads: unpack, then check the version is known and the boat matches. Never throws.</summary>
    private static bool TryRead(byte[] plaintext, Guid boatId, string what,
        out JsonElement root, out JsonDocument doc, out string problem)
    {
        root = default; doc = null!; problem = "";
        if (!CloudCopy.TryUnpack(plaintext, out string json, out problem))
        { problem = problem.Replace("That record", CloudCopy.Capitalise(what)); return false; }
        try { doc = JsonDocument.Parse(json); }
        catch (JsonException)
        { problem = CloudCopy.Capitalise(what) + " opened but wasn't readable. Try again in a moment; if it keeps happening, ask whoever runs the boat to update the online copy."; return false; }
        root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty("v", out JsonElement v) || v.ValueKind != JsonValueKind.Number || !v.TryGetInt32(out int ver))
        { doc.Dispose(); problem = CloudCopy.Capitalise(what) + " isn't in a shape this version of SyneVan knows. Update SyneVan and try again."; return false; }
        // Older or equal versions are let through. Only a version newer than this build is
        // refused, since its shape can't be known.
        if (ver > CloudCopy.Version)
        { doc.Dispose(); problem = CloudCopy.Capitalise(what) + " was made by a newer version of SyneVan. Update SyneVan and try again."; return false; }
        // The boat id inside the plaintext must match the one asked for. This rejects a valid copy
        // of another boat that is sealed under the same key.
        if (!(root.TryGetProperty("boat", out JsonElement b) && b.ValueKind == JsonValueKind.String
              && Guid.TryParseExact(b.GetString(), "N", out Guid got) && got == boatId))
        { doc.Dispose(); problem = CloudCopy.Capitalise(what) + " is for a different boat."; return false; }
        // problem is reset because TryUnpack may have set it before. On success, callers always
        // see "".
        problem = "";
        return true;
    }

    /// <summary>Reads the "at" property every copy shape wears (invariant UTC time, written by FormatTime) as UTC.</summary>
    private static bool TryTime(JsonElement root, out DateTime when)
    {
        when = default;
        // The time is parsed as UTC whatever the device's zone. It assumes UTC when there is no
        // offset and converts when there is one.
        if (!(root.TryGetProperty("at", out JsonElement a) && a.ValueKind == JsonValueKind.String
              && DateTime.TryParse(a.GetString(), CultureInfo.InvariantCulture,
                  DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime t)))
            return false;
        // AdjustToUniversal already yields UTC. This pins the kind in case the parse left it
        // unspecified.
        when = DateTime.SpecifyKind(t, DateTimeKind.Utc);
        return true;
    }

    /// <summary>Unpacks a sealed copy's plaintext: gzip'd JSON plus the pinned trailing version tail.</summary>
    private static bool TryUnpack(byte[] plaintext, out string json, out string problem)
    {
        json = ""; problem = "";
        // The pinned shape — a version-0x00 tail after the gzip stream. One
        // format: no fallback, so nothing is guessed at.
        if (plaintext.Length < 2 || plaintext[plaintext.Length - 1] != 0x00)
        { problem = "That record isn't in a shape this version of SyneVan knows. Update SyneVan and try again."; return false; }
        try
        {
            // Only the bytes before the tail go to Gunzip. The tail byte would otherwise be read
            // as trailing data after the gzip stream.
            json = Encoding.UTF8.GetString(
                CloudCopy.Gunzip(plaintext.AsSpan(0, plaintext.Length - 1), CloudCopy.MaxUnpackedBytes));
            return true;
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or ArgumentException)
        { problem = "That record opened but wasn't readable. Try again in a moment; if it keeps happening, ask whoever runs the boat to update the online copy."; return false; }
    }

    /// <summary>"the copy" → "The copy" (no-op on empty).</summary>
    private static string Capitalise(string s) => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];

    /// <summary>A hash of the boat state for telling whether it changed, ignoring FetchedAt and a Config's coordinates.</summary>
    internal static string Fingerprint(string stateJson)
    {
        // The boat doc with FetchedAt dropped and a Config's coordinates
        // dropped; everything else is hashed unchanged.
        try
        {
            // A top-level value that is not an object is hashed as it stands, the same as
            // unreadable text.
            if (JsonNode.Parse(stateJson) is JsonObject doc)
            {
                CloudCopy.RemoveProperty(doc, "FetchedAt");
                // Names are matched ignoring case, so "config" and "Config" are both stripped.
                // Only the first match is searched for coordinates.
                if (CloudCopy.FindProperty(doc, "Config") is JsonObject config)
                {
                    CloudCopy.RemoveProperty(config, "LatitudeDeg");
                    CloudCopy.RemoveProperty(config, "LongitudeDeg");
                }
                // The re-serialised text stands in for the input. Two states that differ only in
                // the dropped fields then hash the same.
                stateJson = doc.ToJsonString();
            }
        }
        catch (JsonException) { /* unreadable doc — hash it whole */ }
        // The hash is uppercase hex, unlike the lowercase ids elsewhere. Compare fingerprints only
        // with other fingerprints.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(stateJson)));
    }

    private static JsonNode? FindProperty(JsonObject obj, string name)
    {
        foreach (var p in obj)
            if (string.Equals(p.Key, name, StringComparison.OrdinalIgnoreCase)) return p.Value;
        return null;
    }

    private static void RemoveProperty(JsonObject obj, string name)
    {
        // The matching keys are collected into a list first, because removing from a JsonObject
        // while enumerating it would throw. Every case variant is removed.
        foreach (string k in obj.Select(p => p.Key)
            .Where(k => string.Equals(k, name, StringComparison.OrdinalIgnoreCase)).ToList())
            obj.Remove(k);
    }

    /// <summary>A clock reading as the copies' one-second UTC timestamp.</summary>
    internal static string FormatTime(DateTime when) =>
        when.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    // ---- gzip: CLR only -------------------------------------------------------

    private static byte[] Gzip(byte[] data)
    {
        using var ms = new MemoryStream();
        // The gzip stream must be disposed before ToArray, because disposing writes the final
        // block and trailer. leaveOpen keeps ms readable after that.
        using (var gz = new GZipStream(ms, CompressionLevel.Optimal, leaveOpen: true))
            gz.Write(data, 0, data.Length);
        return ms.ToArray();
    }

    /// <summary>Unpacks with a ceiling: a copy that unpacks past it is refused rather than run away with the memory.</summary>
    private static byte[] Gunzip(ReadOnlySpan<byte> packed, int limit)
    {
        // The span is copied into an array because MemoryStream needs one. The packed bytes are
        // therefore held twice while unpacking.
        using var input = new MemoryStream(packed.ToArray());
        using var gz = new GZipStream(input, CompressionMode.Decompress);
        using var output = new MemoryStream();
        byte[] buf = new byte[16 * 1024];
        int n;
        while ((n = gz.Read(buf, 0, buf.Length)) > 0)
        {
            // The check runs before each write, so output never grows past limit. A copy of
            // exactly limit bytes still passes; one byte more is refused.
            if (output.Length + n > limit) throw new InvalidDataException("The copy unpacks to more than is allowed.");
            output.Write(buf, 0, n);
        }
        return output.ToArray();
    }

    // ---- base64url ------------------------------------------------------------

    private static string ToBase64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    // ---- the folded shapes ----------------------------------------------------

    /// <summary>An opened crew copy: the boat state's own JSON text (kept raw, never re-serialised) plus when the copy was made.</summary>
    internal sealed record Opened(DateTime PublishedAt, string StateJson);

    /// <summary>An opened ADMIN copy: the boat doc's JSON text plus the deleted-record registry's, plus when it was made and who last wrote it.</summary>
    internal sealed record AdminOpened(DateTime PublishedAt, Guid By, string DocJson, string TombJson);

    /// <summary>One CV record the cloud carries: id, time and JSON.</summary>
    internal sealed record CvItem(Guid Id, long At, string Json);
}
