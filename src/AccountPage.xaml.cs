using System.Linq;
using Microsoft.Maui.Controls;

namespace SyneVan;

/// <summary>
/// The person's own account, and the one place their boats are kept safe.
/// Signed out, it asks for an email and a password. Signed in, it shows the
/// email, whether the address is confirmed, what has been saved to the
/// account, and the controls for changing the password or the email.
/// </summary>
public partial class AccountPage : ContentPage
{
    private bool _signInMode;
    private bool _busy;
    private bool? _boatsToBringBack;

    /// <summary>
    /// The page as it normally opens: on the make-an-account form unless the
    /// sign-in on this phone has ended.
    /// </summary>
    public AccountPage() : this(false)
    {
    }

    /// <summary>
    /// The same screen, opened on the sign-in form when signing in is the point.
    /// </summary>
    internal AccountPage(bool signIn)
    {
        InitializeComponent();
        _signInMode = signIn;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Subscribed here and removed in OnDisappearing, so a page that is off screen never
        // redraws and every appearance adds exactly one handler.
        AccountService.Changed += OnAccountChanged;
        // Counts as an ended sign-in only when the person didn't sign out on purpose; a deliberate
        // sign-out keeps the make-account form as the default, with the tabs still shown.
        var signInEnded = AccountService.SignInEnded && !AccountService.SignedOutOnPurpose;
        if (signInEnded && !_signInMode)
            _signInMode = true;
        // Fills the email only when the box is empty, so an address the person has already started
        // typing is not overwritten on the way back to the page.
        if (signInEnded && string.IsNullOrEmpty(EmailEntry.Text))
            EmailEntry.Text = AccountService.Email;
        Render();
        DeviceWords.ApplyTo(this);
        if (AccountService.SignedIn) _ = RefreshAsync();
        // Fetched for display to anyone with an account, so the person can see
        // the boats are saved before ever needing them back. Bringing them
        // onto this phone stays a question, never automatic.
        if (AccountService.SignedIn && !AccountService.HoldsAnotherAccountsData) _ = ShowSavedBoatsAsync();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        AccountService.Changed -= OnAccountChanged;
    }

    private void OnAccountChanged()
    {
        // Changed may be raised from a background thread, so the redraw is put back onto the UI
        // thread; a failed redraw is only logged, so it cannot bring the app down from inside the
        // dispatcher.
        Dispatcher.Dispatch(() =>
        {
            try
            {
                Render();
                DeviceWords.ApplyTo(this);
            }
            catch (Exception ex)
            {
                CrashLog.Record("Account page (redraw)", ex);
            }
        });
    }

    private async Task RefreshAsync()
    {
        try { await AccountService.RefreshAsync(); }
        catch (Exception ex) { CrashLog.Record("Account page (refresh)", ex); }
    }

    /// <summary>
    /// The boats the account is holding, named in plain words, from a fresh
    /// look at the account itself.
    /// </summary>
    private async Task ShowSavedBoatsAsync()
    {
        try
        {
            // The boats list is null when the account couldn't be read; that null drives both the
            // hidden line and the unknown answer about bringing boats back.
            var (boats, _) = await WalletService.ReadAsync();

            // An empty string keeps the line hidden until there is something
            // to show on it.
            string words = boats == null ? ""
                : boats.Count == 0 ? "No boats are saved in your account yet."
                : "Boats saved in your account: " + string.Join(", ", boats.Select(b =>
                    (b.Name.Length > 0 ? b.Name : "a boat") + " (" +
                    (b.Role == "owner" ? "owner" : b.Role == "admin" ? "admin" : "crew") + ")")) + ".";
            // Only boats the account actually returned are checked against this phone's unsaved
            // reasons; with no list there is nothing to compare.
            if (boats != null)
            {
                var goneAstray = WalletService.NotSavedReasons(boats.Select(b => b.Boat));
                if (goneAstray.Count > 0)
                    words += " Not saved to your account yet: " + string.Join("; ", goneAstray) + ".";
            }
            // Stays null when the account couldn't be read, so "unknown" stays distinct from
            // "nothing to bring back".
            bool? missing = boats?.Any(AccountRecovery.WouldAdd);

            // The reading finishes off the UI thread, so the label and the bring-back flag are set
            // together on it, in one step, after the words are built.
            Dispatcher.Dispatch(() =>
            {
                SavedBoatsLabel.Text = DeviceWords.Fix(words);
                SavedBoatsLabel.IsVisible = words.Length > 0;
                _boatsToBringBack = missing;
                ApplyBringBackVisibility();
            });
        }
        catch (Exception ex)
        {
            // A phone with no internet is normal on the water, so an unreachable server is not
            // logged as a crash; the line simply stays as it was.
            if (!NetFailure.Unreachable(ex)) CrashLog.Record("Account page (boats in the account)", ex);
        }
    }

