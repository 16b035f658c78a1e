namespace SyneVan;

public partial class CrewPickerPage : ContentPage
{
    /// <summary>
    /// Rebuilds the pick grid for the chosen letter first, then restyles every entry in alphaChips
    /// so that only the chip whose letter matches is bold and aqua; all others go back to normal
    /// weight in off-white.
    /// </summary>
    void ApplyPickLetter(string letter)
    {
        LayoutPickGrid(letter);

        var aqua = ResourceColor("BrandAqua");
        var white = ResourceColor("BrandOffWhite");
        foreach (var (chip, chipLetter) in alphaChips)
        {
            bool active = chipLetter == letter;
            chip.FontAttributes = active ? FontAttributes.Bold : FontAttributes.None;
            chip.TextColor = active ? aqua : white;
        }
    }

    /// <summary>
    /// Falls back to white when there is no current application, the key is missing, or the
    /// resource under that key isn't a Color, so a missing theme entry never throws.
    /// </summary>
    static Color ResourceColor(string key)
        => Application.Current?.Resources.TryGetValue(key, out var v) == true && v is Color c
            ? c
            : Colors.White;

    void OnPickCheckChanged(object? sender, CheckedChangedEventArgs e) => UpdateAvailableCrewButtonText();

    void UpdateAvailableCrewButtonText()
    {
        // An empty pick list gets its own text, so the button never reads as if crew could be
        // picked when there is none.
        if (pickRows.Count == 0) { AvailableCrewButton.Text = "No crew to add"; return; }
        // Counts the ticked rows on every change; for example, five rows with two ticked give "2
        // selected", and none ticked gives the prompt text.
        int n = pickRows.Count(r => r.check.IsChecked);
        AvailableCrewButton.Text = n == 0 ? "Pick crew to add…" : $"{n} selected";
    }

    void UpdateWhatsAppHint()
    {
        // Reads the saved config each time rather than caching it, so a link saved elsewhere is
        // shown on the next call.
        var cfg = WatchSystemConfig.LoadFromPreferences();
        WhatsAppAdminSection.IsVisible = Capabilities.CanEditCrewChatLinks;
        WhatsAppLinkEntry.Text = cfg.WhatsAppGroupLink;
        WhatsAppButton.Text = "Open WhatsApp group";
        // With a blank or whitespace link the open button is hidden; the admin section is shown
        // only when the capability allows editing.
        WhatsAppButton.IsVisible = !string.IsNullOrWhiteSpace(cfg.WhatsAppGroupLink);
    }

    // Saves the trimmed link only when it actually changed.
    void OnWhatsAppLinkCommitted(object? sender, EventArgs e)
    {
        // A null entry text becomes an empty string, so clearing the box saves an empty link and
        // hides the open button.
        var trimmed = WhatsAppLinkEntry.Text?.Trim() ?? "";
        var config = WatchSystemConfig.LoadFromPreferences();
        // The comparison is exact and case-sensitive, so changing only the letter case still
        // counts as a change and is saved.
        if (config.WhatsAppGroupLink == trimmed) return;
        config.WhatsAppGroupLink = trimmed;
        WatchSystemConfig.SaveToPreferences(config, true);
        WhatsAppButton.Text = "Open WhatsApp group";
        WhatsAppButton.IsVisible = !string.IsNullOrWhiteSpace(trimmed);
    }

    void OnAvailableCrewButtonClicked(object? sender, EventArgs e)
        => AvailableCrewPanel.IsVisible = !AvailableCrewPanel.IsVisible;

