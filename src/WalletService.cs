using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SyneVan;

/// <summary>Saves the keys for each boat this phone knows to the signed-in account, and reads them back.</summary>
internal static class WalletService
{
    const string ListKey = "AccountWalletBoats";

    /// <summary>How many boats the last wallet read had to leave out.</summary>
    internal static volatile int LastLeftOut;
    static readonly TimeSpan Refresh = TimeSpan.FromDays(7);

    /// <summary>Why each boat has not been pushed yet this sitting, worded for the settings screen.</summary>
    static readonly Dictionary<Guid, string> Refusals = new();

    static string PushedKey(Guid boat) => $"AccountWallet::{boat}";

    /// <summary>The keys this phone holds for one boat, as the JSON the account stores, or null when this phone doesn't know its crew member there.</summary>
    internal static string? BuildKeepsake(Guid boat, BoatStore.Settings settings)
    {
        // The boat now open reads its live settings. Every other boat reads the values stashed for
        // it.
        bool current = AppSettings.BoatId is { } now && now == boat;
        Guid? crew = current ? AppSettings.MyCrewId : BoatSwitcher.CrewIdFor(boat);
        // An empty crew id counts the same as an unknown one, and no keys are built for that boat.
        if (crew is not { } crewId || crewId == Guid.Empty) return null;

        string secret = BoatInvite.HeldSecretFor(boat);
        bool admin = current ? AppSettings.IsAdminDevice : BoatSwitcher.StashedFor(boat, "IsAdminDevice") == "1";
        // Owner takes precedence. Holding the secret or the admin flag otherwise makes the role
        // admin.
        string role = Guid.TryParse(settings.OwnerCrewId, out var owner) && owner == crewId ? "owner"
            : secret.Length > 0 || admin ? "admin" : "crew";

        string address = "";
        string crewKey = "";
        if (CloudSync.TryCrewAddress(boat, out var found, out var key))
        {
            address = found;
            crewKey = LanSeal.KeyToText(key);
            // The raw key bytes are wiped once their text form is taken.
            CryptographicOperations.ZeroMemory(key);
        }

        var fields = new Dictionary<string, string>
        {
            ["name"] = Clip(settings.Name),
            ["crewName"] = Clip(AppSettings.PersonName),
            ["crewId"] = crewId.ToString("N"),
            ["role"] = role,
            ["address"] = address,
            ["crewKey"] = crewKey,
            ["key"] = current ? AppSettings.MyInviteKey : BoatSwitcher.StashedFor(boat, "MyInviteKey"),
            ["token"] = current ? AppSettings.MyInviteToken : BoatSwitcher.StashedFor(boat, "MyInviteToken"),
            ["serverUrl"] = current ? AppSettings.BoatServerUrl : BoatSwitcher.StashedFor(boat, "BoatServerUrl"),
            ["secret"] = role == "crew" ? "" : secret,
        };
        // Empty fields are dropped, so the account never holds blank values. Gaining a value later
        // changes the hash and causes a resend.
        foreach (var empty in fields.Where(p => string.IsNullOrEmpty(p.Value)).Select(p => p.Key).ToList())
            fields.Remove(empty);
        return JsonSerializer.Serialize(fields);
    }

    static string Clip(string? text)
    {
        string t = (text ?? "").Trim();
        // Trimmed first, then cut to 80 characters. A 100-character name keeps its first 80.
        return t.Length > 80 ? t.Substring(0, 80) : t;
    }

    /// <summary>Why each of this phone's boats is missing from the saved list, worded for the settings screen.</summary>
    internal static List<string> NotSavedReasons(IEnumerable<Guid> saved)
    {
        var have = new HashSet<Guid>(saved);
        var missing = new List<string>();
        foreach (var (id, settings) in Boats())
        {
            if (have.Contains(id)) continue;
            string name = string.IsNullOrWhiteSpace(settings.Name) ? "a boat with no name" : settings.Name.Trim();
            string reason;
            if (BuildKeepsake(id, settings) is null)
                reason = "this phone doesn't know which crew member you are on it";
            else lock (Refusals)
                reason = Refusals.TryGetValue(id, out var r) ? r : "not sent yet; it goes when Home is next opened with internet";
            missing.Add($"{name} ({reason})");
        }
        return missing;
    }