    private void Render()
    {
        var signedIn = AccountService.SignedIn;
        // A mismatch only means anything while signed in, since there is no current account to
        // compare the phone's data against otherwise.
        var mismatch = signedIn && AccountService.HoldsAnotherAccountsData;
        SignedOutCard.IsVisible = !signedIn;
        AccountCard.IsVisible = signedIn;
        MismatchCard.IsVisible = mismatch;
        // On a mismatched phone there is nothing of the account's here yet, so
        // "up to date" would be a lie about something it knows nothing of.
        SavedCard.IsVisible = signedIn && !mismatch;
        ManageCard.IsVisible = signedIn;
        if (mismatch)
        {
            MismatchLabel.Text =
                $"The boats and details on this phone belong to {AccountService.DataOwner}, not to {AccountService.Email}. " +
                $"Nothing is being saved to {AccountService.Email} from this phone, and nothing is being brought onto it, until you choose. " +
                $"Clearing this phone leaves everything {AccountService.DataOwner} has saved safe in their account; " +
                $"anything that was never saved there would be lost.";
            // The button names the account being switched to, so the person sees whose data will
            // stay on the phone.
            SwitchPhoneButton.Text = "Clear this phone and carry on as " + AccountService.Email;
        }

        if (!signedIn)
        {
            // Three cases land here, with three different words: a sign-in
            // that has ended on this phone, a person who signed out on
            // purpose (its boats are still on the phone), and a person who
            // has never signed in at all.
            var signInEnded = AccountService.SignInEnded && !AccountService.SignedOutOnPurpose;
            var signedOut = AccountService.SignedOutOnPurpose;
            SignedOutHeader.Text =
                signInEnded ? "SIGN IN AGAIN"
                : signedOut ? "SIGNED OUT"
                : "YOUR ACCOUNT";
            SignedOutIntro.Text = signInEnded
                ? "Your sign-in on this phone has ended. Type your password to sign in again."
                : signedOut
                    ? "You're signed out on this phone. Its boats and details are still on it. Sign in again, or sign in to a different account: you'll be asked before anything on this phone is cleared. You can also make a new account."
                    : "Your account keeps your boats and your own details safe, so a lost or replaced phone isn't a lost boat. It's an email address and a password, like most apps, and everyone needs one. SyneVan still works with no internet, and before you have made one. You sign in when you move to a new phone.";
            // With one way to sign in and no way to make an account, the tabs
            // and the confirm and make-account bits would be a lie.
            TabRow.IsVisible = !signInEnded;
            // An ended sign-in forces the sign-in form even if a tab had been chosen earlier,
            // since the tabs are hidden and could not switch back.
            if (signInEnded) _signInMode = true;
            // Runs after _signInMode is final, so the tab styles match the form below them.
            ApplyTabLook();
            ConfirmEntry.IsVisible = !_signInMode;
            PasswordHintLabel.IsVisible = !_signInMode;
            ForgotButton.IsVisible = _signInMode;
            GoButton.Text = _signInMode ? "Sign in" : "Make my account";
            // Go submits straight from the password box only when signing in; making an account
            // moves on to the confirm box first (see OnPasswordCompleted).
            PasswordEntry.ReturnType = _signInMode ? ReturnType.Go : ReturnType.Next;
        }
        else
        {
            EmailLabel.Text = AccountService.Email;
            var confirmed = AccountService.EmailConfirmed;
            ConfirmedLabel.Text = confirmed
                ? "Your address is confirmed. If you ever forget your password, an email will let you choose a new one."
                : "Your address isn't confirmed yet. Open the link in the email we sent you. Until you do, a forgotten password can't be reset by email, and the account can be taken over by whoever confirms this address first.";
            ConfirmedLabel.TextColor = confirmed
                ? (Color)Application.Current!.Resources["BrandMuted"]
                : (Color)Application.Current!.Resources["BrandAmber"];
            ResendButton.IsVisible = !confirmed;
            // While the personal-details backup is in conflict, the choice panel is shown and the
            // bring-back button is held back (see ApplyBringBackVisibility), so two restores
            // aren't offered at once.
            var conflict = PersonalBackupService.Conflict;
            ConflictPanel.IsVisible = conflict;
            ConflictLabel.Text = "Your account already holds a newer backup of your own data than this phone has seen. Choose whether to get it back onto this phone, or to keep this phone's data and replace it.";

            SavedStatusLabel.Text = BuildSavedStatus();
            ApplyBringBackVisibility();
        }
    }

