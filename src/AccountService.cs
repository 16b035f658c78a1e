/*
 * Keeps the account's state in device Preferences: address, token, confirmation flag, last check
 * time, data owner and a signed-out flag. Screens read that state through derived properties. The
 * operations check their input, then stretch the password off the screen's thread wherever the
 * service needs proof of it. They call AccountClient, write the results back to Preferences and
 * raise Changed. The owner of the data is kept apart from the signed-in address, so that
 * RunIfDueAsync and SavePersonalAsync refuse to push while the phone holds another account's data.
 * Errors pass through Failed, and a refused sign-in passes through Ended, which drops the token
 * but keeps the address.
 */
using System.Text.Json;

namespace SyneVan;

// The account, as the screens want to talk about it.
static class AccountService
{
    const string EmailKey = "AccountEmail";
    const string TokenKey = "AccountToken";
    const string ConfirmedKey = "AccountEmailConfirmed";
    const string CheckedKey = "AccountCheckedAt";
    const string DataOwnerKey = "AccountDataOwner";
    const string SignedOutKey = "AccountSignedOut";

    /// <summary>
    /// Either 0 or 1, swapped with Interlocked.Exchange in RunIfDueAsync so that only one run goes
    /// at a time; a second caller returns a quiet success instead of waiting.
    /// </summary>
    static int _running;

    internal static event Action? Changed;

    internal static string Email => Preferences.Get(EmailKey, "");

    internal static string? Token
    {
        // An empty stored value means no token, so SignedIn and every token-needing operation
        // treat it as signed out.
        get { string t = Preferences.Get(TokenKey, ""); return t.Length == 0 ? null : t; }
    }

    internal static bool SignedIn => Token != null;

    internal static bool SignInEnded => Token == null && Email.Length > 0;

    /// <summary>
    /// SignedOutKey is set only by SignOutAsync and cleared by Remember and DeleteAsync, which
    /// tells a chosen sign-out apart from one the service ended.
    /// </summary>
    internal static bool SignedOutOnPurpose => SignInEnded && Preferences.Get(SignedOutKey, false);

    internal static string DataOwner
    {
        // With no owner stored, the current address counts as the owner, so a phone with nothing
        // recorded belongs to whoever is signed in.
        get { string o = Preferences.Get(DataOwnerKey, ""); return o.Length == 0 ? Email : o; }
    }

    internal static bool HoldsAnotherAccountsData => SignedIn && IsAnother(DataOwner, Email);

    internal static string OtherAccountsMessage => "The boats and details on this phone belong to " + DataOwner + ", not to " + Email + ", so nothing is saved to this account from here. Clear this phone in Settings ▸ Account to carry on with this account, or sign out.";

    static bool Same(string? a, string? b) => !string.IsNullOrWhiteSpace(a) && string.Equals(a.Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);

    static bool IsAnother(string holder, string address) => holder.Trim().Length > 0 && address.Trim().Length > 0 && !Same(holder, address);

    internal static bool EmailConfirmed => Preferences.Get(ConfirmedKey, false);

    internal static void NotifyChanged()
    {
        Changed?.Invoke();
    }

    internal static bool HasAccount => SignedIn;

    /// <summary>
    /// OtherAccount names the account that still owns this phone's data after a create or sign-in;
    /// ServiceOut marks the service as unreachable or not taking requests.
    /// </summary>
    internal sealed record Result(bool Ok, string Message, string? OtherAccount = null, bool ServiceOut = false);

    // ----- making an account --------------------------------------------

