using Microsoft.Maui.Controls;

namespace SyneVan;

/// <summary>
/// The skipper's seasick log: who's gone below and for how long, and the one-tap
/// "Rebalance" that redraws the remaining watches around it.
///
/// The list is the whole record — Start when someone goes below, End when they're back,
/// and a spell can be edited afterwards, because the real times are often only noted
/// once someone is back up for a breath.
/// </summary>
public partial class SeasickLogPage : ContentPage
{
    WatchSystemConfig config = new();
    List<CrewMember> raceCrew = new();
    Dictionary<Guid, string> displayNames = new();
    List<string> crewOptionNames = new();
    List<SeasickSpell> log = new();

    // Rows currently open in edit mode, held outside the models: the rebuild recreates every
    // UI row from the saved entry, so an in-progress edit has to live in the page rather than
    // on a property (#191).
    readonly HashSet<SeasickSpell> editing = new();

    public SeasickLogPage()
    {
        InitializeComponent();
        BindableLayout.SetItemTemplate(UnavailableList, CreateBringBackItemTemplate());
        BindableLayout.SetItemTemplate(LogList, CreateSpellRowTemplate());
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();

        // The config is loaded first because Now() reads the boat clock through it, and every
        // build below uses Now().
        config = WatchSystemConfig.LoadFromPreferences();
        raceCrew = FileManager.LoadRaceCrew();
        // The display names must exist before the option list and the rows are built, because both
        // look names up here and fall back to DisplayName.
        displayNames = CrewNames.Disambiguate(raceCrew);
        // Indices into raceCrew, which is what FindIndex looks up when an edit is saved.
        crewOptionNames = raceCrew.Select(c => displayNames.TryGetValue(c.Id, out var n) ? n : c.DisplayName).ToList();
        log = FileManager.LoadSeasickLog();

        EmptyHint.IsVisible = raceCrew.Count == 0;

        // Read-only state is applied before Rebuild because the rows and the unavailable card read
        // CrewReadOnly while they are being built.
        ApplyReadOnly();

        // Restore the highlight from the last rebalance outcome.
        SetRebalanced(rebalanced);

        Rebuild();
    }

    /// <summary>Gates every action, never the reading — same model as roster/schedule/lifeboat (#178).</summary>
    void ApplyReadOnly()
    {
        var ro = CrewReadOnly.IsReadOnly;
        ReadOnlyBanner.Text = ro ? CrewReadOnly.Explanation : "";
        ReadOnlyBanner.IsVisible = ro;
        LogSickButton.IsVisible = !ro;
        RebalanceButton.IsVisible = !ro;
        RebalanceHintLabel.Text = ro
            ? "The skipper's device redraws the watches from this log."
            : "Redraw the remaining watches around who's below. Nobody is moved before their own " +
              "next changeover, and anyone logged sick is only left off the hours their spell covers.";
    }

    DateTime Now() => BoatClock.Now(config);

    // ----- rendering -----

    void Rebuild()
    {
        BuildCurrent();
        BuildUnavailable();
        BuildLog();
    }

    void BuildCurrent()
    {
        var now = Now();
        var below = SeasickLog.OpenSpells(log);
        if (below.Count == 0)
        {
            CurrentLabel.Text = "Everyone's on deck";
            CurrentDetailLabel.Text = raceCrew.Count > 0
                ? "Log a spell when someone goes below, and end it when they're back."
                : "";
            CurrentCard.BorderColor = (Microsoft.Maui.Graphics.Color)Application.Current!.Resources["BrandStroke"];
            return;
        }

        CurrentLabel.Text = string.Join(", ", below.Select(s => s.CrewName));
        CurrentDetailLabel.Text = string.Join(" · ",
            below.Select(s => $"{s.CrewName} since {TimeFormat.Short(s.StartedAt)} ({FormatDuration(s.Duration(now))})"));
        CurrentCard.BorderColor = (Microsoft.Maui.Graphics.Color)Application.Current!.Resources["BrandCoral"];
    }

