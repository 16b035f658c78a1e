using System.Security.Cryptography;

namespace SyneVan;

/// <summary>
/// My boats: the boats this phone knows about, and the one it's showing.
/// From here a boat can be switched to, added, joined with an invite or
/// deleted from this device.
/// </summary>
public partial class MyBoatsPage : ContentPage
{
    bool _busy;
    bool _openJoinOnAppear;
    bool _scanOnAppear;

    public MyBoatsPage()
    {
        InitializeComponent();
        FloatingAdd.Attach(this, AddBoatButton, AddBoatCard);
        ScanQrButton.IsVisible = QrScan.IsSupported;
    }

    /// <summary>
    /// Lands on this page with the join-a-boat form open and, when
    /// <paramref name="scanNow"/> is set, goes straight on to the camera to
    /// read an invite.
    /// </summary>
    internal MyBoatsPage(bool openJoin, bool scanNow = false)
        : this()
    {
        _openJoinOnAppear = openJoin;
        // Scanning only follows an open join form, so scanNow alone does nothing.
        _scanOnAppear     = openJoin && scanNow;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        Refresh();
        DeviceWords.ApplyTo(this);

        // Both flags are cleared before any await, so the join form opens at most once even if the
        // page appears again while the scanner is on top.
        if (!_openJoinOnAppear)
            return;

        _openJoinOnAppear = false;
        var scanNow = _scanOnAppear;
        _scanOnAppear = false;

        try
        {
            // Nothing to open when the page can't show the join form at all.
            if (!JoinBoatButton.IsVisible && !JoinBoatCard.IsVisible)
                return;

            SetJoinFormOpen(true);

            // The scanner is only pushed where QrScan says it works, matching the Scan QR button
            // hidden in the constructor.
            if (scanNow && QrScan.IsSupported)
                await OpenScannerAsync(joinWhenRead: true);
        }
        catch (Exception ex)
        {
            CrashLog.Record("Join a boat", ex);
        }
    }

    // --- List ---------------------------------------------------------------

    void Refresh()
    {
        // Say WHY there's no list, not just that there isn't one. The
        // underlying error of a failed read (BoatSwitcher.ListError) is
        // surfaced in Settings ▸ Sharing.
        var blocked = BoatSwitcher.Unavailable();
        var boats   = new List<BoatSwitcher.KnownBoat>();

        // TryList is only attempted when switching isn't blocked; if it fails, the read error
        // becomes the blocked message and the list is emptied, so the blocked card and the boats
        // card are never both shown.
        if (blocked == null && !BoatSwitcher.TryList(out boats))
        {
            blocked = "The boat list couldn't be read from the local database. " +
                      "Restart the app and try again — if it keeps happening, " +
                      "Settings ▸ Sharing now shows the actual error under LAST ERROR.";
            boats   = new List<BoatSwitcher.KnownBoat>();
        }

        BlockedLabel.Text       = blocked ?? "";
        BlockedCard.IsVisible   = blocked != null;
        BoatsCard.IsVisible     = blocked == null;
        // The Add and Join buttons stay hidden while their own form is open, so a form and the
        // button that opens it never show together.
        AddBoatButton.IsVisible = blocked == null && !AddBoatCard.IsVisible;
        JoinBoatButton.IsVisible = blocked == null && !JoinBoatCard.IsVisible;

        var whoAmI = DescribeWhoAmI();
        var detailsLink = CrewReadOnly.IsReadOnly ? "Boat details" : "Edit boat details";

        BindableLayout.SetItemsSource(BoatsList, boats.Select(b => new BoatRow
        {
            Id          = b.Id,
            Name        = b.DisplayName,
            Detail      = DetailLine(b),
            IsCurrent   = b.IsCurrent,
            WhoAmI      = b.IsCurrent ? whoAmI : "",
            DetailsLinkText = detailsLink,
        }).ToList());
    }

    async void OnBoatDetailsLinkTapped(object? sender, EventArgs e)
    {
        try { await Navigation.PushAsync(new BoatDetailsPage()); }
        catch (Exception ex) { CrashLog.Record("My boats (boat details link)", ex); }
    }