    private void ApplyBringBackVisibility()
    {
        // Kept hidden while the answer is still to come, so the line doesn't
        // tell a person to bring the boats back and then snap away.
        BringBackButton.IsVisible = !AccountRecovery.Busy && !PersonalBackupService.Conflict
            && (_boatsToBringBack ?? false);
    }

    /// <summary>
    /// The one honest line about the account's own details. This saves by
    /// itself when there's internet, so the line says what has happened, not
    /// what a button would do.
    /// </summary>
    private static string BuildSavedStatus()
    {
        var when = PersonalBackupService.SavedAt;
        if (when == null) return "Your own details haven't been saved yet. That happens by itself when this phone next has internet.";
        return "Your own details were last saved " + Ago(when.Value) + ".";
    }

    private static string Ago(DateTime when)
    {
        // Compared with local time, so SavedAt is expected in local time as well. For example, 90
        // minutes ago reads "an hour ago", 3 h 10 min reads "3 hours ago", and anything a day or
        // more old shows a date such as "4 Mar".
        var was = DateTime.Now - when;
        if (was < TimeSpan.FromMinutes(2)) return "just now";
        if (was < TimeSpan.FromHours(1)) return $"{(int)was.TotalMinutes} minutes ago";
        if (was < TimeSpan.FromDays(1))
            return was.TotalHours < 2 ? "an hour ago" : $"{(int)was.TotalHours} hours ago";
        return when.ToString("d MMM");
    }

    private void ApplyTabLook()
    {
        var primary = (Style)Application.Current!.Resources["SecondaryButton"];
        // The selected tab keeps the default look and the other one takes the secondary style, so
        // the form in use is the one that stands out.
        MakeTab.Style = _signInMode ? primary : null;
        SignInTab.Style = _signInMode ? null : primary;
    }

    /// <summary>Something that has worked (or not), where there is a signed-in screen to show it.</summary>
    private void ShowResult(string message, bool ok)
    {
        message = DeviceWords.Fix(message);
        ResultLabel.Text = message;
        ResultLabel.TextColor = ok
            ? (Color)Application.Current!.Resources["BrandTeal"]
            : (Color)Application.Current!.Resources["BrandCoral"];
        ResultLabel.IsVisible = message.Length > 0;
        // Only one of the two message labels is shown at a time, so an old signed-out error can't
        // sit beside a new signed-in result.
        SignedOutStatus.IsVisible = false;
    }

