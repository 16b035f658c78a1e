using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SyneVan;

// Your own data - the same file "export all data" writes, nothing of any
// crew - kept safe in your account so that a phone change needs no importing
// at all: install, sign in, and the backup comes back by itself.
internal static class PersonalBackupService
{
    // Pushing waits in case a second change comes straight after - several
    // changes made one after another would otherwise each start their own
    // push, all of them sending the same data.
    static readonly TimeSpan Settle = TimeSpan.FromSeconds(20);

    // Even with waiting, someone who just kept typing could otherwise get a
    // push on every gap of the settle delay for as long as they do. This
    // only caps how soon one push after another comes along.
    static readonly TimeSpan MinGap = TimeSpan.FromMinutes(3);

    // Unchanged data is still sent this often, so an account in use always
    // holds a recent copy.
    static readonly TimeSpan Refresh = TimeSpan.FromDays(7);

    // A wait that keeps being pushed back by new changes is let run out
    // once it has been held this long, so steady editing still gets sent.
    static readonly TimeSpan LongestHold = TimeSpan.FromSeconds(60);

    // Nothing else serialises pushes, so two pushes could otherwise look at
    // the account and send at the same moment - one of them would be
    // refused as a newer copy than the one it was reading, and shown as a
    // conflict when there was none. One at a time, and each looks again
    // rather than sending what it worked out a moment earlier.
    static readonly SemaphoreSlim OneAtATime = new(1, 1);

    const string HashKey = "AccountBackupHash";
    const string PushedAtKey = "AccountBackupPushedAt";
    const string KnownAtKey = "AccountBackupKnownAt";
    const string ConflictKey = "AccountBackupConflict";

    static System.Threading.CancellationTokenSource _settling;
    static DateTime _settlingSince;

    // When this phone last sent your data to the account, or null if never.
    internal static DateTime? SavedAt
    {
        get
        {
            var at = Preferences.Get(PushedAtKey, 0L);
            // Zero means never pushed; ForgetPushed removes the key, and the read then falls back
            // to the same zero.
            return at <= 0 ? null : DateTimeOffset.FromUnixTimeSeconds(at).LocalDateTime;
        }
    }

    internal static bool Conflict => Preferences.Get(ConflictKey, false);

    // A change just happened - waits to be sure there are no more in a row,
    // and does nothing at all when nobody is signed in.
    internal static void NoteChanged()
    {
        try
        {
            if (AccountService.Token is null)
                return;
            // Saving your own data while holding somebody else's would
            // start that person's backup again - this only ever speaks for
            // the account that owns this phone.
            if (AccountRecovery.Busy || AccountService.HoldsAnotherAccountsData)
                return;

            var wait = Settle;
            var last = Preferences.Get(PushedAtKey, 0L);
            if (last > 0)
            {
                var since = DateTimeOffset.UtcNow - DateTimeOffset.FromUnixTimeSeconds(last);
                // The wait only grows, never shrinks: 60 seconds after a push it becomes the 120
                // seconds left of MinGap, while 5 minutes after a push it stays at Settle.
                if (since < MinGap && MinGap - since > wait)
                    wait = MinGap - since;
            }

            CancellationTokenSource mine;
            lock (SettleLock)
            {
                // Once the wait has been pushed back for longer than LongestHold, a new change
                // leaves the running wait alone, so it finishes and sends instead of restarting
                // again.
                if (_settling != null && DateTime.UtcNow - _settlingSince > LongestHold)
                    return;
                if (_settling == null)
                    _settlingSince = DateTime.UtcNow;
                // Cancelling the earlier wait makes its task return without pushing, so a run of
                // changes leads to a single push.
                _settling?.Cancel();
                _settling = mine = new CancellationTokenSource();
            }

            _ = Task.Run(async () =>
            {
                try { await Task.Delay(wait, mine.Token); }
                catch (OperationCanceledException) { return; }
                lock (SettleLock)
                {
                    // Clears only its own source; a newer wait started meanwhile stays in place so
                    // FlushPending can still find it.
                    if (_settling == mine)
                        _settling = null;
                }
                // This goes through SavePersonalAsync, not straight to the push, and anything it
                // throws is lost with the discarded task.
                await AccountService.SavePersonalAsync();
            });
        }
        catch (Exception ex) { CrashLog.Record("Account (noting a change)", ex); }
    }

    static readonly object SettleLock = new();