    /// <summary>
    /// Names who this device says it is on the boat it's showing now, so a
    /// switch doesn't change which boat a watchkeeper thinks they're reporting
    /// for. Empty when it's right.
    /// </summary>
    static string DescribeWhoAmI()
    {
        var myId = AppSettings.MyCrewId;

        if (myId == null)
            return "This device hasn't said who you are yet.";

        var me = FileManager.LoadAllKnownCrew().FirstOrDefault(c => c.Id == myId);

        // Empty means the profile resolves to a known crew member; only then is the row's who-am-I
        // line hidden (ShowWhoAmI).
        return me == null ? "This device's profile points at a crew member who's no longer here." : "";
    }

    static string DetailLine(BoatSwitcher.KnownBoat boat)
    {
        var bits = new List<string>();

        if (!string.IsNullOrWhiteSpace(boat.SailNumber)) bits.Add(boat.SailNumber.Trim());
        if (!string.IsNullOrWhiteSpace(boat.Class))      bits.Add(boat.Class.Trim());

        if (bits.Count > 0)
            return string.Join(" · ", bits);

        // The current boat gets no placeholder because its row already shows the boat details
        // link.
        return boat.IsCurrent ? "" : "No details entered yet";
    }

    // --- Actions ------------------------------------------------------------

    /// <summary>One row of the boats list, ready for its card.</summary>
    sealed class BoatRow
    {
        public Guid   Id        { get; set; }
        public string Name      { get; set; } = "";
        public string Detail    { get; set; } = "";
        public string WhoAmI    { get; set; } = "";
        public string DetailsLinkText { get; set; } = "Boat details";
        public bool   HasDetail => Detail.Length > 0;
        public bool   IsCurrent { get; set; }
        public bool   CanSwitch => !IsCurrent;
        public bool   ShowWhoAmI => IsCurrent && WhoAmI.Length > 0;
    }

    async void OnSwitchClicked(object? sender, EventArgs e)
    {
        if (_busy)
            return;

        var row = (sender as Button)?.BindingContext as BoatRow;
        if (row == null)
            return;

        // A running dashboard share is switched off by the switch, so say so
        // before the crew's link stops working.
        var warning = $"All app data will display information for {row.Name}. Your existing data remains saved.";
        // BoatServer is checked at the time of asking; the switch itself is what stops the share.
        if (BoatServer.IsRunning)
            warning += "\n\nSharing the boat dashboard will be switched off, so the link you gave the crew stops working until you turn it back on.";

        if (!await Dialogs.ShowAlert(this,
                $"Switch active boat to {row.Name}?",
                warning,
                "Switch boat", "Cancel"))
            return;

        await RunAsync(() => BoatSwitcher.SwitchToAsync(row.Id), row.Name);
    }

    async void OnDeleteBoatClicked(object? sender, EventArgs e)
    {
        if (_busy)
            return;

        var row = (sender as Button)?.BindingContext as BoatRow;
        if (row == null)
            return;

        var msg = $"Delete {row.Name} from this device? Its crew, races, schedule and snagging list all go with it — " +
                  $"this can't be undone. If this device is the only place that boat's data lives, it's gone for good.";

        // Only the boat's owner can take the boat itself — and with it the
        // boat's online copy — off. Everyone else just removes their copy
        // here, which can never reach the owner or the crew.
        msg += CloudSync.MayTakeDown(row.Id)
            ? "\n\nAs the owner, this also deletes the boat's online copy, so your crew can no longer fetch it."
            : "\n\nThis only removes the boat from this phone and your account. The boat and its online copy stay for the owner and the crew. Only the owner can delete the boat itself.";

        if (!await Dialogs.ShowAlert(this, $"Delete {row.Name}?", msg, "Delete", "Cancel"))
            return;

        // Delete runs synchronously, so it sets and clears _busy itself rather than going through
        // RunAsync, and it never rebuilds the shell: the row's Delete button only shows on a boat
        // that isn't current.
        _busy = true;

        BoatSwitcher.Result result;

        try
        {
            result = BoatSwitcher.DeleteBoat(row.Id);
        }
        catch (Exception ex)
        {
            result = BoatSwitcher.Result.Fail($"{ex.GetType().Name}: {ex.Message}");
        }
        finally
        {
            _busy = false;
        }

        if (!result.Ok)
            await Dialogs.ShowAlert(this, "Couldn't delete", result.Message ?? "The boat wasn't deleted.");

        // Refresh runs on success and on failure alike, so the list always reflects what the
        // switcher still holds.
        Refresh();
    }