    /// <summary>
    /// Somewhere for the same words before signing in, where the signed-in
    /// result label isn't on screen. It sits under the form; this is where a
    /// wrong password and other sign-in replies land.
    /// </summary>
    private void ShowStatus(string message, bool ok)
    {
        message = DeviceWords.Fix(message);
        SignedOutStatus.Text = message;
        SignedOutStatus.TextColor = ok
            ? (Color)Application.Current!.Resources["BrandTeal"]
            : (Color)Application.Current!.Resources["BrandCoral"];
        SignedOutStatus.IsVisible = message.Length > 0;
        // The mirror of ShowResult: showing a signed-out message hides the signed-in result.
        ResultLabel.IsVisible = false;
    }

    private void SetBusy(bool busy, string words = "")
    {
        // _busy is what the handlers check to refuse a second tap; only the Go button is disabled
        // visually.
        _busy = busy;
        BusyCard.IsVisible = busy;
        BusyLabel.Text = words;
        GoButton.IsEnabled = !busy;
    }

    private void OnMakeTabClicked(object sender, EventArgs e)
    {
        _signInMode = false;
        Render();
    }

    private void OnSignInTabClicked(object sender, EventArgs e)
    {
        _signInMode = true;
        Render();
    }

    private void OnPasswordCompleted(object sender, EventArgs e)
    {
        if (_signInMode) OnGoClicked(sender, e);
        else ConfirmEntry.Focus();
    }

    private async void OnGoClicked(object sender, EventArgs e)
    {
        // async void handlers can be entered again by a second tap while the first is still
        // awaiting; this guard drops the second tap.
        if (_busy) return;
        try
        {
            var email = EmailEntry.Text ?? "";
            var password = PasswordEntry.Text ?? "";

            if (_signInMode)
            {
                SetBusy(true, "Signing you in…");
                var joined = await AccountService.SignInAsync(email, password);
                if (!joined.Ok) { SetBusy(false); ShowStatus(joined.Message, false); return; }

                // The password is cleared as soon as the sign-in succeeds, before any dialog, so
                // it doesn't sit in the box while the person is asked questions.
                PasswordEntry.Text = "";
                var switched = joined.OtherAccount != null;
                // Signed in, but this phone still holds another account's boats.
                // Ask about those rather than letting them meet this one.
                if (switched && !await SwitchPhoneAsync(joined.OtherAccount!, undoOnCancel: true,
                        "You're still signed out. Nothing was changed on this phone.")) return;

                var outcome = await AfterSignInAsync();
                await FinishAsync(outcome, switched);
            }
            else
            {
                // The confirm check runs only on the make-account path, and before any network
                // call.
                if (password != (ConfirmEntry.Text ?? ""))
                {
                    ShowStatus("The two passwords aren't the same. Type them again.", false);
                    return;
                }
                SetBusy(true, "Making your account…");
                var made = await AccountService.CreateAsync(email, password);
                if (!made.Ok) { SetBusy(false); ShowStatus(made.Message, false); return; }

                PasswordEntry.Text = "";
                ConfirmEntry.Text = "";
                var cleared = made.OtherAccount != null;
                // The account is made but nobody is in it, and the boats on
                // this phone are still someone else's. Ask before they meet.
                if (cleared && !await SwitchPhoneAsync(made.OtherAccount!, undoOnCancel: true,
                        "Your account is made, but you're not signed in to it, because the boats on this phone were left alone. Sign in to it from here whenever you want to use it.")) return;

                // A new account: the boats and details already on this phone
                // are saved into it straight away.
                SetBusy(true, "Saving your boats and details to your account…");
                // Runs after any clearing, so only this phone's own boats go into the new account,
                // never the previous owner's.
                await AccountService.RunIfDueAsync(force: true);
                SetBusy(false);
                Render();
                ShowResult(made.Message, ok: true);
                // After a clear, the visible boats belonged to the other account, so the shell has
                // to be rebuilt.
                if (cleared)
                {
                    await Dialogs.ShowAlert(this, "Your account", made.Message);
                    await AppShell.RebuildForNewBoatAsync(this);
                }
            }
        }
        catch (Exception ex)
        {
            SetBusy(false);
            CrashLog.Record("Account page (go)", ex);
            ShowStatus("Something went wrong. Try again in a moment.", false);
        }
    }