    // Watch crew the skipper has marked unavailable (#194).
    void BuildUnavailable()
    {
        var rows = raceCrew.Where(c => c.InWatch && !c.IsAvailable)
            .Select(c => new UnavailableRow
            {
                CrewId = c.Id,
                Name = displayNames.TryGetValue(c.Id, out var n) ? n : c.DisplayName,
            })
            .ToList();
        BindableLayout.SetItemsSource(UnavailableList, rows);

        // In read-only mode the whole card stays hidden.
        UnavailableCard.IsVisible = rows.Count > 0 && !CrewReadOnly.IsReadOnly;
    }

    void BuildLog()
    {
        var now = Now();
        var coral = (Microsoft.Maui.Graphics.Color)Application.Current!.Resources["BrandCoral"];

        // Newest first on the page — the entry just made is the one to check. Each row
        // carries its stored spell, so edits and deletes act on the right entry.
        var rows = log.AsEnumerable().Reverse().Select(s => new LogRow
        {
            Spell = s,
            Name = s.CrewName,
            NameColor = s.IsOpen ? coral : null,
            When = s.IsOpen
                ? $"{TimeFormat.Short(s.StartedAt)} – still below ({FormatDuration(s.Duration(now))})"
                : $"{TimeFormat.Short(s.StartedAt)} – {TimeFormat.Short(s.EndedAt!.Value)} ({FormatDuration(s.Duration(now))})",
            // A read-only device can't end a spell, so don't offer it there.
            IsOpen = s.IsOpen && !CrewReadOnly.IsReadOnly,
            IsEditing = editing.Contains(s),
            CrewOptions = crewOptionNames,
            EditCrewIndex = raceCrew.FindIndex(c => c.Id == s.CrewId),
            EditStart = s.StartedAt.TimeOfDay,
            EditEnd = (s.EndedAt ?? s.StartedAt).TimeOfDay,
        }).ToList();
        BindableLayout.SetItemsSource(LogList, rows);
        NoLogLabel.IsVisible = rows.Count == 0;
    }

    // ----- actions -----

    async void OnLogSickClicked(object sender, EventArgs e)
    {
        if (raceCrew.Count == 0) return;

        // Anyone with an open spell is left out, so this page never starts a second open spell for
        // the same crew member.
        var candidates = raceCrew.Where(c => SeasickLog.OpenFor(log, c.Id) == null).ToList();
        if (candidates.Count == 0)
        {
            await Dialogs.ShowAlert(this, "Everyone's already logged", "All the race crew have an open seasick spell. End one below when they're back on deck.", "OK");
            return;
        }

        var options = candidates.Select(c => displayNames.TryGetValue(c.Id, out var n) ? n : c.DisplayName).ToArray();
        var choice = await Dialogs.ShowSheet(this, "Who's gone below?", "Cancel", null, options);
        if (string.IsNullOrEmpty(choice) || choice == "Cancel") return;

        // The chosen label is matched back by position in the options array. IndexOf returns the
        // first match, so the label maps to the candidate at that index.
        var index = Array.IndexOf(options, choice);
        if (index < 0) return;

        var picked = candidates[index];
        log.Add(new SeasickSpell
        {
            CrewId = picked.Id,
            CrewName = displayNames.TryGetValue(picked.Id, out var name) ? name : picked.DisplayName,
            StartedAt = Now(),
        });
        FileManager.SaveSeasickLog(log);

        // Any change to the log makes the last rebalance stale, so the Rebalance highlight comes
        // back.
        SetRebalanced(false);
        Rebuild();

        if (await Dialogs.ShowAlert(this, "Logged", $"{picked.DisplayName} is logged below from now. Redraw the remaining watches around it?", "Rebalance", "Not yet"))
            await RunRebalanceAsync();
    }

    void OnEndSpellClicked(object sender, EventArgs e)
    {
        if ((sender as Button)?.BindingContext is not LogRow row) return;

        // The spell is closed by crew id, not by the row object. This works because a crew member
        // is only offered for a new spell while they have no open one.
        SeasickLog.CloseOpen(log, row.Spell.CrewId, Now());
        FileManager.SaveSeasickLog(log);

        SetRebalanced(false);
        Rebuild();
    }

