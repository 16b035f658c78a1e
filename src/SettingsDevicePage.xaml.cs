using System.Text.Json;

namespace SyneVan;

public partial class SettingsDevicePage : ContentPage
{
	private Style? _shareLook, _stopLook;
	private string? _sharingReport;
	private string? _networkNoteFor;
	private string? _publicNetworkName;
	private int _publicNetworkIndex;
	private bool _sharingPermissionBusy;

	public SettingsDevicePage()
	{
		InitializeComponent();
		ScanQrButton.IsVisible = QrScan.IsSupported;
	}

	protected override void OnAppearing()
	{
		base.OnAppearing();
        // Removing before adding keeps exactly one subscription even if OnAppearing runs twice
        // without an OnDisappearing in between; a doubled handler would refresh the page twice per
        // event.
        BoatServer.CrewProfileApplied -= OnCrewProfileApplied;
        BoatServer.CrewProfileApplied += OnCrewProfileApplied;
        CloudSync.Changed -= OnCloudChanged;
        CloudSync.Changed += OnCloudChanged;
		RefreshDeviceUi();
		RefreshDashboardState();
        DeviceWords.ApplyTo(this);
    }

	protected override void OnDisappearing()
	{
		base.OnDisappearing();
        // Unhooked here so the static events stop holding this page alive and stop refreshing it
        // while it is off screen.
        BoatServer.CrewProfileApplied -= OnCrewProfileApplied;
        CloudSync.Changed -= OnCloudChanged;
    }

    /// <summary>Crew details were applied on this phone — refresh the page on the main thread.</summary>
    private void OnCrewProfileApplied()
    {
        // The event may be raised off the UI thread, so the refresh is marshalled to the main
        // thread. Any throw while posting is swallowed so a background caller is never brought
        // down by this page.
        try { MainThread.BeginInvokeOnMainThread(RefreshDeviceUi); } catch { }
    }

