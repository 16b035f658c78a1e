/*
 * A MAUI settings page for one crew member. It lets them pick a watch type, shows their watch
 * pairing id, chosen device, sync state and battery level, and toggles the phone notification and
 * alarm settings. The watch card is repainted when the page appears and whenever BoatServer or
 * WatchSyncBridge raise the events subscribed in OnAppearing and removed in OnDisappearing. The
 * chosen watch type is written to the member and to the crew files only when the page disappears.
 * The watchSyncStartedHere flag lets the card tell a sync started from this page apart from one
 * running elsewhere.
 */
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;


namespace SyneVan;

public partial class MySettingsPage : ContentPage
{
    /// <summary>
    /// The member being edited. Its Id keys the pairing id and the crew-file lookups, and its
    /// WatchType is overwritten from the picker on leaving.
    /// </summary>
    private readonly CrewMember me;

    // True only while THIS page is the one mid-sync.
    private bool watchSyncStartedHere;

    /// <summary>
    /// Set while RefreshPhoneAlertsUi writes the switches, so the Toggled handlers ignore those
    /// programmatic changes instead of saving them back and rearming notifications.
    /// </summary>
    private bool _suppressPhoneAlertsToggle;

    public MySettingsPage(CrewMember member)
	{
		InitializeComponent();
        me = member;
        // Index 1 is "No watch". Any other WatchType, including null, selects index 0, which
        // OnDisappearing then saves as "Garmin".
        WatchTypePicker.SelectedIndex = (me.WatchType == "None") ? 1 : 0;
        RefreshPhoneAlertsUi();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        RefreshWatchCard();
        // Each subscription here is matched by an unsubscription in OnDisappearing, so repeated
        // visits don't stack duplicate handlers.
        BoatServer.WatchReportApplied += OnWatchReportApplied;
        // A sync attempt (from this page or behind the scenes) repaints the
        // outstanding-sync state live.
        WatchSyncBridge.SyncAttempted += OnWatchSyncAttempted;
        // Choosing a watch in Garmin Connect lands back here; repaint the card
        // when the chosen device changes.
        WatchSyncBridge.DeviceChanged += OnWatchDeviceChanged;
    }