    async void OnDeleteSpellClicked(object sender, EventArgs e)
    {
        if ((sender as Button)?.BindingContext is not LogRow row) return;
        if (!await Dialogs.ShowAlert(this, "Remove entry?", $"Remove {row.Name}'s seasick spell ({row.When})?", "Remove", "Cancel")) return;

        log.Remove(row.Spell);
        // The deleted spell is also dropped from the edit set, so the set holds no entry that is
        // no longer in the log.
        editing.Remove(row.Spell);
        FileManager.SaveSeasickLog(log);

        SetRebalanced(false);
        Rebuild();
    }

    // ----- edit an entry (#191) -----

    void OnEditSpellClicked(object sender, EventArgs e)
    {
        if ((sender as Button)?.BindingContext is not LogRow row) return;
        editing.Add(row.Spell);
        // Only the log list is rebuilt, because opening or cancelling an edit changes nothing in
        // the current or unavailable cards.
        BuildLog();
    }

    void OnCancelSpellClicked(object sender, EventArgs e)
    {
        if ((sender as Button)?.BindingContext is not LogRow row) return;
        editing.Remove(row.Spell);
        BuildLog();
    }

    async void OnSaveSpellClicked(object sender, EventArgs e)
    {
        if ((sender as Button)?.BindingContext is not LogRow row) return;
        var spell = row.Spell;

        if (row.EditCrewIndex >= 0 && row.EditCrewIndex < raceCrew.Count)
        {
            var crew = raceCrew[row.EditCrewIndex];
            spell.CrewId = crew.Id;
            spell.CrewName = displayNames.TryGetValue(crew.Id, out var name) ? name : crew.DisplayName;
        }

        // The edited times keep each entry's own stored date, so only the time of day changes. For
        // example, a spell that started at 23:10 and is edited to 00:30 stays on its start date
        // and moves earlier, not forward into the next day.
        var start = spell.StartedAt.Date + row.EditStart;
        // Only closed spells have an end to edit. An open spell keeps no end and just gets its new
        // start.
        if (!spell.IsOpen && spell.EndedAt is DateTime oldEnd)
        {
            // The end keeps the date of the old end, which may differ from the start date. A spell
            // from 23:10 to 01:00 next day stays valid when either time is changed.
            var end = oldEnd.Date + row.EditEnd;
            // If the end is not after the start, nothing is saved and the row stays open in edit
            // mode, so the times can be corrected.
            if (end <= start)
            {
                await Dialogs.ShowAlert(this, "Edit seasick entry", "The end time must be after the start.", "OK");
                return;
            }
            spell.EndedAt = end;
        }
        // The start is written only after the end check, so a rejected edit leaves the stored
        // start untouched.
        spell.StartedAt = start;

        FileManager.SaveSeasickLog(log);
        SetRebalanced(false);
        editing.Remove(spell);
        Rebuild();
    }

    // ----- bring back one unavailable crew member (#194) -----

    /// <summary>
    /// Restores a crew member's availability in the saved race crew and refreshes the page (#194).
    /// </summary>
    void OnBringBackClicked(object sender, EventArgs e)
    {
        if ((sender as Button)?.BindingContext is not UnavailableRow row) return;

        // The crew is reloaded from storage and changed there, and that copy then replaces the
        // page's list. What gets saved is the stored record, with only this one flag changed.
        var crew = FileManager.LoadRaceCrew();
        var target = crew.FirstOrDefault(c => c.Id == row.CrewId);
        if (target == null) return;

        target.IsAvailable = true;
        FileManager.SaveRaceCrew(crew);

        raceCrew = crew;
        // Display names are recomputed after the crew list is replaced, so the rebuilt rows look
        // names up against the new list.
        displayNames = CrewNames.Disambiguate(raceCrew);

        // Back on their watch as far as an immediate rebalance is concerned.
        SetRebalanced(false);
        Rebuild();
    }

    // The last rebalance outcome, held so the highlight is restored when the page reappears (#178).
    bool rebalanced;