    /// <summary>
    /// Asks before this phone changes hands, then clears it. True when the
    /// phone is clear and the new account can be used; false when the person
    /// decides to keep what's here, in which case <paramref name="undoOnCancel"/>
    /// puts them back out as well, so the two are never seen combined.
    /// </summary>
    private async Task<bool> SwitchPhoneAsync(string other, bool undoOnCancel, string stillSignedOut)
    {
        // The busy card comes down before the question, so the dialog isn't covered by it.
        SetBusy(false);
        var self = AccountService.Email;
        var n = BoatSwitcher.CountKnownBoats();
        // The wording follows the count: 3 gives "The 3 boats and the details", 1 gives "The boat
        // and the details", and 0 falls back to the plural with no number.
        var how = n > 1 ? $"The {n} boats and the details" : n == 1 ? "The boat and the details" : "The boats and details";
        var ok = await Dialogs.ShowAlert(this,
            "This phone holds another account's boats",
            $"{how} on this phone belong to {other}. To carry on as {self}, they need clearing from this phone first. " +
            $"They stay in {other}'s account and come back when you sign in to it, but anything on this phone that was never saved to that account would be lost.",
            "Clear this phone", undoOnCancel ? "Cancel sign-in" : "Cancel");
        if (!ok)
        {
            // Only the sign-in paths undo; the mismatch card's own button leaves the person signed
            // in and just keeps the phone as it is.
            if (undoOnCancel) await AccountService.UndoSignInAsync(other);
            Render();
            Say(undoOnCancel ? stillSignedOut : "Nothing was changed on this phone.", false);
            return false;
        }

        SetBusy(true, "Clearing the previous account from this phone…");
        // A short pause, so the busy card is on screen before the clearing starts.
        await Task.Delay(100);
        // Ok here means the phone was cleared completely; partial clears fall through to the
        // rollback below.
        var cleared = AccountService.ClearForOtherAccount();
        if (cleared.Ok) return true;

        // A phone that still holds the old account must not carry on under
        // the new one: roll the sign-in straight back.
        SetBusy(false);
        await AccountService.UndoSignInAsync(other);
        Render();
        var failed = $"This phone could not be cleared completely ({cleared.Message}), so you're signed out again and nothing from {other}'s account was put into the new one. " +
                     "Close SyneVan, open it again and sign in once more.";
        Say(failed, false);
        await Dialogs.ShowAlert(this, "This phone could not be cleared", failed);
        return false;
    }

    /// <summary>
    /// Sends the message to whichever label is on screen for the current sign-in state.
    /// </summary>
    private void Say(string message, bool ok)
    {
        if (AccountService.SignedIn) ShowResult(message, ok);
        else ShowStatus(message, ok);
    }

