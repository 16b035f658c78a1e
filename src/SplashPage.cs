/*
 * Holds the launch page for at least three seconds, running the first-name prompt during that
 * time, then replaces the window's page with `AppShell`. The prompt is a `TaskCompletionSource`
 * that the button handlers complete: with a name to add as the first crew member, or with null
 * after a sign-in restored one. Making an account and signing in share `_signingIn`, so only one
 * request runs at a time. When the phone holds another account's boats and is not fresh, the
 * sign-in is undone and `_carryOnUnsigned` lets the typed name continue without an account. The
 * card's width follows page size changes, and its height follows both page and content size
 * changes.
 */
using Microsoft.Maui.Graphics;

namespace SyneVan;

// ── The launch screen ──
//
// Shows the logo for a moment, asks for a first name when there is none yet, and then hands the window
// over to the app's shell.

public partial class SplashPage : ContentPage
{
    /// <summary>
    /// The delay starts together with the prompt, not after it. A name given in 1 s still shows the
    /// page for 3 s in total, while one given in 10 s hands off at once.
    /// </summary>
    private static readonly TimeSpan Pause = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Set on the first `OnAppearing`, so the prompt and hand-off happen only once even if the page
    /// appears again.
    /// </summary>
    private bool _handedOff;

    // ── The first question ──
    //
    // Completed with the name to put on the first crew member, or with null when there is none to add.
    private TaskCompletionSource<string> _welcomeAnswer;
    /// <summary>
    /// True while a make-account or sign-in request is awaited.
    /// </summary>
    private bool _signingIn;
    /// <summary>
    /// Set when an account was made or signed in but then undone. From then on, Continue completes
    /// with the name instead of opening the make-account panel.
    /// </summary>
    private bool _carryOnUnsigned;

    public SplashPage()
    {
        InitializeComponent();
        WelcomeTitleLabel.Text = "Welcome to SyneVan";
        WelcomeBodyLabel.Text = "Please add your name to get started.";
        WelcomeNameEntry.Placeholder = "Your name";
        UpdateNameButton();

        // The card sizes itself to its words; resize when a panel swaps them.
        WelcomeContent.SizeChanged += (_, _) => FitWelcomeCard();
    }

    /// <summary>Keeps the scroll area as tall as the card's content needs, but no taller than the page allows.</summary>
    private void FitWelcomeCard()
    {
        try
        {
            // Before the scroll view has been laid out its width is 0, so the content's own width
            // is used.
            double width = WelcomeScroll.Width > 0 ? WelcomeScroll.Width : WelcomeContent.Width;
            if (width <= 0 || Height <= 0) return;

            // Measured at the width it'll be given, not at an infinite one.
            double needed = WelcomeContent.Measure(width, double.PositiveInfinity).Height;
            // A zero height at this point means no size exists yet, so the method returns and
            // waits for a later resize.
            if (needed <= 0) return; // too early for a size to exist.

            // Free height is the page height minus the card's top margin, its vertical padding and
            // 24 points of slack. With Height 800, margin top 40 and padding 20+20, free = 696. A
            // need of 900 is capped at 696 and the rest scrolls; a need of 300 stays 300.
            double free = Height - WelcomeCard.Margin.Top - WelcomeCard.Padding.VerticalThickness - 24;
            // The floor of 1 keeps the request positive when `free` goes negative on a very short
            // page.
            double show = Math.Max(1, Math.Min(needed, free));

            // No half-point chases.
            if (Math.Abs(WelcomeScroll.HeightRequest - show) > 0.5)
                WelcomeScroll.HeightRequest = show;
        }
        catch (Exception ex)
        {
            // Runs from layout events, so failures are logged rather than thrown.
            CrashLog.Record("Splash welcome fit", ex);
        }
    }

    protected override void OnSizeAllocated(double width, double height)
    {
        base.OnSizeAllocated(width, height);

        // The card a centred column with a cap, not stretched across the page.
        if (width > 0) WelcomeCard.WidthRequest = Math.Min(360, Math.Max(240, width - 48));

        FitWelcomeCard();
    }

    // Once an account is made or signed in but undone for another account's boats, the name carries on unsigned.
    private void UpdateNameButton()
        => WelcomeContinueButton.Text = AccountService.SignedIn || _carryOnUnsigned ? "Continue" : "Open account";

    /// <summary>
    /// Errors from the prompt are logged. The overlay is hidden and the answer cleared, so any late
    /// button handler finds nothing to complete, and the hand-off still happens.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        if (_handedOff) return;
        _handedOff = true;