	/// <summary>
	/// The one screen for setting a phone up: syncing, hosting and the last error,
	/// all re-read from the phone's current state each time it is refreshed.
	/// </summary>
	private void RefreshDeviceUi()
	{
        // Each section is about what THIS phone is for — a boat's host never follows one
        // (its own boat IS the one it hosts), and a crew phone never hosts (it isn't the
        // one with the spare slot for a crew to sync with).
        SubscribeSection.IsVisible = Capabilities.CanFollowBoatServer;
        DashboardCard.IsVisible = Capabilities.CanHostBoatServer;
        RefreshOnlineProblem();
        bool syncsAsAdmin = Capabilities.SyncsAsAdmin;
        // An admin who syncs as admin is not treated as mirroring even if it follows another
        // device, so the mirror note below only goes to plain followers.
        bool mirroringAnother = Capabilities.MirrorsAnotherDevicesBoat && !syncsAsAdmin;
        // True only when a boat is set and this phone neither holds that boat's secret nor can
        // make keys for it. With no BoatId this is false, so the setup note never shows.
        bool forOwnBoatMissingKey = AppSettings.BoatId is { } boat && !BoatInvite.HoldsSecret(boat) && !BoatInvite.CanMakeKeysFor(boat);
        DashboardMirrorNote.IsVisible = mirroringAnother || (syncsAsAdmin && forOwnBoatMissingKey);
        if (mirroringAnother)
        {
            DateTime? seen = AppSettings.LastSyncedAt;
            DashboardMirrorNote.Text = "You'll be sharing your own copy of this boat, not the owner's — crew see it exactly as it was when this device last synced" +
                (seen == null ? " (never synced yet)." : $" ({seen.Value:ddd HH:mm}).") + " Useful when the owner's phone is off or flat.";
        }
        else if (syncsAsAdmin && forOwnBoatMissingKey)
        {
            DashboardMirrorNote.Text = "Setup needed: this phone hasn't got the boat's key yet, so crew phones can't sync with it. " +
                "Sync once with the owner's phone (below) to pick the key up. After that, crew can sync with either phone.";
        }

        string crashLast = CrashLog.Last;
        // An empty CrashLog.Last hides the whole card, so clearing the log also removes the card
        // on the next refresh.
        CrashCard.IsVisible = crashLast.Length > 0;
        CrashLabel.Text = crashLast;

		string? url = AppSettings.BoatServerUrl;
		DateTime? lastSynced = AppSettings.LastSyncedAt;
		UrlLabel.Text = string.IsNullOrWhiteSpace(url) ? "(not set)" : url;
		ClearUrlButton.IsVisible = !string.IsNullOrWhiteSpace(url);
        SubscribeHeading.Text = syncsAsAdmin ? "SYNC WITH ANOTHER ADMIN'S PHONE" : "SYNC THE BOAT";
        SubscribeCaption.Text = syncsAsAdmin
            ? "You and the other owners and admins look after the same boat, so your changes and theirs are combined, both ways, contact details included. With internet that happens by itself every minute or two while Home is on screen, through the boat's online copy. Tap Sync now to do it straight away.\n" +
              "No signal? Sync with another admin's phone over the same WiFi instead. That phone must be sharing (its Start sharing button), and you connect to it below with Set URL or Scan QR.\n" +
              "If you both changed the same detail, the version already online (or on the phone you sync with) stays."
            : "Your crew list and schedule come from the boat's online copy whenever you have internet, and update by themselves every minute or two while Home is on screen. " +
              "With no signal, sync with the host phone over the same WiFi instead: it has to be sharing (its Start sharing button, under HOSTING on this same page). " +
              "Everything is scrambled on the way, using the key that came in your invite.";
        // Either way online counts: joining another boat's online copy, or running this boat's
        // own. It only changes the wording when nothing has synced yet.
        bool onlinePath = (AppSettings.BoatId is { } joinBoat && CloudSync.CanJoinOnline(joinBoat))
                       || (AppSettings.BoatId is { } runsBoat && CloudSync.RunsBoatOnline(runsBoat));
        bool hasUrl = !string.IsNullOrWhiteSpace(url);
        // With no sync on record, the text depends on whether an address is saved and whether an
        // online path exists. After a sync, an admin sees the merge summary if there is one;
        // everyone else sees the plain age.
        SyncStatusLabel.Text = lastSynced == null
            ? (hasUrl
                ? (syncsAsAdmin ? "Address saved. Tap Sync now to swap changes." : "Address saved. Tap Sync now to get the latest boat.")
                : (onlinePath ? "Not synced yet. Tap Sync now." : "Not connected to another phone yet."))
            : (syncsAsAdmin && BoatMergeService.LastSummary is { } merged
                  ? merged + " (last synced " + FormatSyncAge(DateTime.Now - lastSynced.Value, lastSynced.Value) + ")"
                  : "Last synced " + FormatSyncAge(DateTime.Now - lastSynced.Value, lastSynced.Value) + ", scrambled on the way.");

        // Whether the boat has confirmed this phone's invite
        bool canClaim = BoatClaimService.CanClaim;
        // When the phone can't claim, all three values stay null, so none of the branches below is
        // taken and the label is hidden.
        string? claimRejected = canClaim ? AppSettings.MyClaimRejectedReason : null;
        string? claimError = canClaim ? BoatClaimService.LastError : null;
        DateTime? claimVerifiedAt = canClaim ? AppSettings.MyClaimVerifiedAt : null;
        ClaimStatusLabel.IsVisible = canClaim;
        // Order sets precedence: a refusal beats a pending error, which beats a confirmation. A
        // stale confirmation is never shown over a newer problem.
        if (claimRejected != null)
        {
            ClaimStatusLabel.Text = "The boat has checked your invite and refused it — " + claimRejected;
            ClaimStatusLabel.SetDynamicResource(Label.TextColorProperty, "BrandCoral");
        }
        else if (claimError != null)
        {
            ClaimStatusLabel.Text = "The boat hasn't recorded you as joined yet — " + claimError;
            ClaimStatusLabel.SetDynamicResource(Label.TextColorProperty, "BrandAmber");
        }
        else if (claimVerifiedAt != null)
        {
            ClaimStatusLabel.Text = "Confirmed genuine by the boat, " + FormatSyncAge(DateTime.Now - claimVerifiedAt.Value, claimVerifiedAt.Value) + ".";
            ClaimStatusLabel.SetDynamicResource(Label.TextColorProperty, "BrandTeal");
        }
        else
        {
            ClaimStatusLabel.Text = CloudMail.CanSend
                ? "Not checked yet: sync with internet, or on the same WiFi as the host phone, to confirm this invite."
                : "Not checked yet: connect to the same WiFi as the host phone and sync to confirm this invite.";
            ClaimStatusLabel.SetDynamicResource(Label.TextColorProperty, "BrandMuted");
        }

        // This phone's details sent to the boat
        bool canPush = BoatProfileService.CanPush;
        bool cloudPush = canPush && CloudMail.CanSend;
        DateTime? profileSent = canPush ? BoatProfileService.LastSentAt : null;
        DateTime? cloudSent = cloudPush ? CloudMail.LastSentAt : null;
        string? profileError = canPush ? BoatProfileService.LastError : null;
        // A successful cloud send clears any error from the WiFi push, because the details already
        // reached the boat another way. Only if no cloud send is recorded does the cloud error
        // fill in.
        if (cloudPush && cloudSent != null)
            profileError = null;
        profileError ??= cloudPush ? CloudMail.LastError : null;
        // The newer of the two sends decides the wording. For example, a cloud send at 10:05
        // against a WiFi push at 09:00 shows the online text; equal times show the WiFi text.
        bool cloudIsNewer = cloudSent != null && (profileSent == null || cloudSent > profileSent);
        DateTime? profileAt = cloudIsNewer ? cloudSent : profileSent;
        ProfilePushStatusLabel.IsVisible = profileError != null || profileAt != null;
        if (profileError != null)
        {
            ProfilePushStatusLabel.Text = "The boat hasn't got your details yet — " + profileError;
            ProfilePushStatusLabel.SetDynamicResource(Label.TextColorProperty, "BrandAmber");
        }
        else if (profileAt != null)
        {
            string profileTime = FormatSyncAge(DateTime.Now - profileAt.Value, profileAt.Value);
            ProfilePushStatusLabel.Text = cloudIsNewer
                ? "Your phone number, email and next of kin were left online, scrambled, for the owner's and admins' phones — " + profileTime + ". Passport details only ever go to the host phone, over the WiFi."
                : "Your details reached the host phone, scrambled — " + profileTime + ".";
            ProfilePushStatusLabel.SetDynamicResource(Label.TextColorProperty, "BrandTeal");
        }

        // What came back in
        string? inProfile = AppSettings.LastCrewProfileUpdate;
        DateTime? inProfileAt = AppSettings.LastCrewProfileUpdateAt;
        CrewProfileInLabel.IsVisible = !string.IsNullOrWhiteSpace(inProfile);
        if (CrewProfileInLabel.IsVisible)
            CrewProfileInLabel.Text = inProfileAt == null ? inProfile! : $"{inProfile} — {inProfileAt.Value:ddd d MMM HH:mm}";
        string? inSync = AppSettings.LastCrewSync;
        DateTime? inSyncAt = AppSettings.LastCrewSyncAt;
        CrewSyncInLabel.IsVisible = !string.IsNullOrWhiteSpace(inSync);
        if (CrewSyncInLabel.IsVisible)
            CrewSyncInLabel.Text = inSyncAt == null ? inSync! : $"{inSync} — {inSyncAt.Value:ddd d MMM HH:mm}";

        DeviceWords.ApplyTo(this);
    }