    // Last word before the app stops - a change made just before will not
    // have been sent yet, so this sends it now. With nothing waiting to be
    // sent, this does nothing at all.
    internal static void FlushPending()
    {
        try
        {
            // Abandons any wait in the air - otherwise the same data is sent
            // twice, and the second push then refuses itself as a newer copy
            // of the account than the one it was reading a moment earlier.
            CancellationTokenSource held;
            lock (SettleLock)
            {
                // The wait is taken and cleared under the lock, so a wait that finishes at the
                // same moment can't also push this data.
                held = _settling;
                _settling = null;
            }
            if (held == null)
                return;
            held.Cancel();
            // force skips the MinGap and hash checks, because the app is stopping and a change
            // inside the gap would otherwise wait for the next launch.
            _ = Task.Run(() => AccountService.SavePersonalAsync(soon: true));
        }
        catch (Exception ex) { CrashLog.Record("Account (sending on leaving)", ex); }
    }

    // Your own data as it stands now, truly - the same export, minus the one
    // thing in it that changes with nothing having been touched, so that
    // looking twice gives the same answer and nothing already sent is sent
    // again. Null when it couldn't be read or turned.
    internal static string Build()
    {
        var json = CrewDataExport.BuildJson(out _);
        if (json is null)
            return null;

        if (JsonNode.Parse(json) is not JsonObject o)
            return null;
        // ExportedAt changes on every export, so keeping it would change the hash each time and
        // send unchanged data again.
        o.Remove("ExportedAt");
        return o.ToJsonString();
    }

    // Sends your own data if it has changed - a fingerprint comparison, so
    // somebody who has done nothing costs nothing here, bar the regular
    // refresh.
    //
    // One push at a time, for the reasons listed above.
    internal static async Task<AccountService.Result> PushDueAsync(
        bool force = false, bool replaceNewer = false, bool soon = false)
    {
        await OneAtATime.WaitAsync();
        try
        {
            return await PushOnceAsync(force, replaceNewer, soon);
        }
        finally
        {
            OneAtATime.Release();
        }
    }

    static async Task<AccountService.Result> PushOnceAsync(
        bool force, bool replaceNewer, bool soon)
    {
        var token = AccountService.Token;
        if (token is null)
            return new AccountService.Result(false, "Sign in first.");
        // Somebody else's backup can be open on this phone - and what is
        // deliberately here is nobody's own to put back, least of all the
        // signed-in account's.
        if (AccountService.HoldsAnotherAccountsData)
            return new AccountService.Result(false, AccountService.OtherAccountsMessage);
        // Nothing replaces a newer copy on its own - a second signed-in
        // device, or this one having been gone while another wrote - because
        // whatever's in the way is somebody's actual data, and a quiet
        // overwrite of that is the one mistake this can't afford. What
        // happened is stopped where it was found, here and where the
        // account's current copy is asked about below, and someone asked:
        // replaceNewer is them having said yes knowingly.
        if (Conflict && !replaceNewer)
            return new AccountService.Result(false, ConflictMessage);

        var json = Build();
        if (json is null)
            return new AccountService.Result(true, ""); // nothing real to send

        // The hash is of exactly what would be sent, so equal hashes mean equal payloads.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json)));
        var last = Preferences.Get(HashKey, "");
        // With no push yet, age is MaxValue, so unchanged data is always due for a refresh.
        var age = Preferences.Get(PushedAtKey, 0L) == 0L
            ? TimeSpan.MaxValue
            : DateTimeOffset.UtcNow - DateTimeOffset.FromUnixTimeSeconds(
                Preferences.Get(PushedAtKey, 0L));
        var changed = hash != last;

        if (!force)
        {
            // The same data as last time (hash match) is sent only if it is
            // time for a refresh. Changed data is sent only once the last
            // push is far enough behind, or when asked to go soon.
            bool due = changed
                ? (soon || age >= MinGap)
                : age >= Refresh;
            if (!due)
                return new AccountService.Result(true, "");
        }

        // Counted in UTF-8 bytes rather than characters, because accented or other non-ASCII text
        // takes more than one byte.
        if (Encoding.UTF8.GetByteCount(json) > 1_000_000)
            return new AccountService.Result(false,
                "Your own data is too big to keep in your account. Remove some long notes and try again.");

        // One look at the account finds both sides of the same question: is
        // an expired one being forgotten, and has somebody else's device put
        // something newer there since this phone last looked - in which case
        // sending would quietly overwrite it.
        var account = await AccountClient.GetAccountAsync(token);
        if (account.Unauthorised)
            return AccountService.Ended();
        // KnownAtKey is the newest account copy this phone knows of; a later backupAt there means
        // another device wrote since. The flag is saved so later pushes stop at the earlier check
        // without asking the account again.
        if (account.Ok && account.Number("backupAt") > Preferences.Get(KnownAtKey, 0L)
            && !replaceNewer)
        {
            Preferences.Set(ConflictKey, true);
            return new AccountService.Result(false, ConflictMessage);
        }

        // The same seconds value goes to the server and to KnownAtKey, so this phone's own copy
        // never counts as newer than itself later.
        long at = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var r = await AccountClient.PutBackupAsync(token, at, json);
        if (r.Unauthorised)
            return AccountService.Ended();
        if (!r.Ok)
            return new AccountService.Result(false, AccountClient.Explain(r));

        // Saved only after a successful put, so a failed send is tried again next time.
        Preferences.Set(HashKey, hash);
        Preferences.Set(PushedAtKey, at);
        Preferences.Set(KnownAtKey, at);
        Preferences.Remove(ConflictKey);
        return new AccountService.Result(true, "");
    }