    void OnAddSelectedClicked(object? sender, EventArgs e)
    {
        // The members are taken from the ticked rows before anything is changed, and nothing
        // happens when no row is ticked.
        var chosen = pickRows.Where(r => r.check.IsChecked).Select(r => r.member).ToList();
        if (chosen.Count == 0) return;

        // Unhook the pick rows first; one sort, one save, at the end.
        foreach (var r in pickRows) r.check.CheckedChanged -= OnPickCheckChanged;

        // While bulkAdding is set, OnInWatchChanged and OnPositionChanged return at once, so
        // adding rows doesn't trigger per-row directory writes or saves; the finally block clears
        // the flag even if sorting throws.
        bulkAdding = true;
        try
        {
            foreach (var m in chosen)
                selectedViewModels.Add(new RaceCrewViewModel { Member = m, IsSick = false });
            SortSelected();
        }
        finally { bulkAdding = false; }

        // The save runs only after the flag is cleared and the list is sorted, then the panel
        // closes and RefreshLists is called last.
        PersistRaceCrew();
        AvailableCrewPanel.IsVisible = false;
        RefreshLists();
    }

    void OnRemoveClicked(object? sender, EventArgs e)
    {
        // The row is found through the button's binding context; a sender that is not a button
        // bound to a RaceCrewViewModel is ignored.
        if ((sender as Button)?.BindingContext is not RaceCrewViewModel vm) return;
        selectedViewModels.Remove(vm);
        PersistRaceCrew();
        RefreshLists();
    }

    void OnInWatchChanged(object? sender, CheckedChangedEventArgs e)
    {
        if (bulkAdding) return;
        // Write the tick to the directory straight away; the re-sort and race-crew save
        // are deferred to the dispatcher, since the row may leave the visible list.
        try
        {
            if ((sender as CheckBox)?.BindingContext is not RaceCrewViewModel vm) return;
            // InWatchActedOn records the last value handled, so an event repeating that value
            // returns here without writing to the directory again.
            if (e.Value == vm.InWatchActedOn) return;
            vm.InWatchActedOn = e.Value;
            vm.Member.InWatch = e.Value;
            PersistMemberToDirectory(vm.Member);
            // Dispatch queues the work to run after this handler returns, and its exceptions are
            // logged separately from those of the tick itself.
            Dispatcher.Dispatch(() =>
            {
                try { SortSelected(); PersistRaceCrew(); UpdateCrewCount(); }
                catch (Exception ex) { CrashLog.Record("Race crew: re-sorting after an In watch tick", ex); }
            });
        }
        catch (Exception ex) { CrashLog.Record("Race crew: In watch tick", ex); }
    }

    void OnPositionChanged(object? sender, EventArgs e)
    {
        if (bulkAdding) return;
        // The member is updated only when the picker is bound to a RaceCrewViewModel and its
        // selected item is a string; otherwise the race crew is still saved and both warnings are
        // recomputed.
        if (sender is Picker { BindingContext: RaceCrewViewModel vm, SelectedItem: string value })
        {
            vm.Member.StartingPosition = value;
            PersistMemberToDirectory(vm.Member);
        }
        PersistRaceCrew();
        UpdateDuplicatePositionWarning();
        UpdateMissingPositionWarning();
    }

    // A change made here reaches the all-crew directory too, so re-picking this member
    // in a later race keeps the starting position / In watch state.
    void PersistMemberToDirectory(CrewMember member)
    {
        // The whole directory is loaded and saved on each call and matched by Id; a known member
        // gets only InWatch and StartingPosition copied, while an unknown one is appended whole.
        var all = FileManager.LoadAllKnownCrew();
        var dirIndex = all.FindIndex(m => m.Id == member.Id);
        if (dirIndex >= 0)
        {
            all[dirIndex].InWatch = member.InWatch;
            all[dirIndex].StartingPosition = member.StartingPosition;
        }
        else
        {
            all.Add(member);
        }
        FileManager.SaveAllKnownCrew(all);

        // The in-memory allCrew list also gains the member when its Id is not already there,
        // keeping it in step with the saved directory.
        if (allCrew.FindIndex(m => m.Id == member.Id) < 0) allCrew.Add(member);
    }

    async void OnEditIdDocsClicked(object? sender, EventArgs e)
    {
        if ((sender as Button)?.BindingContext is not RaceCrewViewModel vm) return;
        await Navigation.PushAsync(new CrewDetailsPage(vm.Member));
    }