    // Turns the password into its login and sends it up.
    internal static async Task<Result> CreateAsync(string email, string password)
    {
        string address = (email ?? "").Trim();
        if (!LooksLikeEmail(address))
        {
            return new Result(false, "That doesn't look like an email address. It should be like name@example.org");
        }
        string? problem = AccountPassword.Problem(password);
        if (problem != null)
        {
            return new Result(false, problem);
        }

        try
        {
            // The new login is built on the thread pool, and its out value is discarded.
            AccountPassword.Login packed = await Task.Run(() => AccountPassword.NewLogin(password, out _));
            AccountClient.Reply reply = await AccountClient.CreateAsync(address, packed, default);
            if (!reply.Ok)
            {
                string why = AccountClient.Explain(reply);
                string code = reply.Code ?? "";
                // These three codes, or any 5xx status, count as the service being out; for
                // example a 503 with no code still gives ServiceOut true.
                bool gone = code == "full" || code == "paused" || code == "mail_paused";
                return new Result(false, why, null, gone || (int)reply.Status >= 500);
            }

            // The owner is read before Remember overwrites Email, because DataOwner falls back to
            // Email; read afterwards, an empty owner key would yield the new address and hide that
            // the data was someone else's.
            string held = DataOwner;
            Remember(address, reply);
            string? other = SettleOwner(held, address);
            // When the reply doesn't report the email as sent, the account still counts as made,
            // and the message points to the resend button instead.
            bool sent = Sent(reply);
            return new Result(true, sent ? "Your account is made. We've sent an email to " + address + ": open the link in it to confirm the address."
                                         : "Your account is made, but the confirmation email didn't go. Press \"Send the email again\" in a moment.", other);
        }
        catch (Exception ex)
        {
            return Failed(ex, "make the account");
        }
    }

    internal static async Task<Result> SignInAsync(string email, string password)
    {
        string address = (email ?? "").Trim();
        if (!LooksLikeEmail(address))
        {
            return new Result(false, "That doesn't look like an email address. It should be like name@example.org");
        }
        if (string.IsNullOrEmpty(password))
        {
            return new Result(false, "Type your password.");
        }

        try
        {
            (AccountClient.Reply info, string salt, int mem) = await AccountClient.LoginInfoAsync(address);
            // The salt must be exactly 32 characters; otherwise the stretch isn't attempted and
            // the login-info reply is explained.
            if (!info.Ok || salt.Length != 32)
            {
                return new Result(false, AccountClient.Explain(info));
            }

            // Key-stretching, so it stays off the screen's thread.
            string loginKey = await Task.Run(() => AccountPassword.Stretch(password, salt, mem));
            AccountClient.Reply reply = await AccountClient.SignInAsync(address, loginKey);
            if (!reply.Ok)
            {
                return new Result(false, AccountClient.Explain(reply));
            }

            // Read before Remember for the same reason as in CreateAsync.
            string held = DataOwner;
            Remember(address, reply);
            return new Result(true, "You're signed in.", SettleOwner(held, address));
        }
        catch (Exception ex)
        {
            return Failed(ex, "sign in");
        }
    }

    internal static async Task<Result> ForgotAsync(string email)
    {
        string address = (email ?? "").Trim();
        if (!LooksLikeEmail(address))
        {
            return new Result(false, "Type the email address you made the account with.");
        }

        try
        {
            AccountClient.Reply reply = await AccountClient.ForgotAsync(address);
            return reply.Ok
                ? new Result(true, "If there is an account for that address, and the address was confirmed, an email with a link to choose a new password is on its way. It can take a few minutes, and may be in the junk folder.")
                : new Result(false, AccountClient.Explain(reply));
        }
        catch (Exception ex)
        {
            return Failed(ex, "ask for the email");
        }
    }

    internal static async Task<Result> SignOutAsync()
    {
        // The token is captured before it is removed, so the service can be told afterwards; the
        // local sign-out comes first and stands even if that call fails. Email and the data owner
        // are kept.
        string? held = Token;
        Preferences.Remove(TokenKey);
        Preferences.Remove(ConfirmedKey);
        Preferences.Remove(CheckedKey);
        Preferences.Set(SignedOutKey, true);
        WalletService.ForgetPushed();
        PersonalBackupService.ForgetPushed();
        Changed?.Invoke();

        if (held != null)
        {
            // An unreachable service is ignored without a log and other errors are recorded, but
            // the result is a success either way.
            try { await AccountClient.SignOutAsync(held); }
            catch (Exception ex) when (NetFailure.Unreachable(ex)) { }
            catch (Exception ex) { CrashLog.Record("Account (sign out)", ex); }
        }
        return new Result(true, "You're signed out on this phone.");
    }