	/// <summary>What happened on this phone last time, for when something went wrong and nobody can see it. Plain text, so a crew member can read it out or copy it over to whoever is helping.</summary>
	private void OnViewCrashClicked(object? sender, EventArgs e)
	{
		string full = CrashLog.LastFull;
		// With nothing logged there is nothing to show, so the tap does nothing.
		if (full.Length == 0) return;
        ErrorPage.TryShow(full, live: false);
    }

	private async void OnCopyCrashClicked(object? sender, EventArgs e)
	{
		string full = CrashLog.LastFull;
		if (full.Length == 0) return;
		await Clipboard.Default.SetTextAsync(full);
		await Dialogs.ShowAlert(this, "Copied", "Error report copied — paste it into the GitHub issue.", "OK");
	}

    private void OnClearCrashClicked(object? sender, EventArgs e)
    {
        CrashLog.Clear();
        RefreshDeviceUi();
    }

    /// <summary>
    /// The age is measured from the call time. For example, 59s gives "just now", 90 min gives "1h
    /// ago", 47.9h gives "47h ago", and 48h or more falls back to the month, day and time of last.
    /// </summary>
    internal static string FormatSyncAge(TimeSpan age, DateTime last)
	{
		if (age.TotalSeconds < 60) return "just now";
		if (age.TotalMinutes < 60) return $"{(int)age.TotalMinutes}m ago";
		if (age.TotalHours < 48) return $"{(int)age.TotalHours}h ago";
		return last.ToString("MMM d " + TimeFormat.HMm); // time per the phone's own 12h/24h setting (TimeFormat.HMm)
	}