    void OnShowAddFormClicked(object? sender, EventArgs e)
    {
        SetAddFormOpen(true);
    }

    void OnCancelAddClicked(object? sender, EventArgs e)
    {
        NewBoatNameEntry.Text = "";
        SetAddFormOpen(false);
    }

    async void OnAddBoatClicked(object? sender, EventArgs e)
    {
        if (_busy)
            return;

        var name = (NewBoatNameEntry.Text ?? "").Trim();

        if (name.Length == 0)
        {
            await Dialogs.ShowAlert(this, "Name needed", "Give the boat a name so you can tell the two apart.");
            return;
        }

        if (!await Dialogs.ShowAlert(this,
                $"Add {name}?",
                "Starts an empty boat and switches to it. The boat you're on now keeps everything it has.",
                "Add", "Cancel"))
            return;

        await RunAsync(() => BoatSwitcher.CreateAndSwitchAsync(name), name);
    }

    void SetAddFormOpen(bool open)
    {
        AddBoatCard.IsVisible   = open;
        // The button only returns when the boats card is showing; while switching is blocked,
        // closing the form leaves nothing to add from.
        AddBoatButton.IsVisible = !open && BoatsCard.IsVisible;
    }

    void OnShowJoinFormClicked(object? sender, EventArgs e)
    {
        SetJoinFormOpen(true);
    }

    void OnCancelJoinClicked(object? sender, EventArgs e)
    {
        InviteCodeEditor.Text = "";
        SetJoinFormOpen(false);
    }

    void SetJoinFormOpen(bool open)
    {
        JoinBoatCard.IsVisible   = open;
        JoinBoatButton.IsVisible = !open && BoatsCard.IsVisible;
    }

    async void OnPasteInviteClicked(object? sender, EventArgs e)
    {
        try
        {
            var text = await Clipboard.Default.GetTextAsync();

            if (string.IsNullOrWhiteSpace(text))
            {
                await Dialogs.ShowAlert(this, "Nothing to paste", "Copy the invite from the message the boat's owner sent you, then tap Paste again.");
                return;
            }

            InviteCodeEditor.Text = text;
        }
        catch (Exception ex)
        {
            await Dialogs.ShowAlert(this, "Couldn't paste", ex.Message);
        }
    }

    /// <summary>
    /// Scan an invite's QR code. The reading lands in the invite box, where
    /// it can be checked before joining.
    /// </summary>
    async void OnScanQrClicked(object? sender, EventArgs e)
    {
        await OpenScannerAsync(joinWhenRead: false);
    }

    async Task OpenScannerAsync(bool joinWhenRead)
    {
        try
        {
            await Navigation.PushAsync(new QrScanPage(text =>
            {
                InviteCodeEditor.Text = text;

                if (joinWhenRead)
                    JoinFromEditorAsync();
            }));
        }
        catch (Exception ex)
        {
            await Dialogs.ShowAlert(this, "Couldn't open the scanner", ex.Message);
        }
    }

    // Whether an invite carries the key that scrambles the sync. This page
    // only needs to know whether there is one, so the parsed key is wiped
    // straight away.
    static bool InviteHasKey(BoatInvite invite)
    {
        // The parsed key bytes are zeroed as soon as their presence is known, so no copy of the
        // sync key outlives this check; only the true/false result leaves.
        var hasKey = LanSeal.TryParseKey(invite.Key, out var keyBytes);
        CryptographicOperations.ZeroMemory(keyBytes);
        return hasKey;
    }

    async void OnJoinBoatClicked(object? sender, EventArgs e)
    {
        await JoinFromEditorAsync();
    }