    // Settles who owns the data on this phone after a sign-in. Empty when the phone was
    // free, or held one's own; otherwise that account is named, and it keeps the data
    // until this phone is cleared.
    static string? SettleOwner(string held, string address)
    {
        if (IsAnother(held, address))
        {
            Preferences.Set(DataOwnerKey, held);
            return held;
        }
        Preferences.Set(DataOwnerKey, address);
        return null;
    }

    /// <summary>
    /// Makes the signed-in address the owner of whatever data is on the phone without clearing
    /// anything, and does nothing when signed out.
    /// </summary>
    internal static void AdoptPhone()
    {
        if (!SignedIn)
        {
            return;
        }
        Preferences.Set(DataOwnerKey, Email);
        Changed?.Invoke();
    }

    internal static async Task<Result> UndoSignInAsync(string owner)
    {
        // After signing out, the address and owner are both set back to the data's owner, so
        // SignInEnded holds for that address; SignedOutKey stays set from SignOutAsync.
        Result ended = await SignOutAsync();
        Preferences.Set(EmailKey, owner);
        Preferences.Set(DataOwnerKey, owner);
        Changed?.Invoke();
        return ended;
    }

    // Empties the data, while the sign-in stays, and hands what is there to this account.
    internal static Result ClearForOtherAccount()
    {
        // The sign-in values are snapshotted here and written back after the reset, so the sign-in
        // survives whatever the reset does to Preferences.
        string held = Email;
        string token = Preferences.Get(TokenKey, "");
        bool confirmed = Preferences.Get(ConfirmedKey, false);
        if (held.Length == 0 || token.Length == 0)
        {
            return new Result(false, "Sign in first.");
        }

        string owner = DataOwner;
        FactoryReset.Result cleared = default;
        // Release sits in finally so the hold ends even if the reset throws; such an exception
        // still leaves this method before the sign-in values are written back.
        AccountRecovery.Hold();
        try
        {
            cleared = FactoryReset.Run();
        }
        finally
        {
            AccountRecovery.Release();
        }

        Preferences.Set(EmailKey, held);
        Preferences.Set(TokenKey, token);
        Preferences.Set(ConfirmedKey, confirmed);
        // The owner moves to the signed-in address only when the reset succeeded; otherwise the
        // previous owner stays and pushing remains blocked.
        Preferences.Set(DataOwnerKey, cleared.Ok ? held : owner);
        WalletService.ForgetPushed();
        PersonalBackupService.ForgetPushed();
        Changed?.Invoke();

        return cleared.Ok ? new Result(true, "") : new Result(false, cleared.Message ?? "Some of the old data could not be cleared.");
    }

    // Needs the password, proven the same way as signing in, so a stolen sign-in cannot
    // lock its owner out. The replacement goes up as a fresh login, never in the clear.
    internal static async Task<Result> ChangePasswordAsync(string current, string replacement)
    {
        string? token = Token;
        if (token == null)
        {
            return new Result(false, "Sign in first.");
        }
        if (string.IsNullOrEmpty(current))
        {
            return new Result(false, "Type your current password.");
        }
        string? problem = AccountPassword.Problem(replacement);
        if (problem != null)
        {
            return new Result(false, problem);
        }

        try
        {
            // Proof is the current password stretched against the salt the service gives for the
            // stored Email, as at sign-in.
            string? proof = await ProofAsync(current);
            if (proof == null)
            {
                return new Result(false, "The accounts service didn't answer properly. Try again in a moment.");
            }
            AccountPassword.Login packed = await Task.Run(() => AccountPassword.NewLogin(replacement, out _));

            AccountClient.Reply reply = await AccountClient.ChangePasswordAsync(token, proof, packed);
            // Only a not_signed_in refusal ends the sign-in here; any other unsuccessful reply is
            // explained and the token is kept.
            if (reply.Unauthorised && reply.Code == "not_signed_in")
            {
                return Ended();
            }
            return reply.Ok
                ? new Result(true, "Your password is changed. Your other phones will ask you to sign in again.")
                : new Result(false, AccountClient.Explain(reply));
        }
        catch (Exception ex)
        {
            return Failed(ex, "change the password");
        }
    }