    async void OnOpenWhatsAppClicked(object? sender, EventArgs e)
    {
        var link = WatchSystemConfig.LoadFromPreferences().WhatsAppGroupLink;
        Uri? uri;
        // A blank link falls back to the WhatsApp web address; a link that does not parse as an
        // absolute URI shows an alert and nothing is launched.
        if (string.IsNullOrWhiteSpace(link))
        {
            uri = new Uri("https://web.whatsapp.com");
        }
        else if (!Uri.TryCreate(link, UriKind.Absolute, out uri))
        {
            await Dialogs.ShowAlert(this, "Bad link", "WhatsApp group link is invalid.");
            return;
        }

        try
        {
            await Launcher.Default.OpenAsync(uri);
        }
        catch (Exception ex)
        {
            // A launch failure is shown to the user with the exception's message instead of being
            // logged.
            await Dialogs.ShowAlert(this, "Couldn't open", ex.Message);
        }
    }

    async void OnOpenManifestClicked(object? sender, EventArgs e)
    {
        try
        {
            // Without the manifest capability the tap does nothing, and the page is not opened.
            if (!Capabilities.CanSeeCrewManifest) return;
            await Navigation.PushAsync(new CrewManifestPage());
        }
        catch (Exception ex) { CrashLog.Record("Open crew manifest", ex); }
    }

    async void OnShareStartingRolesClicked(object? sender, EventArgs e)
    {
        try
        {
            // The shared text is rebuilt from the saved race crew, not from the rows on screen.
            await Share.Default.RequestAsync(new ShareTextRequest { Title = "Starting roles", Text = BuildStartingRolesText() });
        }
        catch (Exception ex) { await Dialogs.ShowAlert(this, "Couldn't share", ex.Message); }
    }

    /// <summary>The race crew listed out with each one's starting role.</summary>
    static string BuildStartingRolesText()
    {
        var raceCrew = FileManager.LoadRaceCrew();
        // Names come from the disambiguated map keyed by Id; a member missing from the map falls
        // back to its plain Name.
        var names = CrewNames.Disambiguate(raceCrew);
        string name(CrewMember m) => names.TryGetValue(m.Id, out var s) ? s : m.Name;
        var raceName = WatchSystemConfig.LoadFromPreferences().RaceName;
        var sb = new System.Text.StringBuilder();
        sb.Append("Starting roles");
        // The race name is added to the heading only when it is set, giving for example "Starting
        // roles Fastnet" and otherwise just "Starting roles".
        if (!string.IsNullOrWhiteSpace(raceName)) sb.Append(' ').Append(raceName);
        sb.AppendLine();
        // Members are sorted by the rank of their PositionOrDash value, then by display name
        // ignoring case, and each one becomes a line of the form "name : position".
        foreach (var m in raceCrew.OrderBy(c => CrewPickerPage.StartingPositionRank(CrewPickerPage.PositionOrDash(c)))
                     .ThenBy(name, StringComparer.OrdinalIgnoreCase))
            sb.Append(name(m)).Append(" : ").AppendLine(CrewPickerPage.PositionOrDash(m));
        return sb.ToString();
    }

    async void OnGenerateClicked(object? sender, EventArgs e)
    {
        // An existing schedule is left as it is; only the button is refreshed.
        try
        {
            // A saved schedule with any shifts stops generation here, so it is never overwritten
            // from this button.
            if (FileManager.LoadSchedule().Count > 0)
            {
                UpdateScheduleButton();
                return;
            }
            await GenerateScheduleAsync();
        }
        catch (Exception ex)
        {
            CrashLog.Record("Generate schedule (Race crew)", ex);
            await Dialogs.ShowAlert(this, "Couldn't generate", ex.Message);
        }
    }