    async Task JoinFromEditorAsync()
    {
        try
        {
            await JoinFromEditorCoreAsync();
        }
        catch (Exception ex)
        {
            // A join that can't finish must say so, and leave a record in
            // LAST ERROR, rather than escape into the runtime.
            CrashLog.Record("Join a boat", ex);

            // The alert is itself guarded, so a failure to show it can't throw out of an async
            // void handler.
            try { await Dialogs.ShowAlert(this, "Couldn't join", ex.Message); } catch { }
        }
    }

    async Task JoinFromEditorCoreAsync()
    {
        if (_busy)
            return;

        if (!BoatInvite.TryDecode(InviteCodeEditor.Text, out var invite))
        {
            await Dialogs.ShowAlert(this, "That doesn't look like an invite",
                "Paste the whole message the boat's owner sent you — the invite is the long line of letters and numbers starting \"JTB1-\". If it arrived as a QR code, scan it with the camera and copy the code from the page it opens.");
            return;
        }

        var boat = string.IsNullOrWhiteSpace(invite.BoatName) ? "a boat" : invite.BoatName;
        var who  = string.IsNullOrWhiteSpace(invite.CrewName) ? "a crew member" : invite.CrewName;

        var alreadyHere = BoatSwitcher.HoldsBoat(invite.BoatId);

        var msg = alreadyHere
            ? $"You're already on {boat}. This will switch to it and set you as {who} there."
            : $"{boat} will be added to your boats and this device will switch to it. The boat you're on now keeps everything it has — nothing is deleted, and you can switch back.";

        msg += "\n\nJoining happens right now, wherever you are — nothing here needs you to be on the same WiFi as the host phone.";

        if (invite.Admin)
            msg += "\n\nThis invite makes this device an admin for that boat.";

        // A keyless invite can still be joined; only syncing needs the key, so the warning is
        // added without stopping the join.
        if (!InviteHasKey(invite))
            msg += "\n\nThis invite is from an older version of SyneVan, so it can't sync with the boat — everything between your phone and the host phone is now scrambled, and the key to do that comes in the invite. You can join now, but ask whoever runs the boat for a fresh invite before you try to sync.";

        // Where the crew list, schedule and races reach this phone depends on
        // what the invite brought: by default the boat's scrambled online copy
        // (so an invitee who's nowhere near the host phone still gets them);
        // an invite without the online copy falls back to the WiFi address.
        var online = !string.IsNullOrEmpty(invite.CloudId) && !string.IsNullOrEmpty(invite.CloudKey);

        if (online)
            msg += "\n\nThe crew list, schedule and races come from a scrambled online copy that only people with an invite can open, so you get them right after joining, wherever you are, and they stay up to date while you have internet. With no signal you can still sync with the host phone on its WiFi.";
        else if (string.IsNullOrWhiteSpace(invite.ServerUrl))
            msg += alreadyHere
                ? "\n\nThe crew list and schedule will use whatever address this device already had for that boat, once you're actually on the same WiFi as the host phone."
                : "\n\nThe invite doesn't say exactly where the boat's data is served from — once you're on the same WiFi as the host phone, this device will take its best guess at the address, which usually works. If it doesn't, sync again from Settings ▸ Sharing, or ask the owner for the address on their own HOSTING card.";
        else
            msg += "\n\nOnce you're on the same WiFi as the host phone, you'll be offered the crew list and schedule straight away.";

        // Only a new, offline-only join needs the host-sharing reminder: an online copy needs no
        // host phone, and an already-held boat already has its address.
        if (!alreadyHere && !online)
            msg += " Whichever way, the host phone has to be sharing when you sync (on that phone: Settings ▸ Sharing ▸ Start sharing).";

        if (!await Dialogs.ShowAlert(this, $"Join {boat} as {who}?", msg, "Join", "Cancel"))
            return;

        // Taken before the editor is cleared, since the later sync offer words its prompt
        // differently for a guessed address.
        var hadServerUrl = !string.IsNullOrWhiteSpace(invite.ServerUrl);

        // The invite text is cleared and the form closed before the join runs, so a second tap on
        // Join finds nothing to decode.
        InviteCodeEditor.Text = "";
        SetJoinFormOpen(false);

        await RunAsync(() => BoatSwitcher.JoinAsync(invite), boat,
            () => OfferFirstSyncAsync(boat, hadServerUrl));
    }