    internal static async Task<Result> ChangeEmailAsync(string password, string email)
    {
        string? token = Token;
        if (token == null)
        {
            return new Result(false, "Sign in first.");
        }
        string address = (email ?? "").Trim();
        if (!LooksLikeEmail(address))
        {
            return new Result(false, "That doesn't look like an email address. It should be like name@example.org");
        }
        if (string.IsNullOrEmpty(password))
        {
            return new Result(false, "Type your password.");
        }

        try
        {
            string? proof = await ProofAsync(password);
            if (proof == null)
            {
                return new Result(false, "The accounts service didn't answer properly. Try again in a moment.");
            }

            AccountClient.Reply reply = await AccountClient.ChangeEmailAsync(token, proof, address);
            if (reply.Unauthorised && reply.Code == "not_signed_in")
            {
                return Ended();
            }
            if (!reply.Ok)
            {
                return new Result(false, AccountClient.Explain(reply));
            }

            bool followed = !IsAnother(DataOwner, Email);
            Preferences.Set(EmailKey, address);
            if (followed)
            {
                Preferences.Set(DataOwnerKey, address);
            }
            // The new address counts as unconfirmed until RefreshAsync reads a confirmed flag from
            // the service.
            Preferences.Set(ConfirmedKey, false);
            Changed?.Invoke();
            return new Result(true, "Your address is changed. We've sent an email to " + address + ": open the link in it to confirm it.");
        }
        catch (Exception ex)
        {
            return Failed(ex, "change the address");
        }
    }

    internal static async Task<Result> ResendConfirmationAsync()
    {
        string? token = Token;
        if (token == null)
        {
            return new Result(false, "Sign in first.");
        }
        try
        {
            AccountClient.Reply reply = await AccountClient.ResendConfirmationAsync(token);
            // Unlike the other calls, any unauthorised reply here ends the sign-in, whatever its
            // code.
            if (reply.Unauthorised)
            {
                return Ended();
            }
            if (!reply.Ok)
            {
                return new Result(false, AccountClient.Explain(reply));
            }
            // An Ok reply that sent nothing is read as the address already being confirmed.
            return Sent(reply)
                ? new Result(true, "We've sent the email again. Open the link in it to confirm your address.")
                : new Result(true, "Your address is already confirmed.");
        }
        catch (Exception ex)
        {
            return Failed(ex, "send the email");
        }
    }

    internal static async Task<Result> DeleteAsync(string password)
    {
        string? token = Token;
        if (token == null)
        {
            return new Result(false, "Sign in first.");
        }
        if (string.IsNullOrEmpty(password))
        {
            return new Result(false, "Type your password.");
        }

        try
        {
            string? proof = await ProofAsync(password);
            if (proof == null)
            {
                return new Result(false, "The accounts service didn't answer properly. Try again in a moment.");
            }

            AccountClient.Reply reply = await AccountClient.DeleteAccountAsync(token, proof);
            if (reply.Unauthorised && reply.Code == "not_signed_in")
            {
                return Ended();
            }
            if (!reply.Ok)
            {
                return new Result(false, AccountClient.Explain(reply));
            }

            // Every account key goes, the owner and the signed-out flag included, so the phone
            // looks as if it was never signed in; the boats and data on it are not touched.
            Preferences.Remove(EmailKey);
            Preferences.Remove(DataOwnerKey);
            Preferences.Remove(TokenKey);
            Preferences.Remove(ConfirmedKey);
            Preferences.Remove(CheckedKey);
            Preferences.Remove(SignedOutKey);
            WalletService.ForgetPushed();
            PersonalBackupService.ForgetPushed();
            Changed?.Invoke();
            return new Result(true, "Your account is deleted, with the boat keys and backup it held. Your boats and data on this phone are untouched.");
        }
        catch (Exception ex)
        {
            return Failed(ex, "delete the account");
        }
    }

