namespace SyneVan;

/// <summary>
/// The account page: changing the account's password or email, signing this phone out
/// and deleting the account. Signing out or deleting the account leaves the boats,
/// settings and activity on this phone where they are, unless the user chooses to delete
/// the boats the account owns.
///
/// State (signed in, signing in or up) is tracked in fields and the screen is re-rendered
/// after each action, so what is shown always agrees with what the action just did.
/// </summary>
public partial class AccountPage : ContentPage
{
    /// <summary>One boat this account owns. OnThisPhone is false for a boat known only from a
    /// wallet keepsake; Secret is then the keepsake's baton, adopted before the boat's online
    /// copy is taken down. A boat on this phone has an empty Secret.</summary>
    private sealed record OwnedBoat(Guid Id, string Name, bool OnThisPhone, string Secret);

    /// <summary>
    /// Shows or hides the "Delete account" panel with its password entry and confirm
    /// button. The panel stays open while a delete is in flight (the button reads
    /// "Deleting your account…") and closes only once the account really is deleted; a
    /// failed delete keeps it open with the reason, so the password can be tried again.
    /// </summary>
    /// <param name="sender">The Delete account link.</param>
    /// <param name="e">The tap.</param>
    void OnDeleteToggled(object sender, EventArgs e)
        => DeletePanel.IsVisible = !DeletePanel.IsVisible;

    /// <summary>
    /// Changes the account's password after the current one checks out. Busy-guarded
    /// against double taps while the request is in flight. On success the password entries
    /// are cleared and the panel closes; success or failure, the reason lands in the
    /// result label.
    /// </summary>
    /// <param name="sender">The Change password button.</param>
    /// <param name="e">The tap.</param>
    private async void OnChangePasswordClicked(object sender, EventArgs e)
    {
        if (_busy) return;
        try
        {
            SetBusy(true, "Changing your password…");
            var result = await AccountService.ChangePasswordAsync(
                CurrentPasswordEntry.Text, NewPasswordEntry.Text);
            // Busy is cleared before Render, so the re-render shows the page as idle.
            SetBusy(false, "");
            if (result.Ok)
            {
                CurrentPasswordEntry.Text = "";
                NewPasswordEntry.Text = "";
                ChangePasswordPanel.IsVisible = false;
            }
            // The page is re-rendered on failure too, and the message stays in the result label.
            Render();
            ShowResult(result.Message, result.Ok);
        }
        catch (Exception ex)
        {
            // Busy is released on any exception so the page never stays locked.
            SetBusy(false, "");
            CrashLog.Record("Account page (change password)", ex);
        }
    }

    /// <summary>
    /// Changes the account's email address after the current password checks out.
    /// Busy-guarded against double taps while the request is in flight. On success the
    /// entries are cleared and the panel closes; success or failure, the reason lands in
    /// the result label.
    /// </summary>
    /// <param name="sender">The Change email button.</param>
    /// <param name="e">The tap.</param>
    private async void OnChangeEmailClicked(object sender, EventArgs e)
    {
        if (_busy) return;
        try
        {
            SetBusy(true, "Changing your address…");
            var result = await AccountService.ChangeEmailAsync(
                EmailPasswordEntry.Text, NewEmailEntry.Text);
            SetBusy(false, "");
            if (result.Ok)
            {
                EmailPasswordEntry.Text = "";
                NewEmailEntry.Text = "";
                ChangeEmailPanel.IsVisible = false;
            }
            Render();
            ShowResult(result.Message, result.Ok);
        }
        catch (Exception ex)
        {
            SetBusy(false, "");
            CrashLog.Record("Account page (change email)", ex);
        }
    }

    /// <summary>
    /// Stops this phone from syncing with the account, after a confirmation. Nothing on
    /// the phone is deleted (boats, settings and activity stay where they are). The screen
    /// is re-rendered to the sign-in form, with nothing left in it from the account that
    /// was just signed out.
    /// </summary>
    /// <param name="sender">The sign-out button.</param>
    /// <param name="e">The tap.</param>
    private async void OnSignOutClicked(object sender, EventArgs e)
    {
        if (_busy) return;
        try
        {
            var confirmed = await Dialogs.ShowAlert(this,
                "Sign out on this phone?",
                "Your boats and details stay on this phone and in your account. This phone "
                + "just stops saving to the account until you sign in again. If you then "
                + "sign in to a different account, you'll be asked before anything on this "
                + "phone is cleared.",
                "Sign out", "Cancel");
            if (!confirmed) return;

            // The fields are cleared only after SignOutAsync returns. If it throws, the form is
            // left as it was.
            await AccountService.SignOutAsync();

            // About to sign in or up to an account, so that form: blank fields and no
            // lingering result from the account that was just signed out.
            EmailEntry.Text = "";
            PasswordEntry.Text = "";
            ConfirmEntry.Text = "";
            // This clears any result left from the signed-out account.
            ShowResult("", true);
            // After signing out, the sign-in form is the one shown, not sign-up.
            _signInMode = true;
            Render();
        }
        catch (Exception ex)
        {
            CrashLog.Record("Account page (sign out)", ex);
        }
    }