        Task pause = Task.Delay(Pause);
        try
        {
            await AskForNameIfNeededAsync();
        }
        catch (Exception ex)
        {
            CrashLog.Record("Splash welcome", ex);
            WelcomeOverlay.IsVisible = false;
            _welcomeAnswer = null;
        }

        await pause;
        // The page may no longer be attached to a window by the time the wait ends.
        if (Window != null)
            Window.Page = new AppShell();
    }

    private async Task AskForNameIfNeededAsync()
    {
        // When a first name already exists, the overlay never shows and only the pause remains.
        if (!ProfilePicker.NeedsFirstName()) return;

        _welcomeAnswer = new TaskCompletionSource<string>();
        WelcomeOverlay.IsVisible = true;
        Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(400), () => WelcomeNameEntry.Focus());

        // Suspends until a handler completes the answer. Null means there is no crew member to
        // add.
        string name = await _welcomeAnswer.Task;
        _welcomeAnswer = null;
        if (name != null)
            ProfilePicker.CreatedOnSplash = ProfilePicker.AddFirstCrewMember(name);

        // Every entry is unfocused before the overlay is hidden, so none of them keeps focus after
        // the card is gone.
        WelcomeNameEntry.Unfocus();
        WelcomeEmailEntry.Unfocus();
        WelcomePasswordEntry.Unfocus();
        WelcomeMakeEmailEntry.Unfocus();
        WelcomeMakePasswordEntry.Unfocus();
        WelcomeMakeConfirmEntry.Unfocus();
        WelcomeOverlay.IsVisible = false;
        WelcomeCarryOnButton.IsVisible = false;
    }

    private void OnWelcomeNameChanged(object sender, TextChangedEventArgs e)
        => WelcomeContinueButton.IsEnabled = !string.IsNullOrWhiteSpace(e.NewTextValue);

    private void OnWelcomeContinueClicked(object sender, EventArgs e)
    {
        string name = (WelcomeNameEntry.Text ?? "").Trim();
        if (name.Length == 0) return;

        // Signed in, or carrying on unsigned, finishes the prompt. Otherwise Continue opens the
        // make-account panel instead.
        if (AccountService.SignedIn || _carryOnUnsigned)
        {
            _welcomeAnswer?.TrySetResult(name);
            return;
        }

        OnWelcomeMakeAccountClicked(sender, e);
    }

    // ── Making an account ──

    private void MakeSays(string words, bool ok = true)
    {
        WelcomeMakeStatus.Text = words;
        WelcomeMakeStatus.SetDynamicResource(Label.TextColorProperty, ok ? "BrandTeal" : "BrandCoral");
        // Empty words hide the label.
        WelcomeMakeStatus.IsVisible = words.Length > 0;
    }

    private async void OnWelcomeMakeClicked(object sender, EventArgs e)
    {
        if (_signingIn) return;
        _signingIn = true;
        WelcomeMakeButton.IsEnabled = false;
        try
        {
            string password = WelcomeMakePasswordEntry.Text ?? "";
            // Checked before any request is sent. A null entry counts as empty on both sides.
            if (password != (WelcomeMakeConfirmEntry.Text ?? ""))
            {
                MakeSays("The two passwords aren't the same. Type them again.", ok: false);
                return;
            }

            WelcomeCarryOnButton.IsVisible = false;
            MakeSays("Making your account…");
            AccountService.Result result = await AccountService.CreateAsync(WelcomeMakeEmailEntry.Text, password);
            if (!result.Ok)
            {
                MakeSays(result.Message, ok: false);
                // The carry-on button appears only when the result says the service could not be
                // reached.
                WelcomeCarryOnButton.IsVisible = result.ServiceOut;
                return;
            }

            // A false result means the sign-in was undone and the reason has already been shown.
            if (result.OtherAccount != null
                && !await SettleOtherAccountAsync(result.OtherAccount, words => MakeSays(words, ok: false),
                       "Your account is made, but you're not signed in to it, because this phone still holds boats that belong to "))
            {
                _carryOnUnsigned = true;
                return;
            }

            WelcomeMakePasswordEntry.Text = "";
            WelcomeMakeConfirmEntry.Text = "";
            string name = (WelcomeNameEntry.Text ?? "").Trim();
            // If a name was typed earlier, the prompt finishes at once. Otherwise the name panel
            // returns with the service's message.
            if (name.Length > 0)
                _welcomeAnswer?.TrySetResult(name);
            else
                ShowNamePanel(result.Message + " Now type your name to start.");
        }
        catch (Exception ex)
        {
            CrashLog.Record("Splash make account", ex);
            MakeSays("Something went wrong. Try again in a moment.", ok: false);
        }
        finally
        {
            // Runs on every path, including early returns and errors, so the button never stays
            // disabled.
            _signingIn = false;
            WelcomeMakeButton.IsEnabled = true;
        }
    }

    /// <summary>When the phone still holds another account's boats: a fresh phone is simply taken over,
    /// otherwise the sign-in is undone and the user is told why.</summary>
    private static async Task<bool> SettleOtherAccountAsync(string other, Action<string> say, string notSignedIn)
    {
        // On a fresh phone the other account's boats are simply taken over, and the caller goes on
        // as signed in.
        if (AccountRecovery.PhoneIsFresh)
        {
            AccountService.AdoptPhone();
            return true;
        }

        await AccountService.UndoSignInAsync(other);
        // The `say` callback decides which panel's status label shows the reason.
        say(notSignedIn + other + ". Go back and type your name to carry on, then switch accounts in Settings ▸ Account.");
        return false;
    }

    // ── Signing in ──

    private void SignInSays(string words, bool ok = true)
    {
        WelcomeSignInStatus.Text = words;
        WelcomeSignInStatus.SetDynamicResource(Label.TextColorProperty, ok ? "BrandTeal" : "BrandCoral");
        WelcomeSignInStatus.IsVisible = words.Length > 0;
    }

    private async void OnWelcomeSignInClicked(object sender, EventArgs e)
    {
        if (_signingIn) return;
        _signingIn = true;
        WelcomeSignInButton.IsEnabled = false;
        try
        {
            SignInSays("Signing you in…");
            AccountService.Result result = await AccountService.SignInAsync(WelcomeEmailEntry.Text, WelcomePasswordEntry.Text);
            if (!result.Ok)
            {
                SignInSays(result.Message, ok: false);
                return;
            }

            // The password is cleared once the request succeeds, before any undo of the sign-in.
            WelcomePasswordEntry.Text = "";
            if (result.OtherAccount != null
                && !await SettleOtherAccountAsync(result.OtherAccount, words => SignInSays(words, ok: false),
                       "You're not signed in, because this phone still holds boats that belong to "))
            {
                _carryOnUnsigned = true;
                return;
            }

            SignInSays("Looking in your account…");
            AccountRecovery.Peek peek = await AccountRecovery.PeekAsync();
            // A failed peek does not stop the flow. It falls through to the first-name check and
            // is mentioned there.
            if (!peek.Ok)
            {
                SignInSays("You're signed in, but " + peek.Message, ok: false);
            }
            else
            {
                // There is nothing to recover, so the user goes straight to naming.
                if (peek.Boats == 0 && !peek.HasBackup)
                {
                    ShowNamePanel("You're signed in, but your account doesn't hold any boats or details yet. Type your name to start.");
                    return;
                }

                // Progress words are sent through the dispatcher, so label updates run on the UI
                // thread whichever thread reports them.
                AccountRecovery.Outcome outcome = await AccountRecovery.RunAsync(words => Dispatcher.Dispatch(() => SignInSays(words, ok: true)));
                if (!outcome.Ok)
                {
                    SignInSays(outcome.Message, ok: false);
                    return;
                }
            }

            if (ProfilePicker.NeedsFirstName())
            {
                // Recovery may still leave no first name. In that case the name panel asks for
                // one, with wording that depends on whether the peek worked.
                ShowNamePanel(peek.Ok
                    ? "You're signed in. Type your name to carry on."
                    : "You're signed in, but " + peek.Message + " Type your name to carry on.");
                return;
            }

            // Null finishes the prompt without adding a crew member.
            _welcomeAnswer?.TrySetResult(null);
        }
        catch (Exception ex)
        {
            CrashLog.Record("Splash sign-in", ex);
            SignInSays("Something went wrong. Try again in a moment.", ok: false);
        }
        finally
        {
            _signingIn = false;
            WelcomeSignInButton.IsEnabled = true;
        }
    }

    private async void OnWelcomeForgotClicked(object sender, EventArgs e)
    {
        try
        {
            AccountService.Result result = await AccountService.ForgotAsync(WelcomeEmailEntry.Text);
            // The message shows in teal or coral depending on the result. Errors are only logged.
            SignInSays(result.Message, result.Ok);
        }
        catch (Exception ex)
        {
            CrashLog.Record("Splash forgot password", ex);
        }
    }

    /// <summary>The back button does nothing while the welcome card is up.</summary>
    protected override bool OnBackButtonPressed()
        => WelcomeOverlay.IsVisible || base.OnBackButtonPressed();
}