    private void OnWatchDeviceChanged()
    {
        // These events can fire off the UI thread, so the repaint is posted to the main thread,
        // and any exception from it is swallowed.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            try { RefreshWatchCard(); } catch { }
        });
    }

    // Refresh the "Watch battery" line the moment a report lands, not just on a fresh
    // page load. MainThread.BeginInvokeOnMainThread because this fires from
    // BoatServer's listener, which isn't the UI thread.
    private void OnWatchReportApplied()
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            try { RefreshWatchCard(); } catch { }
        });
    }

    private void OnWatchSyncAttempted()
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            try { RefreshWatchCard(); } catch { }
        });
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        BoatServer.WatchReportApplied -= OnWatchReportApplied;
        WatchSyncBridge.SyncAttempted -= OnWatchSyncAttempted;
        WatchSyncBridge.DeviceChanged -= OnWatchDeviceChanged;

        // Maps the picker back to a stored value: index 1 gives "None", and any other index gives
        // "Garmin".
        me.WatchType = WatchTypePicker.SelectedIndex == 1 ? "None" : "Garmin";

        // In the known-crew list an existing entry gets only its WatchType updated, while a
        // missing member is appended whole. In the race crew, a member who is present is updated
        // but never added.
        var listed = FileManager.LoadAllKnownCrew();
        var i = listed.FindIndex(c => c.Id == me.Id);
        if (i >= 0) listed[i].WatchType = me.WatchType;
        else listed.Add(me);
        FileManager.SaveAllKnownCrew(listed);

        var race = FileManager.LoadRaceCrew();
        var inRace = race.FirstOrDefault(c => c.Id == me.Id);
        if (inRace != null)
        {
            inRace.WatchType = me.WatchType;
            FileManager.SaveRaceCrew(race);
        }
    }

    // --- "Smart watch setup" card: pairing id, watch choice, sync state and battery ---

    private void RefreshWatchCard()
    {
        // The pairing id is built from this member's Id together with every crew id from both
        // files.
        MyCrewIdLabel.Text = WatchPairingId.Format(me.Id, KnownCrewIds());

        // Only offered where the watch is chosen in Garmin Connect, and not when
        // "No watch" is selected.
        bool showChoose = WatchSyncBridge.CanChooseDevice && WatchTypePicker.SelectedIndex != 1;
        ChooseWatchPanel.IsVisible = showChoose;
        if (showChoose)
        {
            var device = WatchSyncBridge.DeviceSummary;
            ChooseWatchLabel.Text = device == null
                ? "On an iPhone the watch is chosen in Garmin Connect. Tap the button, pick your watch there, and Garmin Connect brings you straight back here. You only need to do this once."
                : $"Watch: {device}.";
            ChooseWatchButton.Text = device == null ? "Choose my Garmin" : "Choose a different watch";
        }

        bool syncing = WatchSyncBridge.IsSyncInProgress;
        WatchSyncButton.IsEnabled = !syncing;
        // True when a sync is running that this page did not start. For a sync started here, the
        // status label already reports progress, so the outstanding line stays hidden. For
        // example, syncing=true with watchSyncStartedHere=false shows "already in progress", while
        // with watchSyncStartedHere=true the line is hidden.
        bool syncingHere = syncing && !watchSyncStartedHere;
        // The outstanding note is shown only when no sync is running, the flag is set, and the
        // watch is not "None".
        bool outstanding = !syncing && AppSettings.WatchSyncOutstanding && !AppSettings.MyWatchIsNone;
        WatchSyncOutstandingLabel.IsVisible = syncingHere || outstanding;
        if (syncingHere)
        {
            // Explains why the sync button is greyed out.
            WatchSyncOutstandingLabel.Text = "A sync is already in progress…";
        }
        else if (outstanding)
        {
            var reason = AppSettings.WatchSyncOutstandingReason;
            // An empty reason falls back to a generic explanation.
            WatchSyncOutstandingLabel.Text = reason.Length > 0
                ? $"Sync outstanding — {reason}."
                : "Sync outstanding — the watch hasn't picked up the last change yet.";
        }

        var battery = AppSettings.WatchBatteryPercent;
        var batteryReportedAt = AppSettings.WatchBatteryReportedAt;
        // The battery line is hidden until a report exists. The age suffix is added only when a
        // report time is known.
        bool showBattery = battery != null;
        WatchBatteryLabel.IsVisible = showBattery;
        if (showBattery)
        {
            WatchBatteryLabel.Text = batteryReportedAt == null
                ? $"Watch battery: {battery.Value:0}%"
                : $"Watch battery: {battery.Value:0}% ({SettingsDevicePage.FormatSyncAge(DateTime.Now - batteryReportedAt.Value, batteryReportedAt.Value)})";
        }
    }

    private async void OnChooseWatchClicked(object? sender, EventArgs e)
    {
        try
        {
            // Disabling the button prevents overlapping calls, and the finally block re-enables it
            // even after an exception.
            ChooseWatchButton.IsEnabled = false;
            // A null result means success. Any other value is a message shown to the user.
            string? failure = await WatchSyncBridge.ChooseDeviceAsync();
            if (failure != null)
                await Dialogs.ShowAlert(this, "Couldn't open Garmin Connect", failure, "OK");
        }
        catch (Exception ex) { CrashLog.Record("Choose my Garmin", ex); }
        finally { ChooseWatchButton.IsEnabled = true; }
    }

    private async void OnCopyMyCrewIdClicked(object? sender, EventArgs e)
    {
        await Clipboard.Default.SetTextAsync(WatchPairingId.Format(me.Id, KnownCrewIds()));
        await Dialogs.ShowAlert(this, "Copied", "Watch pairing id copied to the clipboard.", "OK");
    }

    /// <summary>
    /// Race crew ids come first, then known crew ids. Distinct drops repeats, keeping the first
    /// occurrence.
    /// </summary>
    private static List<Guid> KnownCrewIds()
        => FileManager.LoadRaceCrew()
            .Concat(FileManager.LoadAllKnownCrew())
            .Select(c => c.Id)
            .Distinct()
            .ToList();

    private async void OnSyncToWatchClicked(object? sender, EventArgs e)
    {
        // When a sync is already running, this only updates the status label and returns without
        // starting another.
        if (WatchSyncBridge.IsSyncInProgress)
        {
            WatchSyncStatusLabel.IsVisible = true;
            WatchSyncStatusLabel.Text = "A sync is already in progress…";
            return;
        }

        WatchSyncButton.IsEnabled = false;
        WatchSyncStatusLabel.IsVisible = true;
        WatchSyncStatusLabel.Text = "Syncing…";
        // Set before the await, so repaints triggered during this sync don't show the "already in
        // progress" line.
        watchSyncStartedHere = true;
        try
        {
            var (result, shifts) = await WatchSyncBridge.ResyncAsync();
            // There are three outcomes. Ok shows the time and shift count. Not Ok but Supported
            // shows the message, or "no device responded". Unsupported shows the message, or the
            // no-Garmin-link text.
            WatchSyncStatusLabel.Text = result.Ok
                ? $"Sent to the watch {TimeFormat.Short(DateTime.Now)} — {shifts} shifts."
                : result.Supported
                    ? "Couldn't reach the watch — " + (result.Message ?? "no device responded") + "."
                    : result.Message ?? "No Garmin link on this device.";
        }
        catch (Exception ex)
        {
            WatchSyncStatusLabel.Text = "Couldn't reach the watch — " + ex.Message;
        }
        finally
        {
            // Cleared in finally so the flag cannot stay true after a failure or exception.
            watchSyncStartedHere = false;
            WatchSyncButton.IsEnabled = true;
            // The outstanding note belongs to a sync that's accepted but not yet
            // confirmed received — repaint it now.
            RefreshWatchCard();
        }
    }

    private void RefreshPhoneAlertsUi()
    {
        _suppressPhoneAlertsToggle = true;
        NotificationsSwitch.IsToggled = AppSettings.NotificationsEnabled;
        PhoneAlarmsSwitch.IsToggled = AppSettings.PhoneAlarmsEnabled;
        _suppressPhoneAlertsToggle = false;
    }

    private void OnNotificationsToggled(object? sender, ToggledEventArgs e)
    {
        if (_suppressPhoneAlertsToggle) return;
        AppSettings.NotificationsEnabled = e.Value;
        // The setting is stored before the rearm call, and that call is not awaited here.
        WatchNotifications.RearmFromDiskAsync();
    }

    private void OnPhoneAlarmsToggled(object? sender, ToggledEventArgs e)
    {
        if (_suppressPhoneAlertsToggle) return;
        AppSettings.PhoneAlarmsEnabled = e.Value;
        WatchNotifications.RearmFromDiskAsync();
    }
}