    private async Task<SignInOutcome> AfterSignInAsync()
    {
        SetBusy(true, "Looking in your account…");
        var peek = await AccountRecovery.PeekAsync();

        // The account couldn't be looked into. The person is signed in, and
        // not being able to count anything isn't the same as there being nothing.
        if (!peek.Ok)
            return new SignInOutcome("You're signed in, but " + peek.Message, Ok: false, Rebuild: false);

        // Boats is treated as a count; zero or below means the account has none.
        if (peek.Boats <= 0 && !peek.HasBackup)
        {
            // Nothing of this account's on the server yet, so the boats on
            // this phone are put into it straight away.
            SetBusy(true, "Saving your boats and details to your account…");
            await AccountService.RunIfDueAsync(force: true);
            return new SignInOutcome("You're signed in.", Ok: true, Rebuild: false);
        }

        // When this phone already holds its own work, nothing is brought
        // onto it without asking first.
        var fresh = AccountRecovery.PhoneIsFresh;
        if (!fresh)
        {
            SetBusy(false);
            var words = (peek.Boats > 0
                ? (peek.Boats == 1 ? "1 boat" : peek.Boats + " boats") +
                  (peek.HasBackup ? " and your saved details" : "")
                : "your saved details") + "";
            fresh = await Dialogs.ShowAlert(this, "Bring them onto this phone?",
                $"Your account already holds {words}. Do you want them on this phone too? Boats you already have here are left as they are.",
                "Bring them back", "Not now");
        }
        if (!fresh)
        {
            // Declined: still save this phone's work in the background.
            // Nothing local is changed.
            _ = AccountService.RunIfDueAsync(force: true);
            return new SignInOutcome("You're signed in. Nothing was changed on this phone.",
                Ok: true, Rebuild: false);
        }
        return await RecoverAsync();
    }

    private async Task<SignInOutcome> RecoverAsync()
    {
        SetBusy(true, "Getting your boats back…");
        var o = await AccountRecovery.RunAsync(words =>
        {
            // Progress can be reported off the UI thread, so each update is dispatched before
            // touching the label.
            Dispatcher.Dispatch(() => BusyLabel.Text = words);
        });
        // A rebuild is asked for only when boats actually arrived; restoring only the details
        // leaves the shell as it is.
        return new SignInOutcome(o.Message, Ok: o.Ok, Rebuild: o.Ok && o.Boats > 0);
    }

    private async Task FinishAsync(SignInOutcome outcome, bool switched)
    {
        SetBusy(false);
        Render();
        ShowResult(outcome.Message, outcome.Ok);
        // Refreshed after the change so the saved-boats line and the bring-back button reflect the
        // new state.
        if (AccountService.SignedIn && !AccountService.HoldsAnotherAccountsData) _ = ShowSavedBoatsAsync();
        // Whatever just changed, the visible boats are no longer the saved set,
        // so the screen has to be rebuilt rather than hoping something else did it.
        if (!outcome.Rebuild && !switched) return;
        // A switched phone is rebuilt even if nothing was restored, since the old account's boats
        // were just cleared off it.
        await Dialogs.ShowAlert(this, "Your account", outcome.Message);
        await AppShell.RebuildForNewBoatAsync(this);
    }

    private async void OnSwitchPhoneClicked(object sender, EventArgs e)
    {
        if (_busy) return;
        try
        {
            // The mismatch may have been resolved since the card was drawn, so it is checked again
            // before clearing anything.
            if (!AccountService.HoldsAnotherAccountsData)
            {
                // Nothing else in there any more; just show this account.
                Render();
                return;
            }
            if (!await SwitchPhoneAsync(AccountService.DataOwner, undoOnCancel: false, "")) return;
            var outcome = await AfterSignInAsync();
            await FinishAsync(outcome, switched: true);
        }
        catch (Exception ex)
        {
            SetBusy(false);
            CrashLog.Record("Account page (switch phone)", ex);
            Say("Something went wrong. Try again in a moment.", false);
        }
    }

    private async void OnForgotClicked(object sender, EventArgs e)
    {
        if (_busy) return;
        try
        {
            SetBusy(true, "Asking for the email…");
            var o = await AccountService.ForgotAsync(EmailEntry.Text);
            SetBusy(false);
            ShowStatus(o.Message, o.Ok);
        }
        catch (Exception ex)
        {
            SetBusy(false);
            CrashLog.Record("Account page (forgot)", ex);
            ShowStatus("Something went wrong. Try again in a moment.", false);
        }
    }

