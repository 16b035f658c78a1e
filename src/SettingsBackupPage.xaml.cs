using Microsoft.Maui.Storage;
using System.Text.Json;
using System.Collections.Generic;
using Microsoft.Maui.ApplicationModel.DataTransfer;

namespace SyneVan;

public partial class SettingsBackupPage : ContentPage
{
	public SettingsBackupPage()
	{
		InitializeComponent();
	}

    protected override void OnAppearing()
    {
        base.OnAppearing();
        RefreshDeviceUi();
        PersonRecordLabel.Text = PersonStore.Describe();
        DeviceWords.ApplyTo(this);
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
    }

    private void RefreshDeviceUi()
    {
        // Only devices that can share the boat's state get the button.
        ShareStateButton.IsVisible = Capabilities.CanShareBoatState;

        var last = AutoBackup.LastOutcome;
        // An empty outcome means there has been no auto-backup yet to report, and the label stays
        // hidden.
        AutoBackupStatusLabel.IsVisible = last.Length > 0;
        AutoBackupStatusLabel.Text = "Last auto-backup: " + last;

        // The folder picker and its setup note are never shown.
        BackupFolderButton.IsVisible = false;
        BackupFolderCleanupHintLabel.IsVisible = false;
    }

    // Share boat state — writes the JSON to cache + opens the system Share sheet.
    // Useful for migration, testing, or generally cloning a boat to another
    // device; no files-folder picker involved, no setup hint to worry about.
    private async void OnShareBoatStateClicked(object sender, EventArgs e)
    {
        try
        {
            var (name, json) = BuildStateFile();

            // Earlier exports in the cache are stale now — delete them before
            // the new one's written and before the share sheet opens.
            ShareCopies.DeleteBoatAndDataFiles();
            // The file goes in the cache directory only after older exports are deleted, so a
            // same-minute name can be written fresh.
            var path = Path.Combine(FileSystem.CacheDirectory, name);
            await File.WriteAllTextAsync(path, json);

            // The share sheet gets a path to the file, so the file has to be fully written before
            // this call.
            await Share.Default.RequestAsync(new ShareFileRequest
            {
                Title = "SyneVan boat state",
                File = new ShareFile(path),
            });
        }
        catch (Exception ex)
        {
            await Dialogs.ShowAlert(this, "Couldn't share", ex.Message, "OK");
        }
    }

    // "Backup folder" — no folder is picked; the button stays hidden.
    private async void OnChooseBackupFolderClicked(object sender, EventArgs e)
    {
        await Task.CompletedTask;
    }

    // Json for the current boat, named with the boat's slugified name and a date stamp.
    private static (string Name, string Json) BuildStateFile()
    {
        var json = BoatStateExport.BuildJson(false);
        // The stamp only goes down to the minute, so two exports in the same minute get the same
        // name.
        var when = DateTime.Now.ToString("yyyyMMdd-HHmm");
        var slug = SanitiseFileName(AppSettings.BoatName);
        // Leaving the slug out avoids a double hyphen. For example, boat "Blue Moon" gives
        // "synevan-state-blue-moon-" plus the 13-character local stamp (yyyyMMdd-HHmm) and
        // ".json".
        var name = string.IsNullOrEmpty(slug) ? $"synevan-state-{when}.json" : $"synevan-state-{slug}-{when}.json";
        return (name, json);
    }

    // Replace anything that isn't legal in a filename, then lower-case and hyphenate spaces.
    private static string SanitiseFileName(string s)
    {
        // A null, empty or all-space name gives "", and callers then leave the slug out of the
        // file name.
        if (string.IsNullOrWhiteSpace(s)) return "";
        var invalid = Path.GetInvalidFileNameChars();
        // Each character that is not allowed in a file name becomes a hyphen before trimming and
        // lowering. For example, " Sea Dog/2 " becomes "sea-dog-2", because "/" and the inner
        // space both turn into hyphens.
        var cleaned = new string(s.Select(c => Array.IndexOf(invalid, c) < 0 ? c : '-').ToArray());
        return cleaned.Trim().ToLowerInvariant().Replace(' ', '-');
    }