    internal const string ConflictMessage =
        "Your account already holds a newer backup of your own data than "
        + "this phone has seen. Choose whether to get it back onto this phone, "
        + "or to keep this phone's data and replace it.";

    // Puts your own data back into this phone, from your account - the only
    // thing that can add anything here, and never wider-ranging than "your
    // saved details" below. No copy there is the answer for nothing, so it
    // comes back as a null error naming no cause: somebody with no backup
    // has nothing to answer for.
    internal static async Task<(bool restored, string error)> RestoreAsync()
    {
        var token = AccountService.Token;
        if (token is null)
            return (false, "Sign in first.");
        // Your own data is never what Recovery brought here - restoring it
        // would put your details on top of somebody else's backup, exactly
        // what the checks on every other way of saving search for.
        if (AccountService.HoldsAnotherAccountsData)
            return (false, AccountService.OtherAccountsMessage);

        var got = await AccountClient.GetBackupAsync(token);
        if (got.Unauthorised)
            return (false, AccountService.Ended().Message);
        if (!got.Ok)
            return (false, AccountClient.Explain(got));

        using var doc = got.Json();
        if (doc is null || !doc.RootElement.TryGetProperty("backup", out var backup)
            || backup.ValueKind != JsonValueKind.Object)
        {
            // A backup may exist and be unreadable - and that must not be
            // mistaken for the same answer as "you never had a backup",
            // because one of them can be sorted out and the other is
            // working normally.
            string why = null;
            if (doc is not null
                && doc.RootElement.TryGetProperty("unreadable", out var unread)
                && unread.ValueKind == JsonValueKind.True)
            {
                why = "The backup in your account couldn't be opened just now. " +
                      "Try again later.";
            }
            // A null reason means no backup exists and nothing went wrong; only a backup flagged
            // unreadable gets a message.
            return (false, why);
        }

        var at = got.Number("at");
        // The same loader dealing with someone else's whole file, so every
        // check it has applies exactly as it does there.
        var problem = await Task.Run(() => CrewDataExport.ApplyJson(backup.GetRawText()));
        if (problem is not null)
            return (true, "Your saved details couldn't be put back: " + problem);

        Preferences.Set(KnownAtKey, at);
        Preferences.Remove(ConflictKey);
        // Don't count the file we just set as a change worth sending back: its hash is kept as sent.
        if (Build() is { } now) Preferences.Set(HashKey, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(now))));
        return (true, null);
    }

    // Rather than restoring - leaves your own details exactly as they are
    // now and puts them BACK onto your account, nothing having read the
    // account's copy at all. Not possible signed-out or while holding a
    // recovered account, since there is then nothing of yours here to put
    // back.
    internal static async Task<AccountService.Result> KeepThisPhonesAsync()
    {
        if (AccountService.HoldsAnotherAccountsData)
            return new AccountService.Result(false, AccountService.OtherAccountsMessage);

        Preferences.Remove(ConflictKey);

        // And take the account's current copy as known, too - otherwise the
        // copy being replaced would be refused as newer on the push below.
        var token = AccountService.Token;
        if (token is not null)
        {
            var account = await AccountClient.GetAccountAsync(token);
            // If the account can't be read, KnownAtKey stays as it was; replaceNewer still lets
            // the push through.
            if (account.Ok)
                Preferences.Set(KnownAtKey, account.Number("backupAt"));
        }
        // force and replaceNewer together skip both the due check and the newer-copy check.
        return await PushDueAsync(force: true, replaceNewer: true);
    }

    // Somebody signed in for the first time ever - anything already pushed
    // under one account is that device's own to recover from the account it
    // signed in as, never someone else's to quietly adopt as their own.
    internal static void ForgetPushed()
    {
        // PushedAtKey goes too, so MinGap starts fresh and SavedAt reads null.
        Preferences.Remove(HashKey);
        Preferences.Remove(PushedAtKey);
        Preferences.Remove(KnownAtKey);
        Preferences.Remove(ConflictKey);
    }
}