    /// <summary>Send up each boat's keys that changed or were last sent over a week ago.</summary>
    /// <param name="force">Put the keys back now, even if they were already sent less than a week ago.</param>
    internal static async Task<AccountService.Result> PushDueAsync(bool force = false)
    {
        var token = AccountService.Token;
        if (token is null) return new AccountService.Result(false, "Sign in first.");
        if (AccountService.HoldsAnotherAccountsData) return new AccountService.Result(false, AccountService.OtherAccountsMessage);

        var pushed = PushedList();
        int failed = 0;
        foreach (var (id, settings) in Boats())
        {
            string? json = BuildKeepsake(id, settings);
            if (json is null) continue;
            string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json)));
            // The stored value is "hash|unix seconds", for example "AB12…|1700000000". A missing
            // or malformed entry never matches, so that boat is sent.
            var last = (Preferences.Get(PushedKey(id), "")).Split('|');
            // A boat is skipped only when its JSON hash is unchanged, the last send was under 7
            // days ago, and force is off. Any field that appears, disappears or changes sends it
            // again.
            if (last.Length == 2 && last[0] == hash
                && long.TryParse(last[1], out var at0)
                && DateTime.UtcNow - DateTimeOffset.FromUnixTimeSeconds(at0) < Refresh
                && !force) continue;

            // The time sent with the keys is the same one stored locally, so the two agree.
            long at = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var r = await AccountClient.PutKeepsakeAsync(token, id, at, json);
            // Returns before SavePushedList, so boats already sent in this run stay out of the
            // saved list until a later run succeeds.
            if (r.Unauthorised) return AccountService.Ended();
            if (!r.Ok)
            {
                failed++;
                lock (Refusals) Refusals[id] = AccountClient.Explain(r);
                // These codes end the whole run, so later boats are not tried this time. Any other
                // refusal moves on to the next boat.
                if (r.Code is "vault_changed" or "paused" or "slow_down") break;
                continue;
            }
            lock (Refusals) Refusals.Remove(id);
            // Written only after a successful put, so a failed boat keeps its old hash and time
            // and is tried again next run.
            Preferences.Set(PushedKey(id), $"{hash}|{at}");
            if (!pushed.Contains(id)) pushed.Add(id);
        }
        SavePushedList(pushed);
        return failed == 0 ? new AccountService.Result(true, "")
            : new AccountService.Result(false,
                "Some of your boats' keys couldn't be saved to your account just now. They'll be tried again.");
    }

    /// <summary>Take a boat's keys back off the account when this phone takes the boat off its list.</summary>
    internal static async Task RemoveAsync(Guid boat)
    {
        try
        {
            // The local record goes first, before the token check, so a signed-out phone still
            // forgets the boat. Only the account delete needs a token.
            Preferences.Remove(PushedKey(boat));
            var pushed = PushedList();
            if (pushed.Remove(boat)) SavePushedList(pushed);
            var token = AccountService.Token;
            if (token is null) return;
            await AccountClient.DeleteKeepsakeAsync(token, boat);
        }
        catch (Exception e)
        {
            // Network failures are expected offline and are not logged. Any other exception is
            // recorded.
            if (!NetFailure.Unreachable(e)) CrashLog.Record("Account (removing a boat's keys)", e);
        }
    }

    /// <summary>Forget what was pushed, so the next sign in puts every boat's keys up again.</summary>
    internal static void ForgetPushed()
    {
        // The list is read before ListKey is removed, because the per-boat keys are found through
        // it.
        foreach (var id in PushedList()) Preferences.Remove(PushedKey(id));
        Preferences.Remove(ListKey);
    }

    /// <summary>
    /// Blank, unparsable and repeated entries are dropped when the list is read back.
    /// </summary>
    static List<Guid> PushedList() =>
        Preferences.Get(ListKey, "")
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(p => Guid.TryParse(p, out var g) ? g : Guid.Empty)
            .Where(g => g != Guid.Empty)
            .Distinct()
            .ToList();

    static void SavePushedList(List<Guid> list)
    {
        // An empty list removes the setting rather than storing an empty string.
        if (list.Count == 0)
        {
            Preferences.Remove(ListKey);
            return;
        }
        Preferences.Set(ListKey, string.Join(',', list.Select(g => g.ToString("D"))));
    }


    /// <summary>Each boat this phone knows about, including the one boats.json is pointing at right now.</summary>
    static List<(Guid Id, BoatStore.Settings Settings)> Boats()
    {
        var boats = new List<(Guid Id, BoatStore.Settings Settings)>();
        if (BoatStore.TryListBoats(out var known)) boats.AddRange(known);
        // The open boat is added when boats.json does not list it yet, so its keys are still sent.
        if (AppSettings.BoatId is { } now && boats.All(b => b.Id != now))
            boats.Add((now, BoatStore.Current));
        return boats;
    }

    /// <summary>One boat's keys as read back from the account.</summary>
    internal sealed record Keepsake(Guid Boat, long At, string Name, string CrewName, Guid CrewId, string Role, string Address, string CrewKey, string Key, string Token, string ServerUrl, string Secret);

    /// <summary>Read the boats saved on the account, oldest first, counting those that couldn't be read.</summary>
    internal static async Task<(List<Keepsake>? Boats, AccountService.Result Result)> ReadAsync()
    {
        var token = AccountService.Token;
        if (token is null) return (null, new AccountService.Result(false, "Sign in first."));
        var r = await AccountClient.GetWalletAsync(token);
        if (r.Unauthorised) return (null, AccountService.Ended());
        if (!r.Ok) return (null, new AccountService.Result(false, AccountClient.Explain(r)));
        var list = new List<Keepsake>();
        int left = 0;
        using var body = r.Json();
        if (body is not null && body.RootElement.TryGetProperty("unreadable", out var unreadable)
            && unreadable.TryGetInt32(out var n)) left += n;
        if (body is not null && body.RootElement.TryGetProperty("boats", out var items) && items.ValueKind == JsonValueKind.Array)
            foreach (var it in items.EnumerateArray())
            {
                // Entries without a keepsake object or a valid "N"-format id are counted as left
                // out, not returned.
                if (!it.TryGetProperty("keepsake", out var k) || k.ValueKind != JsonValueKind.Object) { left++; continue; }
                if (!Guid.TryParseExact(Text(it, "boatId"), "N", out var boat)
                    || !Guid.TryParseExact(Text(k, "crewId"), "N", out var crewId)) { left++; continue; }
                // A missing or non-integer time becomes 0, which sorts that boat first.
                long at = it.TryGetProperty("at", out var a) && a.TryGetInt64(out var l) ? l : 0;
                list.Add(new Keepsake(boat, at, Text(k, "name"), Text(k, "crewName"), crewId, Text(k, "role"),
                    Text(k, "address"), Text(k, "crewKey"), Text(k, "key"), Text(k, "token"), Text(k, "serverUrl"),
                    Text(k, "secret")));
            }
        list.Sort((a, b) => a.At.CompareTo(b.At));
        // Updated only after a successful read. Failed reads leave the previous count.
        LastLeftOut = left;
        return (list, new AccountService.Result(true, ""));
    }

    static string Text(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    /// <summary>
    /// The id and key that phones sharing one boat's secret use to find each other on a local network.
    /// </summary>
    internal static (string lanId, string lanKey) DeriveAddress(string secret, Guid boat)
    {
        var s = Encoding.UTF8.GetBytes(secret);
        var key = CloudCopy.DeriveCrewKey(s, boat);
        // Both the secret bytes and the derived key are wiped even if deriving the id throws.
        try { return (CloudCopy.CloudIdText(CloudCopy.DeriveCloudId(s, boat)), LanSeal.KeyToText(key)); }
        finally { CryptographicOperations.ZeroMemory(key); CryptographicOperations.ZeroMemory(s); }
    }
}