    private async void OnResendClicked(object sender, EventArgs e)
    {
        if (_busy) return;
        try
        {
            SetBusy(true, "Sending the email…");
            var o = await AccountService.ResendConfirmationAsync();
            SetBusy(false);
            Render();
            ShowResult(o.Message, o.Ok);
        }
        catch (Exception ex) { SetBusy(false); CrashLog.Record("Account page (resend)", ex); }
    }

    private async void OnSaveNowClicked(object sender, EventArgs e)
    {
        if (_busy) return;
        try
        {
            SetBusy(true, "Saving to your account…");
            // force=true: a person who asks to save now is asking for it to
            // actually run, not to be told it was recent enough.
            var o = await AccountService.RunIfDueAsync(force: true);
            SetBusy(false);
            Render();
            ShowResult(o.Ok ? "Everything is saved to your account." : o.Message, o.Ok);
            if (o.Ok) _ = ShowSavedBoatsAsync();
        }
        catch (Exception ex) { SetBusy(false); CrashLog.Record("Account page (save now)", ex); }
    }

    /// <summary>
    /// The same restore the sign-in answer runs, started from this page's own
    /// button, for boats the account holds that this phone doesn't.
    /// </summary>
    private async void OnBringBackClicked(object sender, EventArgs e)
    {
        if (_busy) return;
        try
        {
            var outcome = await RecoverAsync();
            await FinishAsync(outcome, switched: false);
        }
        catch (Exception ex)
        {
            SetBusy(false);
            CrashLog.Record("Account page (bring back)", ex);
        }
    }

    /// <summary>
    /// The person's own details (PersonalBackupService), not the boats.
    /// After asking, the details saved in the account replace the ones on
    /// this phone.
    /// </summary>
    private async void OnGetSavedBackClicked(object sender, EventArgs e)
    {
        if (_busy) return;
        try
        {
            if (!await Dialogs.ShowAlert(this, "Get the saved details back?",
                    "Your own details in your account will replace the ones on this phone (your CV, ID and docs, reminders and so on).",
                    "Get them back", "Cancel")) return;
            SetBusy(true, "Getting your details back…");
            var (restored, say) = await PersonalBackupService.RestoreAsync();
            SetBusy(false);
            Render();
            // A message from the service counts as a failure; with none, restored tells "details
            // back" apart from "nothing saved yet".
            ShowResult(say ?? (restored
                    ? "Your saved details are back on this phone."
                    : "Your account doesn't hold any saved details yet."),
                ok: say == null);
        }
        catch (Exception ex) { SetBusy(false); CrashLog.Record("Account page (get saved back)", ex); }
    }

    private async void OnKeepMineClicked(object sender, EventArgs e)
    {
        if (_busy) return;
        try
        {
            if (!await Dialogs.ShowAlert(this, "Keep this phone's details?",
                    "This phone's own details will replace the ones saved in your account.",
                    "Keep this phone's", "Cancel")) return;
            SetBusy(true, "Saving to your account…");
            // This overwrites the account's copy with this phone's, the opposite direction from
            // OnGetSavedBackClicked.
            var r = await PersonalBackupService.KeepThisPhonesAsync();
            SetBusy(false);
            Render();
            ShowResult(r.Ok ? "This phone's details are now saved in your account." : r.Message, r.Ok);
        }
        catch (Exception ex) { SetBusy(false); CrashLog.Record("Account page (keep mine)", ex); }
    }

    private void OnChangePasswordToggled(object sender, EventArgs e)
    {
        ChangePasswordPanel.IsVisible = !ChangePasswordPanel.IsVisible;
    }

    private void OnChangeEmailToggled(object sender, EventArgs e)
    {
        ChangeEmailPanel.IsVisible = !ChangeEmailPanel.IsVisible;
    }

    private record SignInOutcome(string Message, bool Ok, bool Rebuild);
}