	private async void OnSetBoatUrlClicked(object? sender, EventArgs e)
	{
		// With no saved address, suggest one built from this phone's own guess at the host.
		string? current = AppSettings.BoatServerUrl;
		// The guess is used only when no address is saved, so a saved address is never replaced in
		// the prompt.
		if (string.IsNullOrWhiteSpace(current) && MdnsResponder.GuessOwnHost() is { } guess)
			current = $"http://{guess}:{8765}";
		string? url = await Dialogs.ShowPrompt(this, "Boat server URL",
			"Enter the URL shown on the Admin's HOSTING card (e.g. http://192.168.1.42:8765). If you don't have it to hand, the guess below is worth trying first while you're on the same WiFi as the host phone.",
			"Save", "Cancel", initialValue: current, keyboard: Keyboard.Url);
		// Null means Cancel. An empty entry is still saved, which reads as "(not set)" afterwards.
		if (url == null) return;
		AppSettings.BoatServerUrl = url;
		RefreshDeviceUi();
	}

    /// <summary>Scan the host phone's QR code (the HOSTING card shows one when a host is live) and save that address — nothing to type in, and nothing to move from one phone to another except the camera pointed across.</summary>
    private async void OnScanQrClicked(object? sender, EventArgs e)
    {
        try
        {
            await Navigation.PushAsync(new QrScanPage(text =>
            {
                // This callback runs from QrScanPage with the scanned text. A link (the host's
                // own, or an invite's /join#… link) is cut back to the host's address.
                AppSettings.BoatServerUrl = Uri.TryCreate((text ?? "").Trim(), UriKind.Absolute, out var scanned)
                    && (scanned.Scheme == Uri.UriSchemeHttp || scanned.Scheme == Uri.UriSchemeHttps)
                    ? scanned.GetLeftPart(UriPartial.Authority) : text;
                RefreshDeviceUi();
            }));
        }
        catch (Exception ex)
        {
            await Dialogs.ShowAlert(this, "Couldn't open the scanner", ex.Message, "OK");
        }
    }

    /// <summary>The online copy succeeded or failed — refresh the word under the button. On the main thread.</summary>
    private void OnCloudChanged()
    {
        try { MainThread.BeginInvokeOnMainThread(RefreshOnlineProblem); } catch { }
    }

    /// <summary>Why the online copy can't be reached, if it can't, shown beside Sync now.</summary>
    private void RefreshOnlineProblem()
    {
        try
        {
            // Guid.Empty is passed when no boat is set, so CloudSync.Problem is always called with
            // a value.
            string? problem = CloudSync.Problem(AppSettings.BoatId ?? Guid.Empty);
            OnlineProblemLabel.IsVisible = problem != null;
            // Visibility follows the raw problem; Fix only changes the wording shown.
            OnlineProblemLabel.Text = DeviceWords.Fix(problem);
        }
        catch (Exception ex) { CrashLog.Record("Online copy status", ex); }
    }

	private void OnClearBoatUrlClicked(object? sender, EventArgs e)
	{
		AppSettings.BoatServerUrl = "";
		// The sync time is cleared along with the address, so the status line goes back to the
		// "not synced yet" wording rather than the age of a sync with the old host.
		AppSettings.LastSyncedAt = null;
		RefreshDeviceUi();
	}