    // ----- keeping up to date --------------------------------------------

    // Pushes whatever is newer than what the account has. Quiet when this phone is not
    // signed in.
    internal static async Task<Result> RunIfDueAsync(bool force = false)
    {
        // Signed out or with recovery busy, this is a quiet success, so callers can run it at any
        // time.
        if (Token == null || AccountRecovery.Busy)
        {
            return new Result(true, "");
        }
        if (HoldsAnotherAccountsData)
        {
            return new Result(false, OtherAccountsMessage);
        }
        // On the first run, an empty owner key is filled with the current address, making the
        // ownership explicit.
        if (Preferences.Get(DataOwnerKey, "").Length == 0)
        {
            Preferences.Set(DataOwnerKey, Email);
        }
        // Unless forced, a run within five minutes of the last is skipped: a check at 10:00Z makes
        // a call at 10:03Z return early. A missing or unreadable timestamp lets the run go on, and
        // RoundtripKind keeps the "o" value as UTC.
        if (!force && DateTime.TryParse(
                Preferences.Get(CheckedKey, ""), null,
                System.Globalization.DateTimeStyles.RoundtripKind, out DateTime last)
            && DateTime.UtcNow - last < TimeSpan.FromMinutes(5))
        {
            return new Result(true, "");
        }

        // Exchange returns the previous value, so 1 means another run is already going.
        if (Interlocked.Exchange(ref _running, 1) == 1)
        {
            return new Result(true, "");
        }
        try
        {
            // The time is stamped before any network call, so a failing run still starts the
            // five-minute wait.
            Preferences.Set(CheckedKey, DateTime.UtcNow.ToString("o"));

            Result refreshed = await RefreshAsync();
            if (!refreshed.Ok)
            {
                return refreshed;
            }

            Result wallet = await WalletService.PushDueAsync(force);
            Result personal = await PersonalBackupService.PushDueAsync(force, false, false);
            // Both pushes always run; a wallet failure is reported ahead of the personal one, and
            // when the wallet succeeds the personal result is returned as it stands.
            return wallet.Ok ? personal : wallet;
        }
        catch (Exception ex)
        {
            if (!NetFailure.Unreachable(ex))
            {
                CrashLog.Record("Account (keeping up to date)", ex);
            }
            return Failed(ex, "save to your account");
        }
        finally
        {
            // The flag is cleared and Changed raised on every way out, an early return after a
            // failed refresh included.
            Interlocked.Exchange(ref _running, 0);
            Changed?.Invoke();
        }
    }

    // Pushes the own details once they are saved.
    internal static async Task<Result> SavePersonalAsync(bool soon = false)
    {
        if (Token == null || AccountRecovery.Busy)
        {
            return new Result(true, "");
        }
        if (HoldsAnotherAccountsData)
        {
            return new Result(false, OtherAccountsMessage);
        }
        try
        {
            return await PersonalBackupService.PushDueAsync(false, false, soon);
        }
        catch (Exception ex)
        {
            if (!NetFailure.Unreachable(ex))
            {
                CrashLog.Record("Account (saving own details)", ex);
            }
            return Failed(ex, "save to your account");
        }
        finally
        {
            Changed?.Invoke();
        }
    }

    // ----- the rest of it -------------------------------------------------