    async Task GenerateScheduleAsync()
    {
        var crew = FileManager.LoadRaceCrew();
        if (crew.Count == 0) { await Dialogs.ShowAlert(this, "No crew", "Add race crew first."); return; }

        var config = WatchSystemConfig.LoadFromPreferences();
        // A null result means the saved system code matched no watch system, so the user is sent
        // to Watch Setup with the current crew.
        var chosen = await WatchSystems.FindAsync(config.SelectedSystemCode);
        if (chosen == null)
        {
            await Dialogs.ShowAlert(this, "No watch system",
                "Pick a watch system before generating a schedule. Taking you to Watch Setup to choose one.");
            await Navigation.PushAsync(new WatchSetupPage(crew));
            return;
        }
        // A roster that needs specialists but has none picked is sent to Watch Setup first.
        if (WatchScheduler.AsksForSpecialists(crew.Count)
            && WatchScheduler.NoSpecialistsPicked(config.RaceSpecialistIds))
        {
            await Dialogs.ShowAlert(this, "No specialists picked yet",
                "The rotation is built around the specialists — watch leaders, helms, bow — so that no watch is left without one. Pick them here first, then generate.");
            await Navigation.PushAsync(new WatchSetupPage(crew, false, true));
            return;
        }

        var start = config.EffectiveWatchStart;
        // The rules are resolved against the on-watch crew, not the whole roster.
        int onWatchCount = crew.Count(c => c.IsAvailable && c.InWatch);
        // The resolved rules are used only for their warnings here; the build itself is given the
        // chosen system, the config and the changeovers.
        var rules = WatchScheduler.ResolveRules(chosen, config, onWatchCount);
        // Changeovers are resolved outside the build, which stays plain math over given data.
        var changeovers = await WatchScheduler.ResolveChangeoversAsync(config);
        var schedule = WatchScheduler.BuildForRace(crew, config, chosen, changeovers);
        FileManager.SaveSchedule(schedule);
        // A freshly built schedule drops any chart column order or delivery-schedule
        // flag left over from the last race.
        if (config.ChartColumnOrder.Count > 0 || config.IsDeliverySchedule)
        {
            config.ChartColumnOrder = [];
            config.IsDeliverySchedule = false;
            WatchSystemConfig.SaveToPreferences(config);
        }
        // The reminder window runs from the effective watch start for DurationHours; for example,
        // a 10:00 start with 48 hours ends at 10:00 two days later.
        var end = start.AddHours(config.DurationHours);
        var events = WatchQueue.ExpandReminders(config.Reminders, start, end, config.EffectiveLatitude, config.EffectiveLongitude, config.GunAt);
        // Config reminders and per-crew reminders are merged into one list over the same window,
        // location and gun time, then rescheduled together with the new shifts.
        events.AddRange(WatchQueue.ExpandCrewReminders(crew, start, end, config.EffectiveLatitude, config.EffectiveLongitude, gunAt: config.GunAt));
        await WatchNotifications.RescheduleAsync(schedule, events, config);
        // One recovery point for the whole generation.
        AutoBackup.WriteAsync();
        WatchSyncBridge.PushFromDiskAsync();
        UpdateScheduleButton();
        // Only enabled reminder kinds are counted; three enabled give the note " + 3 reminder
        // kinds", and none give no note.
        int enabledKinds = config.Reminders.Count(r => r.Enabled);
        string kindsNote = enabledKinds > 0 ? $" + {enabledKinds} reminder kinds" : "";
        // Feasibility warnings are shown, never blocking.
        var warningsList = rules.Warnings
            .Concat(WatchScheduler.SpecialistCoverageWarnings(config.RaceSpecialistIds)).ToList();
        // The warnings are set apart from the summary and from each other by blank lines, and
        // nothing is added when there are none.
        string warnings = warningsList.Count > 0 ? "\n\n" + string.Join("\n\n", warningsList) : "";
        await Dialogs.ShowAlert(this, "Schedule generated", $"{schedule.Count} shifts created. Handover alerts armed{kindsNote}.{warnings}");
    }
}