    // Import boat state from a picked JSON file and reload the home page.
    private async void OnImportBoatStateClicked(object sender, EventArgs e)
    {
        try
        {
            // Android and Apple accept plain-text and generic data types as well, because shared
            // JSON files often arrive under those types. WinUI filters by extension only.
            var fileTypes = new FilePickerFileType(new Dictionary<DevicePlatform, IEnumerable<string>>()
            {
                { DevicePlatform.Android,      new[] { "application/json", "text/json", "text/plain", "application/octet-stream" } },
                { DevicePlatform.iOS,          new[] { "public.json", "public.plain-text", "public.data" } },
                { DevicePlatform.MacCatalyst,  new[] { "public.json", "public.plain-text", "public.data" } },
                { DevicePlatform.WinUI,        new[] { ".json" } },
            });

            var picked = await FilePicker.Default.PickAsync(new PickOptions
            {
                PickerTitle = "Pick a SyneVan boat-state file (.json)",
                FileTypes = fileTypes,
            });
            // A null result means the picker was cancelled, and nothing has been read or changed.
            if (picked == null) return;

            await using var stream = await picked.OpenReadAsync();
            using var reader = new StreamReader(stream);
            var json = await reader.ReadToEndAsync();

            // The first pass is not forced. For a file from another boat it returns an error with
            // wasOtherBoat set, and the user is asked before the forced pass below writes
            // anything.
            var error = BoatStateExport.ApplyJson(json, false, out var wasOtherBoat, out _);
            var addedAsNewBoat = false;
            var boatLabel = "Your boat";

            // A file that's really another boat's gets two choices, asked before
            // anything is written. "Add as a new boat" starts a fresh boat from
            // the file and switches here — the way back to the old one is
            // Crew ▸ My boats, and nothing gets deleted. "Replace this boat"
            // writes the file over the boat on this device.
            if (error != null && wasOtherBoat)
            {
                // "Your boat" if the file somehow has no name to give — so the two
                // offered actions can never both end up reading "Add this as a new
                // boat", which is what a blank name used to produce.
                BoatStateExport.TryPeekBoat(json, out var peekedId, out var incomingName);
                boatLabel = string.IsNullOrWhiteSpace(incomingName) ? "Your boat" : incomingName.Trim();

                // A boat this device already holds is refused with the engine's own message.
                if (peekedId != Guid.Empty && BoatSwitcher.HoldsBoat(peekedId))
                {
                    await Dialogs.ShowAlert(this, "Different boat", error, "OK");
                    return;
                }

                var choice = await Dialogs.ShowSheet(
                    this,
                    $"{boatLabel} is a different boat — what should happen to it?",
                    "Cancel",
                    null,
                    "Add as a new boat",
                    "Replace this boat");
                // A null or empty choice means the sheet was dismissed, and that counts the same
                // as Cancel.
                if (string.IsNullOrEmpty(choice) || choice == "Cancel") return;

                if (choice == "Add as a new boat")
                {
                    if (!await Dialogs.ShowAlert(this,
                        $"Add {boatLabel} as a new boat?",
                        "Starts a new boat with everything from this file — crew, schedule, races and settings — and switches this device to it. The boat you're on now keeps everything it has; nothing is deleted, and you can switch back any time from Crew ▸ My boats.",
                        "Add",
                        "Cancel"))
                        return;

                    // This takes the file's raw name, which may be blank, while the dialogs use
                    // boatLabel. On failure it returns before the forced apply, so the file is
                    // never written over the open boat.
                    var made = await BoatSwitcher.CreateAndSwitchAsync(incomingName);
                    if (!made.Ok)
                    {
                        await Dialogs.ShowAlert(this, "Couldn't add boat", made.Message ?? "Something went wrong.", "OK");
                        return;
                    }
                    addedAsNewBoat = true;
                }
                else
                {
                    // Replace this boat — the engine's own sentence says what's
                    // about to happen before anything is overwritten.
                    if (!await Dialogs.ShowAlert(this, "Replace this boat?", error + "\n\nImport it anyway?", "Replace", "Cancel"))
                        return;
                }

                // This is the forced pass, reached only after the user picked Add or Replace and
                // confirmed. After "Add", it applies the file to the boat just created and
                // switched to, not to the one that was open.
                error = BoatStateExport.ApplyJson(json, true, out _, out _);
            }

            // This covers a first-pass error that was not about another boat, and a forced pass
            // that still failed. Either way the user sees the import-failed alert and the page
            // stops here.
            if (error != null)
            {
                await Dialogs.ShowAlert(this, "Import failed", error, "OK");
                return;
            }

            // The crew ids are read again from the same JSON, and the text this returns goes
            // straight after the done message.
            var repair = CrewIdentity.RepairAfterImport(
                BoatStateExport.PeekCrewIds(json));

            await Dialogs.ShowAlert(this,
                addedAsNewBoat ? "Added as a new boat" : "Imported",
                (addedAsNewBoat
                    ? $"{boatLabel} is now the open boat on this device."
                    : "Boat file applied — everything is restored.") + repair,
                "OK");

            // Refresh the controls for the boat that's now open.
            RefreshDeviceUi();

            // A device with no profile on the imported boat picks one now.
            if (!AppSettings.MyCrewId.HasValue)
            {
                // The UI is refreshed again afterwards because picking a profile can change what
                // this page shows.
                await ProfilePicker.PickAsync(this);
                RefreshDeviceUi();
            }

            // Signed in, save the imported boat to the account in the background;
            // a failure goes to the crash log.
            if (AccountService.SignedIn)
                _ = Task.Run(async () => { try { await AccountService.RunIfDueAsync(force: true); }
                                           catch (Exception ex) { CrashLog.Record("Account (saving an imported boat)", ex); } });

            // This runs last, after every dialog and the profile pick, because pages built before
            // the switch still show the boat that was left.
            if (addedAsNewBoat)
                // Everything built before the switch describes the boat that was
                // just left — rebuild the page stack for the new one.
                await AppShell.RebuildForNewBoatAsync(this);
        }
        catch (Exception ex)
        {
            await Dialogs.ShowAlert(this, "Import failed", ex.Message, "OK");
        }
    }