    /// <summary>The "Sync now" button — any failure is recorded and explained instead of ending the app.</summary>
    private async void OnSyncFromBoatClicked(object? sender, EventArgs e)
    {
        try
        {
            await SyncNowAsync(sender, e);
        }
        catch (Exception ex)
        {
            // A throw escaping an async void handler would end the app; keep the details under Last error.
            CrashLog.Record("Sync now", ex);
            try { await Dialogs.ShowAlert(this, "Couldn't sync",
                "Something unexpected stopped the sync. Nothing on your phone was changed. Try again in a moment; if it keeps happening, the details are saved under Last error at the bottom of this page." +
                    "\n\n(Technical detail: " + ex.GetType().Name + ": " + ex.Message + ")", "OK"); } catch { }
            RefreshDeviceUi();
        }
    }

    private async Task SyncNowAsync(object? sender, EventArgs e)
    {
        // Online first whenever there's any path online; the host phone over WiFi is
        // the fallback when that fails or isn't available.
        bool runsBoat = AppSettings.BoatId is { } b0 && CloudSync.RunsBoatOnline(b0);
        bool followsOnline = AppSettings.BoatId is { } b1 && CloudSync.CanJoinOnline(b1);
        bool wantsKey = AppSettings.BoatId is { } b2 && CloudKeybox.Wanted(b2);
        string? url = AppSettings.BoatServerUrl;
        // This is overwritten by RefreshDeviceUi on every path that finishes.
        SyncStatusLabel.Text = "Syncing…";
        string? onlineFailure = null;
        if (runsBoat || followsOnline || wantsKey)
        {
            // If the cloud sync succeeds, the WiFi host is never tried, even when an address is
            // saved.
            var cloud = await CloudSync.SyncAsync(true, true);
            if (cloud.Ok)
            {
                if (RaceStateAhead.TakeNote() is { } note)
                    await Dialogs.ShowAlert(this, "Synced", note, "OK");
                RefreshDeviceUi();
                return;
            }
            onlineFailure = cloud.Message;
        }
        if (string.IsNullOrWhiteSpace(url))
        {
            // Followers with a failed online attempt and no address get the reason plus a hint,
            // instead of being sent straight to the address prompt.
            if ((followsOnline || wantsKey) && onlineFailure != null)
            {
                await Dialogs.ShowAlert(this, "Not synced", onlineFailure +
                    "\n\nWith no internet you can sync with the host phone over the same WiFi instead: tap Set URL and enter the address its HOSTING card shows.", "OK");
                RefreshDeviceUi();
                return;
            }
            // Only phones that don't run the boat online are taken to the Set URL prompt. The
            // handler is async void, so it runs on its own and this method returns without
            // waiting.
            if (!runsBoat)
            {
                OnSetBoatUrlClicked(sender, e);
                return;
            }
            // This boat's own host with no wifi address on record — don't bounce to Set URL,
            // which is for following another device, not updating its own boat.
            if (onlineFailure != null)
                await Dialogs.ShowAlert(this, "Couldn't update the online copy", onlineFailure, "OK");
            RefreshDeviceUi();
            return;
        }
        // Reached only when a WiFi address is saved and the online path failed or isn't available.
        bool ok = await BoatSyncService.SyncAsync(url);
        if (!ok)
        {
            // The Wi-Fi failure alone would hide that the cloud attempt had also failed — say both.
            string wifi = BoatSyncService.LastError ?? "Couldn't reach the host phone.";
            await Dialogs.ShowAlert(this, "Couldn't sync", onlineFailure != null
                ? "Syncing online didn't work:\n" + onlineFailure + "\n\nSyncing over the WiFi didn't work either:\n" + wifi
                : wifi, "OK");
        }
        else if (BoatMergeService.LastWarning is { } mergeWarning)
            await Dialogs.ShowAlert(this, "Synced", mergeWarning, "OK");
        if (ok)
        {
            if (RaceStateAhead.TakeNote() is { } aheadNote)
                await Dialogs.ShowAlert(this, "Synced", aheadNote, "OK");

            // Say which crew details were sent, then offer to send this phone's own.
            if (CrewDetailsRequest.TakeSyncNote() is { } note)
                await Dialogs.ShowAlert(this, "Details sent", note, "OK");
            // Details are offered only after a WiFi sync that worked, so they go to a host that
            // has just answered.
            await CrewDetailsRequest.OfferAsync(this);
        }
        RefreshDeviceUi();
    }