    /// <summary>
    /// Shows whether the watches have been rebalanced around the log (#178): Rebalance is
    /// highlighted while the log has changed since, View chart once it has been done.
    /// </summary>
    void SetRebalanced(bool value)
    {
        rebalanced = value;

        // Colour and brush are both set, so the highlight shows whichever one the platform paints with.
        Highlight(RebalanceButton, on: !value, colourKey: "BrandTeal", brushKey: "BrandTealBrush");
        Highlight(ViewChartButton, on: value, colourKey: "BrandGreen", brushKey: "BrandGreenBrush");
    }

    static void Highlight(Button button, bool on, string colourKey, string brushKey)
    {
        if (on)
        {
            button.SetDynamicResource(VisualElement.BackgroundColorProperty, colourKey);
            button.SetDynamicResource(VisualElement.BackgroundProperty, brushKey);
            button.SetDynamicResource(Button.TextColorProperty, "OnAccent");
            button.SetDynamicResource(Button.BorderColorProperty, colourKey);
        }
        else
        {
            // Removing the dynamic-resource link alone would leave the last resolved colour
            // applied. Clearing the values afterwards restores the button's normal style.
            button.RemoveDynamicResource(VisualElement.BackgroundColorProperty);
            button.RemoveDynamicResource(VisualElement.BackgroundProperty);
            button.RemoveDynamicResource(Button.TextColorProperty);
            button.RemoveDynamicResource(Button.BorderColorProperty);

            button.ClearValue(VisualElement.BackgroundColorProperty);
            button.ClearValue(VisualElement.BackgroundProperty);
            button.ClearValue(Button.TextColorProperty);
            button.ClearValue(Button.BorderColorProperty);
        }
    }

    async void OnRebalanceClicked(object sender, EventArgs e) => await RunRebalanceAsync();

    async void OnViewWatchChartClicked(object sender, EventArgs e)
    {
        try
        {
            // A failure while opening the chart is recorded instead of being thrown from an async
            // void handler.
            await Navigation.PushAsync(new WatchChartPage());
        }
        catch (Exception ex) { CrashLog.Record("SeasickLogPage.ViewWatchChart", ex); }
    }

    /// <summary>
    /// Redraws what's left of the schedule around the log (#184), as long as there are
    /// shifts still to come, and reports how many were reassigned.
    /// </summary>
    async Task RunRebalanceAsync()
    {
        var schedule = FileManager.LoadSchedule();
        if (schedule.Count == 0)
        {
            await Dialogs.ShowAlert(this, "No schedule", "Generate a watch schedule first (Race ▸ Schedule), then rebalance around the log.", "OK");
            return;
        }

        var now = WatchRebalance.Now();
        // Only shifts starting at or after now count. If every shift is in the past there is
        // nothing to redraw, and the rebalance is not attempted.
        if (!schedule.Any(s => s.StartTime >= now))
        {
            await Dialogs.ShowAlert(this, "Race is in the past", "These shifts have already happened, so there's nothing to rebalance.", "OK");
            return;
        }

        var result = await WatchRebalance.ApplyAsync(now);
        var changed = result.ChangedShifts;

        // The highlight flips to View chart even when no shift changed, because the rota has now
        // been checked against the current log.
        SetRebalanced(true);

        await Dialogs.ShowAlert(this,
            changed == 0 ? "No change" : "Rebalanced",
            changed == 0
                ? "Nobody's spell covers an upcoming watch, so the rotation is unchanged."
                : $"{changed} upcoming shift{(changed == 1 ? "" : "s")} reassigned and alerts re-armed.",
            "OK");
    }

    // Hours keep counting past 24 at sea, so no day-roll here: 25h 00m reads true, 01h 00m would not.
    static string FormatDuration(TimeSpan t)
    {
        // A negative duration is shown as zero rather than a minus sign. This can happen if the
        // boat clock is behind a stored start.
        if (t < TimeSpan.Zero) t = TimeSpan.Zero;
        // For example, 90 minutes reads "1h 30m", 45 minutes reads "45 min", and 1500 minutes
        // reads "25h 00m".
        return t.TotalHours >= 1
            ? $"{(int)t.TotalHours}h {t.Minutes:00}m"
            : $"{t.Minutes} min";
    }
}