    internal static async Task<Result> RefreshAsync()
    {
        string? token = Token;
        if (token == null)
        {
            return new Result(false, "Sign in first.");
        }

        try
        {
            AccountClient.Reply reply = await AccountClient.GetAccountAsync(token);
            if (reply.Unauthorised)
            {
                return Ended();
            }
            if (!reply.Ok)
            {
                return new Result(false, AccountClient.Explain(reply));
            }

            // The confirmed flag changes only when the reply carries email.confirmed as a JSON
            // boolean, and Changed is raised only when the value differs.
            using var json = reply.Json();
            if (json?.RootElement.TryGetProperty("email", out JsonElement mail) == true
                && mail.TryGetProperty("confirmed", out JsonElement conf)
                && conf.ValueKind is JsonValueKind.True or JsonValueKind.False)
            {
                bool confirmed = conf.GetBoolean();
                if (confirmed != EmailConfirmed)
                {
                    Preferences.Set(ConfirmedKey, confirmed);
                    Changed?.Invoke();
                }
            }
            return new Result(true, "");
        }
        catch (Exception ex)
        {
            return Failed(ex, "reach your account");
        }
    }

    // Called whenever the service refuses the sign-in: the person has to sign in again.
    // Their boats and folders on this phone are untouched.
    internal static Result Ended()
    {
        // Only the token and confirmation go; the address, owner, check time and signed-out flag
        // stay, so SignInEnded becomes true.
        Preferences.Remove(TokenKey);
        Preferences.Remove(ConfirmedKey);
        Changed?.Invoke();
        return new Result(false, "Your sign-in has ended. Sign in again to carry on saving to your account.");
    }

    static void Remember(string address, AccountClient.Reply reply)
    {
        Preferences.Set(EmailKey, address);
        // A reply without a token stores an empty value, which Token reads as null, so the phone
        // stays signed out.
        Preferences.Set(TokenKey, reply.String("token") ?? "");
        Preferences.Remove(SignedOutKey);
        using var json = reply.Json();
        bool confirmed = false;
        if (json != null
            && json.RootElement.TryGetProperty("email", out JsonElement mail)
            && mail.TryGetProperty("confirmed", out JsonElement conf))
        {
            // Anything but JSON true, including a missing field, counts as unconfirmed.
            confirmed = conf.ValueKind == JsonValueKind.True;
        }
        Preferences.Set(ConfirmedKey, confirmed);
        // Clearing the check time lets the next RunIfDueAsync run without the five-minute wait.
        Preferences.Remove(CheckedKey);
        Changed?.Invoke();
    }

    static bool Sent(AccountClient.Reply reply)
    {
        using var json = reply.Json();
        return json != null
            && json.RootElement.TryGetProperty("email", out JsonElement mail)
            && mail.TryGetProperty("sent", out JsonElement s)
            && s.ValueKind == JsonValueKind.True;
    }

    // The login half of the password, worked out the same way it was at sign-in. Null
    // when the service would not say what it uses, because then there is nothing to work
    // it out against.
    static async Task<string?> ProofAsync(string password)
    {
        (AccountClient.Reply info, string salt, int mem) = await AccountClient.LoginInfoAsync(Email);
        // No proof can be worked out without the service's salt and memory setting, so callers
        // show a "didn't answer properly" message.
        if (!info.Ok || salt.Length != 32)
        {
            return null;
        }
        return await Task.Run(() => AccountPassword.Stretch(password, salt, mem));
    }

    internal static bool LooksLikeEmail(string text)
    {
        int at = text.IndexOf('@');
        return text.Length >= 6 && at > 0 && at == text.LastIndexOf('@') && text.IndexOf('.', at) > at + 1 && !text.EndsWith('.') && !text.Contains(' ');
    }

    internal static Result Failed(Exception ex, string doing)
    {
        if (NetFailure.Unreachable(ex))
        {
            // A network failure isn't logged and is flagged as ServiceOut for the screen.
            return new Result(false, "Couldn't " + doing + ": there's no connection to the accounts service just now. Try again when you have internet.", null, true);
        }
        // Other failures are recorded, and only the exception's type name reaches the message.
        CrashLog.Record("Account (" + doing + ")", ex);
        return new Result(false, "Couldn't " + doing + " (" + ex.GetType().Name + "). Try again in a moment.");
    }
}