    // ----- CLEAR ALL DATA ----------------------------------------------------
    // Factory reset: every boat this device holds, every crew list, preference
    // and profile go, and the app is back in the state it was in on its first
    // day. The warning says what stays online and, when signed in, the account
    // gets a save first.
    private async void OnClearAppDataClicked(object sender, EventArgs e)
    {
        var msg = "Wipes everything SyneVan holds on this device — every boat you've added or joined, all their crew, races, schedule and settings, plus this device's own profile. It puts the app back exactly how it was on day one. Nothing online is touched: your boats' online copies stay as they are for everyone else on them.";
        // Only mention the dashboard stopping when it's actually running.
        if (BoatServer.IsRunning)
            msg += "\n\nSharing the boat dashboard will stop, so the link you gave the crew stops working.";

        if (AccountService.HasAccount)
        {
            // Signed in, the account survives the wipe.
            msg += "\n\nYour SyneVan account stays as it is. Sign in again afterwards to get your own details and your boats back. Delete the account itself in Settings ▸ Account.";
        }
        else
        {
            msg += "\n\nThere's no undo, so save a backup of anything you want to keep first.";
        }

        // Boats deleted earlier whose online copies haven't been removed yet
        // stay online after the wipe.
        var pendingDelete = CloudSync.PendingDeleteCount;
        // With a count of 1 the sentence is singular; above 1 it names the count. Zero adds
        // nothing.
        if (pendingDelete > 0)
            msg += "\n\n" + (pendingDelete == 1
                ? "A boat you deleted earlier still has its"
                : $"{pendingDelete} boats you deleted earlier still have their")
                + " online copy waiting to be removed. Clearing now leaves it online; open SyneVan with internet first to finish that.";

        if (!await Dialogs.ShowAlert(this, "Clear all app data?", msg, "Clear everything", "Cancel")) return;

        // Signed in, save to the account first — unless the open data belongs to
        // another account. If the save fails, ask before clearing anyway.
        if (AccountService.SignedIn && !AccountService.HoldsAnotherAccountsData)
        {
            var save = await AccountService.RunIfDueAsync(force: true);
            // Choosing "Don't clear yet" leaves everything as it was. Only the page controls are
            // refreshed before returning.
            if (!save.Ok && !await Dialogs.ShowAlert(this,
                "Not saved to your account",
                "Your boats and details couldn't be saved to your account just now. " + save.Message
                    + "\n\nIf you clear this device now, anything you changed since the last save won't come back when you sign in.",
                "Clear anyway",
                "Don't clear yet"))
            { RefreshDeviceUi(); return; }
        }

        // The result message is shown as it is. A null message on failure falls back to a generic
        // sentence.
        var r = FactoryReset.Run();
        await Dialogs.ShowAlert(this, r.Ok ? "Cleared" : "Not fully cleared",
            r.Ok ? "This device now has no boats, no crew and no settings of its own. Close SyneVan and reopen it to start completely fresh — any screens already open elsewhere may still show what was there until then."
                 : r.Message ?? "Something went wrong.", "OK");
        RefreshDeviceUi();
    }