    /// <summary>
    /// Confirms, then deletes the account with the password entered in the delete panel.
    /// When the account owns boats, the user is first asked whether those boats are
    /// deleted too or kept for the crew with no owner. Busy-guarded against double taps.
    /// On success the screen is re-rendered to the sign-up form; on failure the reason
    /// lands in the result label and the panel stays open.
    /// </summary>
    /// <param name="sender">The Delete account button.</param>
    /// <param name="e">The tap.</param>
    private async void OnDeleteClicked(object sender, EventArgs e)
    {
        if (_busy) return;
        try
        {
            // Named first: the dialog's wording depends on whether a boat is owned through
            // the account.
            SetBusy(true, "Checking your boats…");
            // OwnedBoatsAsync catches its own errors and returns whatever it had gathered,
            // possibly an empty list, so a failed lookup leads to the no-boats wording rather than
            // an exception.
            var owned = await OwnedBoatsAsync();
            SetBusy(false, "");

            var deleteBoats = false;
            // For an empty list this yields an empty string. It is only used in wording when
            // owned.Count > 0.
            var names = JoinNames(owned.Select(b => b.Name).ToList());
            string reason;
            if (owned.Count > 0)
            {
                var one = owned.Count == 1;
                var alsoBoat = await Dialogs.ShowAlert(this,
                    one ? "Delete your boat too?" : "Delete your boats too?",
                    $"You own {names}. Deleting {(one ? "it" : "them")} takes {(one ? "its" : "their")} "
                    + $"online copy down, so the crew using {(one ? "it" : "them")} can no longer fetch {(one ? "it" : "them")}, and "
                    + $"removes {(one ? "it" : "them")} from this phone.\n\nKeep {(one ? "it" : "them")} and the crew "
                    + $"carry on as now, but you stop being {(one ? "its" : "their")} owner: "
                    + $"{(one ? "it has" : "they have")} no owner until an admin claims {(one ? "it" : "them")}, and you "
                    + "stay on as an admin. Boats you only sail on or help run as an admin are never deleted.",
                    one ? "Delete it too" : "Delete them too", one ? "Keep my boat" : "Keep my boats");
                // deleteBoats can become true only here, so an account with no owned boats never
                // reaches DeleteOwnedBoatsAsync.
                deleteBoats = alsoBoat;
            }

            reason = "This removes your address, your password, your saved boat keys and your "
                     + "saved details from the accounts service, for good. ";
            reason += deleteBoats
                ? names + " "
                    + (owned.Count == 1 ? "is" : "are")
                    + " deleted for everyone, the crew included. This can't be undone."
                : owned.Count > 0
                    ? "Your crew keep their boats. You give up owning "
                      + names + ": an admin can claim "
                      + (owned.Count == 1 ? "it" : "them")
                      + ", and you stay on as an admin. Nothing else on this phone is touched."
                    : "Your boats and data on this phone are not touched, and your crew keep "
                      + "their boats.";

            var confirmed = await Dialogs.ShowAlert(this, "Delete your account?",
                reason, "Delete it", "Keep it");
            if (!confirmed) return;

            // The busy state is set again after the confirmations, which ran with busy cleared so
            // the dialogs were not blocked.
            SetBusy(true, "Deleting your account…");
            var result = await AccountService.DeleteAsync(DeletePasswordEntry.Text);
            var message = result.Message;
            var aBoatIsGone = false;
            // The boats are touched only after the account delete succeeds. A failed account
            // delete leaves every boat as it was, whatever the user chose.
            if (result.Ok && deleteBoats)
            {
                SetBusy(true, owned.Count == 1 ? "Deleting your boat…" : "Deleting your boats…");
                (message, aBoatIsGone) = await DeleteOwnedBoatsAsync(owned);
                message = $"Your account is deleted. {message}";
            }
            else if (result.Ok && owned.Count > 0)
            {
                // The account went but its boats stay: ownership of them is given up.
                message = $"Your account is deleted. {GiveUpOwnedBoats(owned)}";
            }
            SetBusy(false, "");
            if (result.Ok)
            {
                // The password and panel are cleared only on success. A failed delete keeps both,
                // so the user can try again.
                DeletePasswordEntry.Text = "";
                DeletePanel.IsVisible = false;
                // The deleted account cannot be signed in to, so the sign-up form is shown.
                _signInMode = false;        // about to sign up again: that form
            }
            Render();
            ShowResult(message, result.Ok);

            // When this phone switched away from a deleted boat, the screens are rebuilt on
            // the boat it now uses.
            if (aBoatIsGone)
            {
                // The message is shown in a dialog before the screens are rebuilt on the new boat.
                await Dialogs.ShowAlert(this, "Account deleted", message, "OK");
                await AppShell.RebuildForNewBoatAsync(this);
            }
        }
        catch (Exception ex)
        {
            SetBusy(false, "");
            CrashLog.Record("Account page (delete)", ex);
        }
    }