    /// <summary>
    /// Offers to go and fetch the boat's crew list in that same visit.
    /// Declining (or a failed attempt) still leaves the device joined — the
    /// boat works, it just starts empty until the next Sync now.
    /// </summary>
    async Task OfferFirstSyncAsync(string boat, bool hadServerUrl)
    {
        // The online copy is tried first whenever the newly current boat can use it; the WiFi path
        // is only reached when it can't.
        if (AppSettings.BoatId is Guid bid && CloudSync.CanJoinOnline(bid))
        {
            await GetFromOnlineCopyAsync(boat);
            return;
        }

        // Syncs in either direction are sealed with the invite's key; a
        // keyless (old-format) invite can't open any of them.
        if (!BoatChannel.HasKey)
        {
            await Dialogs.ShowAlert(this, $"Joined {boat}",
                "Your invite is from an older version of SyneVan, so this phone can't scramble what it sends to the boat or read what comes back. Ask whoever runs the boat for a fresh invite, then join again with that one.");
            return;
        }

        if (string.IsNullOrWhiteSpace(AppSettings.BoatServerUrl))
        {
            await Dialogs.ShowAlert(this, $"Joined {boat}",
                "It's on this device now, but there's nothing on it yet. When you're on the same WiFi as the host phone, and it is sharing (on that phone: Settings ▸ Sharing ▸ Start sharing), put the address it shows into Settings ▸ Sharing ▸ Join a boat server and sync.");
            return;
        }

        var msg = hadServerUrl
            ? "Pull the crew list, schedule and races now? You need to be on the same WiFi as the host phone, and it has to be sharing (on that phone: Settings ▸ Sharing ▸ Start sharing)."
            : "This device can take a guess at the boat's address and try pulling the crew list, schedule and races now — worth trying once you're actually on the same WiFi as the host phone, and it is sharing (on that phone: Settings ▸ Sharing ▸ Start sharing).";

        if (DeviceInfo.Platform == DevicePlatform.iOS)
            msg += "\n\nThe first time, your iPhone will ask whether SyneVan may find devices on your WiFi — tap OK.";

        if (!await Dialogs.ShowAlert(this, $"Joined {boat}", msg, "Sync now", "Later"))
            return;

        await GetFromHostPhoneAsync(boat);
    }

    /// <summary>
    /// Joined through the boat's online copy: pull it, no WiFi involved. If
    /// that fails but this phone has the host phone's address and key, it
    /// offers to get the boat from the host phone instead.
    /// </summary>
    async Task GetFromOnlineCopyAsync(string boat)
    {
        var outcome = await CloudSync.PullAsync(force: true);

        if (outcome.Ok)
        {
            await Dialogs.ShowAlert(this, $"Joined {boat}", outcome.Message);
            return;
        }

        // The WiFi address is only a FALLBACK after a failed online pull:
        // it's only reachable on the same network. Only worth offering when
        // it's complete — address AND the key that scrambles everything
        // between these phones.
        if (!string.IsNullOrWhiteSpace(AppSettings.BoatServerUrl) && BoatChannel.HasKey)
        {
            var msg = outcome.Message + "\n\nYou've still joined. Get it from the host phone over the same WiFi instead? It has to be sharing (on that phone: Settings ▸ Sharing ▸ Start sharing).";

            if (DeviceInfo.Platform == DevicePlatform.iOS)
                msg += "\n\nThe first time, your iPhone will ask whether SyneVan may find devices on your WiFi — tap OK.";

            if (await Dialogs.ShowAlert(this, "Couldn't get the boat online", msg, "Try the WiFi", "Later"))
                await GetFromHostPhoneAsync(boat);

            return;
        }

        await Dialogs.ShowAlert(this, $"Joined, but the boat hasn't arrived yet",
            outcome.Message + "\n\nYou've still joined. Try again from Settings ▸ Sharing ▸ Sync now, or open the app when you have internet.");
    }