	/// <summary>The sharing button shows whichever action a tap would take — "Start sharing" when off, "Stop sharing" (the stop style) when on.</summary>
    private void ShowToggleLook(bool sharing)
    {
        try
        {
            ResourceDictionary? res = Application.Current?.Resources;
            if (res == null) return;
            // The styles are looked up once and then kept. If a key is missing, the style stays
            // null and the button keeps its current look.
            _shareLook ??= res.TryGetValue("SecondaryButton", out object? a) ? a as Style : null;
            _stopLook  ??= res.TryGetValue("StopButton", out object? b) ? b as Style : null;
            Style? wanted = sharing ? _stopLook : _shareLook;
            // The style is only assigned when it would change, so repeated refreshes don't restyle
            // the button.
            if (wanted != null && DashboardToggleButton.Style != wanted)
                DashboardToggleButton.Style = wanted;
        }
        catch (Exception ex) { CrashLog.Record("Share button look", ex); }
    }

    /// <summary>Painted from what the server actually is, every time this page opens.</summary>
    private void RefreshDashboardState()
    {
        ShowToggleLook(BoatServer.IsRunning);
        if (BoatServer.IsRunning)
        {
            DashboardToggleButton.Text = "Stop sharing";
            DashboardStatusLabel.Text = BoatServer.Url == null
                ? "Live, but no LAN address detected — check the WiFi connection."
                : "Live. Open this address from any browser on the same WiFi:";
            DashboardEveryoneElseLabel.IsVisible = false;
            DashboardLaptopTipLabel.IsVisible = false;
            DashboardUrlLabel.Text = BoatServer.Url ?? "";
            DashboardUrlLabel.IsVisible = BoatServer.Url != null;
            DashboardHostUrlLabel.Text = BoatServer.HostUrl is { } host ? "or by name: " + host : "";
            DashboardHostUrlLabel.IsVisible = BoatServer.HostUrl != null;
            DashboardPortNote.Text = BoatServer.PortNote ?? "";
            DashboardPortNote.IsVisible = BoatServer.PortNote != null;
            DashboardCopyButton.IsVisible = BoatServer.Url != null;
            DashboardShareButton.IsVisible = BoatServer.Url != null;
            ShowDashboardQr(BoatServer.Url);
            SharingCheckButton.IsVisible = true;
            // Only started while sharing. The stopped branch clears the report and network fields,
            // so stale results don't show after a restart.
            CheckNetworkKindInBackground();
        }
        else
        {
            DashboardToggleButton.Text = "Start sharing";
            DashboardStatusLabel.Text =
                "Sharing lets crew with SyneVan sync with the Owner and Admin phones.";
            DashboardEveryoneElseLabel.IsVisible = true;
            DashboardLaptopTipLabel.IsVisible = true;
            DashboardUrlLabel.Text = "";
            DashboardUrlLabel.IsVisible = false;
            DashboardHostUrlLabel.Text = "";
            DashboardHostUrlLabel.IsVisible = false;
            DashboardPortNote.Text = "";
            DashboardPortNote.IsVisible = false;
            DashboardCopyButton.IsVisible = false;
            DashboardShareButton.IsVisible = false;
            ShowDashboardQr(null);
            SharingCheckButton.IsVisible = false;
            SharingReportLabel.IsVisible = false;
            SharingReportCopyButton.IsVisible = false;
            SharingFixFirewallButton.IsVisible = false;
            SharingMakePrivateButton.IsVisible = false;
            SharingOpenNetworkButton.IsVisible = false;
            DashboardNetworkNote.IsVisible = false;
            _sharingReport = null;
            _networkNoteFor = null;
            _publicNetworkName = null;
            // Reset along with the other hidden sharing results; the name and index are set again
            // the next time sharing runs.
            _publicNetworkIndex = 0;
        }
    }
}