    /// <summary>
    /// Which boats this account owns: the boats on this phone (stored ones and the current
    /// one) that this phone may take down, and, unless the phone holds another account's
    /// data, the wallet's owner keepsakes with a baton for boats not on this phone.
    /// </summary>
    private static async Task<List<OwnedBoat>> OwnedBoatsAsync()
    {
        var owned = new List<OwnedBoat>();
        try
        {
            var onPhone = new Dictionary<Guid, string>();
            if (BoatStore.TryListBoats(out var boats))
                foreach (var (id, boat) in boats)
                    onPhone[id] = boat.Name;
            var current = AppSettings.BoatId;
            // The current boat may not be among the stored boats, so it is added by its id with
            // the name taken from BoatStore.Current.
            if (current is Guid here && !onPhone.ContainsKey(here))
                onPhone[here] = BoatStore.Current.Name;
            foreach (var (id, name) in onPhone)
                if (CloudSync.MayTakeDown(id))
                    owned.Add(new OwnedBoat(id, NameOf(name), true, ""));

            // When the phone holds another account's data, its wallet keepsakes are not attributed
            // to this account, so only on-phone boats are listed.
            if (!AccountService.HoldsAnotherAccountsData)
            {
                foreach (var kept in (await WalletService.ReadAsync()).Item1 ?? new())
                {
                    // Only boats not already named above, owned, and with a baton.
                    if (onPhone.ContainsKey(kept.Boat)) continue;
                    // This skips a second keepsake for a boat already added, so each boat appears
                    // once.
                    if (owned.Any(b => b.Id == kept.Boat)) continue;
                    // The role match is exact and case-sensitive. A keepsake without a baton could
                    // not be taken down, so it is not offered.
                    if (kept.Role != "owner" || kept.Secret.Length == 0) continue;
                    owned.Add(new OwnedBoat(kept.Boat, NameOf(kept.Name), false, kept.Secret));
                }
            }
        }
        catch (Exception ex)
        {
            CrashLog.Record("Account page (which boats are owned)", ex);
        }
        return owned;
    }

    /// <summary>The wording for a boat whose section did not carry its name.</summary>
    private static string NameOf(string name)
        => string.IsNullOrWhiteSpace(name) ? "a boat with no name" : name.Trim();

    /// <summary>Names in a sentence: A, B and C.</summary>
    /// <param name="names">The names, in the order given.</param>
    /// <returns>One name, or the names joined with commas and "and" before the last.</returns>
    private static string JoinNames(IEnumerable<string> names)
    {
        var list = names.ToList();
        // For example, ["A","B","C"] gives "A, B and C", ["A","B"] gives "A and B", ["A"] gives
        // "A", and an empty list gives "".
        return list.Count > 1
            ? string.Join(", ", list.Take(list.Count - 1)) + " and " + list[^1]
            : string.Concat(list);
    }

    /// <summary>
    /// Gives up the deleted account's ownership of the boats on this phone, and says which
    /// owned boats are not on this phone and so still name the account as owner.
    /// </summary>
    /// <param name="owned">The boats that were listed, in the order they were listed.</param>
    /// <returns>This phone's side of the story.</returns>
    private static string GiveUpOwnedBoats(List<OwnedBoat> owned)
    {
        var here = owned.Where(b => b.OnThisPhone).ToList();
        var missing = owned.Where(b => !b.OnThisPhone).Select(b => b.Name).ToList();

        var done = "";
        if (here.Count > 0)
        {
            // Ownership is released only for boats on this phone. Wallet-only boats are reported
            // below as still naming the account.
            OwnershipRelease.Release(here.Select(b => b.Id));
            done = $"You're no longer the owner of {JoinNames(here.Select(b => b.Name).ToList())}. "
                 + $"{(here.Count == 1 ? "It has" : "They have")} no owner until an admin claims "
                 + $"{(here.Count == 1 ? "it" : "them")} on Boat ▸ Owner & admins, and you stay on "
                 + "as an admin. " + "The other phones hear at their next sync.";
        }
        if (missing.Count > 0)
            done += (done.Length > 0 ? " " : "")
                  + JoinNames(missing) + " "
                  + (missing.Count == 1 ? "isn't" : "aren't")
                  + " on this phone, so " + (missing.Count == 1 ? "it" : "they")
                  + " still name you as owner.";
        return done;
    }