    async Task GetFromHostPhoneAsync(string boat)
    {
        var url = AppSettings.BoatServerUrl;

        // Both the address and the key are needed; either one missing means a sync can't work, so
        // the person is told how to add the address instead.
        if (string.IsNullOrWhiteSpace(url) || !BoatChannel.HasKey)
        {
            await Dialogs.ShowAlert(this, $"Joined {boat}",
                "This phone hasn't got the host phone's address yet. When you're on the same WiFi as the host phone, and it is sharing (on that phone: Settings ▸ Sharing ▸ Start sharing), put the address it shows into Settings ▸ Sharing ▸ Join a boat server and sync.");
            return;
        }

        if (!await BoatSyncService.SyncAsync(url))
        {
            await Dialogs.ShowAlert(this, $"Nothing pulled yet",
                (BoatSyncService.LastError ?? "Couldn't reach the host phone.") +
                "\n\nYou've still joined — sync again from Settings ▸ Sharing once the host phone is sharing and you're on the same WiFi.");
            return;
        }

        // The sync went through, but the boat may still have turned down the
        // invite this phone joined with: say so.
        var reason = AppSettings.MyClaimRejectedReason;

        if (reason != null)
        {
            await Dialogs.ShowAlert(this, "Joined, but not confirmed",
                $"You're on {boat} now and the crew list has come through — but the boat itself doesn't " +
                $"recognise the invite you used: {reason}\n\nAsk whoever runs {boat} for a fresh invite, then join again with that one.");
            return;
        }

        // A merge warning shows only when nothing went wrong; a silent success needs no dialog.
        var midFlight = BoatMergeService.LastWarning;

        if (midFlight != null)
            await Dialogs.ShowAlert(this, $"Joined {boat}", midFlight);
    }

    // --- Plumbing -------------------------------------------------------------

    async Task RunAsync(Func<Task<BoatSwitcher.Result>> work, string boatName,
                        Func<Task>? afterSuccess = null)
    {
        // _busy blocks every other action (switch, add, delete, join) while the work runs. It is
        // cleared in finally, so a throw from the work still frees the page; the follow-up dialogs
        // and afterSuccess run with it cleared.
        _busy = true;

        BoatSwitcher.Result result;

        try
        {
            // A thrown exception becomes a failed Result carrying the type name and message, so a
            // crash and a refused switch both end in the same "Couldn't switch" dialog and a
            // Refresh.
            result = await work();
        }
        catch (Exception ex)
        {
            result = BoatSwitcher.Result.Fail($"{ex.GetType().Name}: {ex.Message}");
        }
        finally
        {
            _busy = false;
        }

        if (!result.Ok)
        {
            await Dialogs.ShowAlert(this, "Couldn't switch", result.Message ?? "The switch didn't complete.");
            // The list is redrawn after a failure because the work may have got part way, and the
            // current boat and its rows must match what the switcher now holds.
            Refresh();
            return;
        }

        if (result.Message != null)
            await Dialogs.ShowAlert(this, $"Now on {boatName}", result.Message!);

        // afterSuccess runs only once the boat is joined, and before the profile prompt, so a
        // first sync can bring the crew list in before the person is asked to pick their name from
        // it.
        if (afterSuccess != null)
            await afterSuccess();

        // Arriving on a boat is the moment coming up with no profile is most
        // likely, so it is the moment to fix it, while the person is here
        // with the device.
        if (AppSettings.MyCrewId == null)
        {
            if (await Dialogs.ShowAlert(this, $"Who are you on {boatName}?",
                    "This device hasn't been told who you are on this boat yet. Pick your name so your watches, reminders and handover alerts land on the right person.",
                    "Pick now", "Later"))
                await ProfilePicker.PickAsync(this);
        }

        // The shell is rebuilt last, after every dialog, so the pages it recreates see the new
        // boat, the synced data and any profile just picked.
        await AppShell.RebuildForNewBoatAsync(this);
    }
}