    // ----- EXPORT / IMPORT MY OWN DATA --------------------------------------
    // A crew member's own personal bundle — availability, profile, CV, watch
    // patterns, reminders, diary — for backup or restoring onto a new device
    // without nuking the boat state. Lives here on the Backup and Restore page
    // beside the other data-movement tools rather than on the crew profile page.

    private static CrewMember FindMe()
    {
        var myId = AppSettings.MyCrewId;
        // This is null when the device has no profile id, or when no known crew member has that
        // id.
        return myId == null ? null : FileManager.LoadAllKnownCrew().FirstOrDefault(c => c.Id == myId);
    }

    // The profile this device is currently on — the crew member to export, or
    // the one a picked file belongs to. With no profile found, the user picks
    // one rather than hitting a dead end.
    private async Task<CrewMember> ResolveMeAsync()
    {
        var me = FindMe();
        if (me != null) return me;
        await ProfilePicker.PickAsync(this);
        // This can still be null if the picker was dismissed, and callers then stop without a
        // message.
        return FindMe();
    }

    private async void OnExportMyDataClicked(object sender, EventArgs e)
    {
        try
        {
            var me = await ResolveMeAsync();
            if (me == null) return;

            var json = CrewDataExport.BuildJson(out var error);
            // A null result means there is nothing to export. The error text may also be null, so
            // a default message is used.
            if (json == null) { await Dialogs.ShowAlert(this, "Nothing to export", error ?? "Nothing to export.", "OK"); return; }

            var when = DateTime.Now.ToString("yyyyMMdd-HHmm");
            var slug = SanitiseFileName(me.DisplayName);
            // The name follows the boat-file pattern but with a "crew" prefix, so both kinds can
            // sit in the cache side by side.
            var name = string.IsNullOrEmpty(slug) ? $"synevan-crew-{when}.json" : $"synevan-crew-{slug}-{when}.json";

            // Earlier exports in the cache are stale now — delete them before
            // this one is written.
            ShareCopies.DeleteBoatAndDataFiles();

            var path = Path.Combine(FileSystem.CacheDirectory, name);
            await File.WriteAllTextAsync(path, json);

            await Share.Default.RequestAsync(new ShareFileRequest
            {
                Title = "SyneVan crew backup",
                File = new ShareFile(path),
            });
        }
        catch (Exception ex)
        {
            await Dialogs.ShowAlert(this, "Couldn't share", ex.Message, "OK");
        }
    }