    /// <summary>
    /// Deletes the boats the deleted account owned. When the boat in use is one of them,
    /// this phone first switches away, to a stored boat that is not being deleted or else
    /// to a new empty one. Then, for each boat, the online copy is taken down and, where the
    /// boat is on this phone, it is removed too. A boat known only from the wallet has its
    /// baton adopted first, and is forgotten once its online copy is gone.
    /// </summary>
    /// <param name="owned">The boats the account owned when the delete was confirmed.</param>
    /// <returns>What to say about it, every boat it could not touch listed by name, and whether
    /// this phone switched away to another boat (so the screen can be rebuilt on it).</returns>
    private static async Task<(string message, bool aBoatWasDeleted)> DeleteOwnedBoatsAsync(
        List<OwnedBoat> owned)
    {
        var notYet = new List<string>();
        var notRemoved = new List<string>();
        var switched = false;
        try
        {
            var current = AppSettings.BoatId;
            // The boat in use is switched away from before the loop, because the loop skips
            // whichever boat AppSettings.BoatId still names.
            if (owned.Any(b => b.OnThisPhone && b.Id == current))
            {
                // Away from the boat in use first, to a stored boat not being deleted, or
                // else to a new empty one.
                Guid? fallback = null;
                if (BoatStore.TryListBoats(out var stored))
                    foreach (var (id, _) in stored)
                        if (id != current && owned.All(b => b.Id != id)) { fallback = id; break; }
                var away = fallback is Guid to
                    ? await BoatSwitcher.SwitchToAsync(to)
                    : await BoatSwitcher.CreateAndSwitchAsync("");
                // This is true only when the switch really happened. The caller uses it to rebuild
                // the screens on the new boat.
                switched = away.Ok;
                // When the switch fails, the current boat stays in use. It is named here, and the
                // loop below leaves both its local copy and its online copy alone.
                if (!away.Ok) notRemoved.Add(owned.First(b => b.Id == current).Name);
            }

            foreach (var b in owned)
            {
                // A boat not on this phone needs the wallet's baton adopted first; without
                // it the boat is named and skipped.
                if (!b.OnThisPhone && !BoatInvite.AdoptSecret(b.Id, b.Secret))
                { notYet.Add(b.Name); continue; }

                // The boat this phone still uses (the switch away failed) is left alone.
                if (b.OnThisPhone && b.Id == AppSettings.BoatId) continue;
                var online = await CloudSync.DeleteOnlineCopyAsync(b.Id);
                if (!online.Ok) notYet.Add(b.Name);
                if (b.OnThisPhone)
                {
                    // The local copy is removed even when the online delete failed. That boat is
                    // still named in notYet.
                    if (!BoatSwitcher.DeleteBoat(b.Id).Ok) notRemoved.Add(b.Name);
                }
                else if (online.Ok)
                {
                    // The online copy is gone, so its baton and sync state are forgotten.
                    BoatInvite.ForgetSecret(b.Id);
                    CloudSync.Forget(b.Id);
                }
            }
        }
        catch (Exception ex)
        {
            // The switch above may already have happened, so it is still reported.
            CrashLog.Record("Account page (deleting owned boats)", ex);
            // The switch may already have happened before the exception, so switched is returned
            // here as well and the caller still rebuilds.
            return ("Something went wrong deleting your boats. Delete any that are left from "
                    + "Crew ▸ My boats.", switched);
        }

        // The wording follows owned.Count, not how many boats actually went. The shortfalls are
        // appended below.
        var done = owned.Count == 1
            ? "Your boat is deleted." : "Your boats are deleted.";
        if (notYet.Count > 0)
            done += " The online copy of " + JoinNames(notYet)
                  + " couldn't be deleted just now. SyneVan will keep trying whenever it is "
                  + "open with internet.";
        if (notRemoved.Count > 0)
            done += " " + JoinNames(notRemoved) + " couldn't be removed from this phone. "
                  + "Delete it from Crew ▸ My boats.";
        return (done, switched);
    }
}
