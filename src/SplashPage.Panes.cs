/*
 * Switches the welcome card between its name, sign-in and make-account panels by setting the
 * shared title and body labels and flipping panel visibility, then focusing the panel's first
 * entry after a short delay. Back and carry-on do nothing while `_signingIn` is set. Carry-on
 * completes the pending welcome answer with the trimmed name, which ends the prompt.
 */
namespace SyneVan;

public partial class SplashPage
{
    // ── The panels ──
    //
    // One panel of the welcome card is visible at a time: the name, making an account, or signing in.

    private void OnWelcomeHaveAccountClicked(object sender, EventArgs e)
    {
        WelcomeTitleLabel.Text = "Sign in";
        WelcomeBodyLabel.Text = "Type the email address and password of your SyneVan account, and your boats and details come back.";
        WelcomeBodyLabel.IsVisible = true;
        WelcomeNamePanel.IsVisible = false;
        WelcomeSignInPanel.IsVisible = true;
        WelcomeSignInStatus.IsVisible = false;
        // The saved account email is filled in only when the entry is still empty, so an address
        // the user already typed is kept.
        if (AccountService.Email.Length > 0 && (WelcomeEmailEntry.Text ?? "").Length == 0)
            WelcomeEmailEntry.Text = AccountService.Email;
        // Focus is deferred 200 ms so it runs after the visibility change, not in the same pass.
        Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(200), () => WelcomeEmailEntry.Focus());
    }

    private void OnWelcomeBackClicked(object sender, EventArgs e)
    {
        // Ignored while a request is awaited, because its result handler still writes to the panel
        // being left.
        if (_signingIn) return;

        ShowNamePanel(null);
    }

    /// <summary>
    /// A null or empty note hides the status label. Any other note is shown in teal. The account
    /// section is hidden once signed in.
    /// </summary>
    private void ShowNamePanel(string note)
    {
        WelcomeTitleLabel.Text = "Welcome to SyneVan";
        WelcomeBodyLabel.Text = "Please add your name to get started.";
        WelcomeBodyLabel.IsVisible = true;
        // Refreshes the button text, since `_carryOnUnsigned` or the sign-in state may have
        // changed since the card was last shown.
        UpdateNameButton();
        WelcomeSignInPanel.IsVisible = false;
        WelcomeMakePanel.IsVisible = false;
        WelcomeCarryOnButton.IsVisible = false;
        WelcomeNamePanel.IsVisible = true;
        WelcomeAccountSection.IsVisible = !AccountService.SignedIn;
        WelcomeNameStatus.Text = note ?? "";
        WelcomeNameStatus.IsVisible = !string.IsNullOrEmpty(note);
        if (!string.IsNullOrEmpty(note))
            WelcomeNameStatus.SetDynamicResource(Label.TextColorProperty, "BrandTeal");
        Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(200), () => WelcomeNameEntry.Focus());
    }

    private void OnWelcomeMakeAccountClicked(object sender, EventArgs e)
    {
        WelcomeTitleLabel.Text = "Make your account";
        WelcomeBodyLabel.IsVisible = false;
        WelcomeNamePanel.IsVisible = false;
        WelcomeMakePanel.IsVisible = true;
        WelcomeMakeStatus.IsVisible = false;
        WelcomeCarryOnButton.IsVisible = false;
        Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(200), () => WelcomeMakeEmailEntry.Focus());
    }

    private void OnWelcomeCarryOnClicked(object sender, EventArgs e)
    {
        // Shown only when the account service could not be reached: goes on with the typed name alone.
        if (_signingIn) return;

        string name = (WelcomeNameEntry.Text ?? "").Trim();
        // An empty name does nothing. `TrySetResult` is used because the answer may already be
        // completed, and `?.` is used because the field is null once the prompt has ended.
        if (name.Length > 0) _welcomeAnswer?.TrySetResult(name);
    }

    /// <summary>
    /// Enter moves from email to password and from password to confirm.
    /// </summary>
    private void OnWelcomeMakeEmailCompleted(object sender, EventArgs e)
        => WelcomeMakePasswordEntry.Focus();

    private void OnWelcomeMakePasswordCompleted(object sender, EventArgs e)
        => WelcomeMakeConfirmEntry.Focus();
}