    private async void OnImportMyDataClicked(object sender, EventArgs e)
    {
        try
        {
            var me = await ResolveMeAsync();
            if (me == null) return;

            var fileTypes = new FilePickerFileType(new Dictionary<DevicePlatform, IEnumerable<string>>()
            {
                { DevicePlatform.Android,      new[] { "application/json", "text/json", "text/plain", "application/octet-stream" } },
                { DevicePlatform.iOS,          new[] { "public.json", "public.plain-text", "public.data" } },
                { DevicePlatform.MacCatalyst,  new[] { "public.json", "public.plain-text", "public.data" } },
                { DevicePlatform.WinUI,        new[] { ".json" } },
            });

            var picked = await FilePicker.Default.PickAsync(new PickOptions
            {
                PickerTitle = "Pick a SyneVan crew-data file (.json)",
                FileTypes = fileTypes,
            });
            if (picked == null) return;

            await using var stream = await picked.OpenReadAsync();
            using var reader = new StreamReader(stream);
            var json = await reader.ReadToEndAsync();

            var plan = CrewDataExport.Plan(json, out var planError);
            // A null plan means the file could not be read as crew data, and nothing has been
            // applied yet.
            if (plan == null) { await Dialogs.ShowAlert(this, "Import failed", planError ?? "Couldn't read that file.", "OK"); return; }

            // A name mismatch needs explicit consent, and Cancel leaves the record untouched.
            if (plan.NamesDiffer
                && !await Dialogs.ShowAlert(this, "Not your name",
                    $"This file holds {plan.FileName}'s data, but you're {plan.MyName} on this boat. " + "Import it onto your own record anyway?",
                    "Import anyway", "Cancel"))
                return;

            var error = CrewDataExport.Apply(plan);
            if (error != null) { await Dialogs.ShowAlert(this, "Import failed", error, "OK"); return; }

            await Dialogs.ShowAlert(this, "Imported", "Your availability, Sailing CV, personal details, reminders, preparation list, diary and watch patterns are restored." + ImportedIdentityNote(plan, me), "OK");
        }
        catch (Exception ex)
        {
            await Dialogs.ShowAlert(this, "Import failed", ex.Message, "OK");
        }
    }

    // A line added to the done message saying where the imported data landed.
    private string ImportedIdentityNote(CrewDataExport.ImportPlan plan, CrewMember me)
    {
        switch (plan.Landing)
        {
            case CrewDataExport.ImportLanding.OntoMe:
                // The data lands on my record, but the note appears only when the file's crew id
                // differs from the record it went onto.
                if (plan.Dto.CrewId != plan.TargetId)
                    return "\n\nThe file came from another boat, or an older copy of this one, so it was put onto your record here — you're still " + me.DisplayName + " on this boat, and nothing about who runs the boat has changed.";
                return "";
            case CrewDataExport.ImportLanding.AdoptFileRow:
                // After adopting the file's row, the note appears only if the device's profile id
                // no longer matches the one resolved before import. Otherwise this case falls
                // through to the empty result.
                if (AppSettings.MyCrewId != me.Id)
                    return "\n\nThis boat had two copies of you on it, and this device was on the one the boat doesn't recognise. It's on the one the boat has as its owner or an admin now.";
                break;
            case CrewDataExport.ImportLanding.AdoptNameMatch:
            case CrewDataExport.ImportLanding.NewRow:
                // Both landings can change which row this device is on, so the note names the
                // person from the file.
                return "\n\nThis device is " + plan.FileName + " on this boat now.";
        }
        return "";
    }
}
