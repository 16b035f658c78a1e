using System.Collections.Generic;
using System.Linq;

namespace SyneVan;

/// <summary>
/// Keeps track of who's on the helm; warns when someone has steered for too long.
/// </summary>
public partial class HelmTrackerPage : ContentPage
{
    // When a log stream has more than LogPreviewRows entries, the page shows a preview
    // and a "View full log" button toggles the whole list.
    private const int LogPreviewRows = 3;

    private IDispatcherTimer timer;
    private Window subscribedWindow;
    private bool showFullLog;
    private WatchSystemConfig config = new WatchSystemConfig();
    private List<CrewMember> raceCrew = new List<CrewMember>();
    private Dictionary<System.Guid, string> displayNames = new Dictionary<System.Guid, string>();
    private List<string> crewOptionNames = new List<string>();
    private List<HelmStint> log = new List<HelmStint>();
    private ChecklistActor actor;
    private readonly HashSet<HelmStint> editingStints = new HashSet<HelmStint>();

    public HelmTrackerPage()
    {
        InitializeComponent();
        IconDecor.Decorate(ChangeHelmButton, MenuIcon.Wheel, null, 18);
        IconDecor.Decorate(TakeOffButton, MenuIcon.Hand, "BrandOffWhite", 18);
        IconDecor.Decorate(ThresholdUpButton, MenuIcon.ChevronUp, "BrandOffWhite", 14);
        IconDecor.Decorate(ThresholdDownButton, MenuIcon.ChevronDown, "BrandOffWhite", 14);
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        config = WatchSystemConfig.LoadFromPreferences();
        raceCrew = FileManager.LoadRaceCrew();
        displayNames = CrewNames.Disambiguate(raceCrew);
        // The names are resolved in raceCrew order, so an edit row's crew index lines up with
        // raceCrew.
        crewOptionNames = raceCrew.Select(c => displayNames.TryGetValue(c.Id, out var n) ? n : c.DisplayName).ToList();
        editingStints.Clear();
        log = FileManager.LoadHelmLog();
        actor = FileManager.CurrentChecklistActor();
        // The warning threshold is editable only where the capabilities allow it;
        // everyone else sees the value read-only.
        ThresholdEntry.Text = config.MaxHelmMinutes.ToString();
        ThresholdEntry.IsEnabled = Capabilities.CanEditHelmWarningThreshold;
        ThresholdUpButton.IsEnabled = Capabilities.CanEditHelmWarningThreshold;
        ThresholdDownButton.IsEnabled = Capabilities.CanEditHelmWarningThreshold;
        ThresholdLockedNote.IsVisible = !Capabilities.CanEditHelmWarningThreshold;
        EmptyHint.IsVisible = raceCrew.Count == 0;
        ChangeHelmButton.IsEnabled = raceCrew.Count > 0;

        Rebuild();

        // Every appearance re-arms the warning from the start of the open stint,
        // or cancels it when nobody is on the helm.
        var stint = HelmLog.Current(log);
        if (stint != null)
        {
            // fire-and-forget: arming must never block a helm page load.
            WatchNotifications.ScheduleHelmWarningAsync(stint, config.MaxHelmMinutes, config);
        }
        else
        {
            WatchNotifications.CancelHelmWarning();
        }

        // The timer is built only once and is reused for every later appearance, so Tick handlers
        // do not pile up.
        timer ??= BuildTimer();
        timer.Start();

        // Another device finishing a log sync lands here, so a new stint, a change or a
        // removal there shows up without reopening the page; the subscription runs only
        // while the page is up.
        ChecklistSync.Changed += OnLogChangedElsewhere;
        BoatStateExport.Applied += OnLogChangedElsewhere;

        // Subscribed to this page's Window so the tick pauses and resumes with it.
        var window = Window;
        // Resubscribes only when the window has changed, so Stopped and Resumed never get a second
        // handler.
        if (window != null && subscribedWindow != window)
        {
            UnsubscribeWindow();
            subscribedWindow = window;
            window.Stopped += OnWindowStopped;
            window.Resumed += OnWindowResumed;
        }
    }

    protected override void OnDisappearing()
    {
        // Handlers are removed before the page goes, so a hidden page is not rebuilt and is not
        // kept alive by the static events.
        ChecklistSync.Changed -= OnLogChangedElsewhere;
        BoatStateExport.Applied -= OnLogChangedElsewhere;
        base.OnDisappearing();
        timer?.Stop();
        UnsubscribeWindow();
    }

    /// <summary>
    /// Reloads the helm log after a sync or a boat-state import changed it elsewhere.
    /// </summary>
    private void OnLogChangedElsewhere()
    {
        // The sync and import events may fire off the UI thread; the reload and rebuild touch
        // controls, so they are marshalled to the main thread.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            try
            {
                // Don't replace any log instances while one of its rows is in edit
                // mode (its save writes the in-memory list).
                if (editingStints.Count > 0) { return; }
                log = FileManager.LoadHelmLog();
                actor = FileManager.CurrentChecklistActor();
                Rebuild();
            }
            catch (System.Exception ex) { CrashLog.Record("Helm log (refresh after a sync)", ex); }
        });
    }

    private void OnWindowStopped(object sender, System.EventArgs e) => timer?.Stop();

    private void OnWindowResumed(object sender, System.EventArgs e)
    {
        // Refreshes straight away on resume so the elapsed time is not left stale until the next
        // one-second tick.
        UpdateLive();
        timer?.Start();
    }

    private void UnsubscribeWindow()
    {
        if (subscribedWindow == null) { return; }
        subscribedWindow.Stopped -= OnWindowStopped;
        subscribedWindow.Resumed -= OnWindowResumed;
        subscribedWindow = null;
    }

    private IDispatcherTimer BuildTimer()
    {
        var t = Dispatcher.CreateTimer();
        t.Interval = System.TimeSpan.FromSeconds(1);
        t.Tick += (_, _) => UpdateLive();
        return t;
    }

    private System.DateTime Now() => BoatClock.Now(config);

    /// <summary>Everything on the page: the live part, totals and the log.</summary>
    private void Rebuild()
    {
        UpdateLive();
        BuildTotals();
        BuildLog();
    }

    /// <summary>The parts that tick: the elapsed helmsman and the over-long warning.</summary>
    private void UpdateLive()
    {
        var now = Now();
        var stint = HelmLog.Current(log);
        if (stint == null)
        {
            CurrentHelmLabel.Text = "Nobody on the helm";
            ElapsedLabel.Text = raceCrew.Count > 0 ? "Tap Change helm to start logging." : "";
            ElapsedIcon.IsVisible = false;
            WarningLabel.IsVisible = false;
            TakeOffButton.IsVisible = false;
            ChangeHelmButton.Text = "Put someone on the helm";
            CurrentCard.BorderColor = (Color)Application.Current.Resources["BrandStroke"];
            return;
        }

        var elapsed = stint.Duration(now);
        CurrentHelmLabel.Text = stint.CrewName;
        ElapsedLabel.Text = $"On the helm {FormatDuration(elapsed)} (since {TimeFormat.Short(stint.StartedAt)})";
        ElapsedIcon.IsVisible = true;
        TakeOffButton.IsVisible = true;
        ChangeHelmButton.Text = "Change helm";

        // A threshold of 0 means no warning; otherwise it turns on exactly at the limit, so 60
        // minutes of steering with a limit of 60 already counts as over.
        bool over = config.MaxHelmMinutes > 0 && elapsed.TotalMinutes >= config.MaxHelmMinutes;
        WarningLabel.IsVisible = over;
        if (over)
        {
            WarningLabel.Text = $"On the helm {FormatDuration(elapsed)} — time to swap.";
        }
        CurrentCard.BorderColor = over ? (Color)Application.Current.Resources["BrandCoral"] : (Color)Application.Current.Resources["BrandTeal"];
    }

    private void BuildTotals()
    {
        var now = Now();
        var current = HelmLog.Current(log);
        var rows = HelmLog.TotalsByCrew(log, now)
            .Select(t => new TotalRow
            {
                Name = t.Name,
                Total = FormatDuration(t.Total),
                IsCurrent = current != null && t.CrewId == current.CrewId,
                Since = current != null && t.CrewId == current.CrewId ? "since " + TimeFormat.Short(current.StartedAt) : "",
            })
            .ToList();
        BindableLayout.SetItemsSource(TotalsList, rows);
        NoTotalsLabel.IsVisible = rows.Count == 0;
    }

    private void BuildLog()
    {
        var now = Now();
        // Newest first.
        var rows = log.AsEnumerable().Reverse().Select(s => new LogRow
        {
            Stint = s,
            Name = s.CrewName,
            When = s.IsOpen
                ? TimeFormat.Short(s.StartedAt) + " – now"
                : TimeFormat.Short(s.StartedAt) + " – " + TimeFormat.Short(s.EndedAt.Value),
            Duration = FormatDuration(s.Duration(now)),
            IsEditing = editingStints.Contains(s),
            CanEdit = ChecklistRights.MayEdit(s, actor),
            LoggedByText = s.AddedByText,
            CrewOptions = crewOptionNames,
            EditCrewIndex = raceCrew.FindIndex(c => c.Id == s.CrewId),
            EditStart = s.StartedAt.TimeOfDay,
            // An open stint has no end; its start stands in.
            EditEnd = (s.EndedAt ?? s.StartedAt).TimeOfDay,
        }).ToList();
        // A long log shows three stints; the View full log button toggles the whole list.
        var visible = showFullLog
            ? rows
            : rows.Where((r, i) => i < LogPreviewRows || r.IsEditing).ToList(); // an editing row is never scrolled away
        BindableLayout.SetItemsSource(LogList, visible);
        NoLogLabel.IsVisible = rows.Count == 0;
        FullLogButton.IsVisible = rows.Count > LogPreviewRows;
        FullLogButton.Text = showFullLog ? "Show the latest three" : $"View full log ({rows.Count}) ›";
    }

    private void OnFullLogClicked(object sender, System.EventArgs e)
    {
        showFullLog = !showFullLog;
        BuildLog();
    }

    // Step buttons; the text box stays hand-editable. Applies the same live edit as
    // typing the number.
    private void OnThresholdUpClicked(object sender, System.EventArgs e) => StepThreshold(+1);

    private void OnThresholdDownClicked(object sender, System.EventArgs e) => StepThreshold(-1);

    private void StepThreshold(int direction)
    {
        // Base the step on what's actually in the box, not the last *saved* value:
        // a flurry of taps without an interim refresh then steps on from the user's own number.
        var v = int.TryParse(ThresholdEntry.Text, out var n) && n >= 0 ? n : config.MaxHelmMinutes;
        // Snap to the 5-minute grid, so a typed off-grid value is nudged onto it
        // (8 → up 10, down 5) instead of swinging a whole step.
        v = direction > 0 ? (v / 5 + 1) * 5
                          : System.Math.Max(0, ((v + 5 - 1) / 5 - 1) * 5);
        ThresholdEntry.Text = v.ToString();
        // Calling the change handler directly makes a tap save, re-render and re-arm the warning
        // the same way typing does.
        OnThresholdChanged(ThresholdEntry, System.EventArgs.Empty);
    }

    private async void OnChangeHelmClicked(object sender, System.EventArgs e)
    {
        if (raceCrew.Count == 0) { return; }
        var options = raceCrew.Select(c => displayNames.TryGetValue(c.Id, out var n) ? n : c.DisplayName).ToArray();
        var choice = await Dialogs.ShowSheet(this, "Who's on the helm?", "Cancel", null, options);
        // The sheet's cancel button, or dismissing it, ends here without changing the log.
        if (string.IsNullOrEmpty(choice) || choice == "Cancel") { return; }

        // The tapped name is mapped back by its position; this relies on the options keeping the
        // same order as raceCrew.
        int index = System.Array.IndexOf(options, choice);
        if (index < 0) { return; }
        var crew = raceCrew[index];
        var now = Now();
        // The open stint, if there is one, is closed at the same instant the new one starts, so
        // consecutive stints meet without a gap or overlap.
        HelmLog.CloseOpen(log, now);
        var stint = new HelmStint
        {
            CrewId = crew.Id,
            CrewName = displayNames.TryGetValue(crew.Id, out var name) ? name : crew.DisplayName,
            StartedAt = now,
        };
        log.Add(stint);
        FileManager.SaveHelmLog(log);
        Rebuild(); // new open stint
        WatchNotifications.ScheduleHelmWarningAsync(stint, config.MaxHelmMinutes, config); // the new stint's own clock
    }

    private void OnTakeOffClicked(object sender, System.EventArgs e)
    {
        HelmLog.CloseOpen(log, Now());
        FileManager.SaveHelmLog(log);
        Rebuild();
        WatchNotifications.CancelHelmWarning();
    }

    // Only those the checklist rights allow may remove a stint; anyone else is told who may.
    private async void OnDeleteStintClicked(object sender, System.EventArgs e)
    {
        if ((sender as Button)?.BindingContext is not LogRow row) { return; }
        // The actor is loaded fresh here too, rather than taking the cached one used to draw the
        // row.
        if (!ChecklistRights.MayDelete(row.Stint, FileManager.CurrentChecklistActor()))
        {
            await Dialogs.ShowAlert(this, "Remove helm entry", NotYoursRefusal(row.Stint), "OK");
            return;
        }
        if (!await Dialogs.ShowAlert(this, "Remove helm entry?",
                $"Remove {row.Name}'s {row.Duration} on the helm ({row.When})?", "Remove", "Cancel"))
        {
            return;
        }
        // Read before removal, because only removing the open stint should cancel the pending
        // warning.
        bool wasOpen = row.Stint.IsOpen;
        log.Remove(row.Stint);
        FileManager.SaveHelmLog(log);
        Rebuild();
        if (wasOpen) { WatchNotifications.CancelHelmWarning(); }
    }

    private void OnEditStintClicked(object sender, System.EventArgs e)
    {
        if ((sender as Button)?.BindingContext is not LogRow row) { return; }
        if (!ChecklistRights.MayEdit(row.Stint, FileManager.CurrentChecklistActor())) { return; }
        editingStints.Add(row.Stint);
        BuildLog();
    }

    private void OnCancelStintClicked(object sender, System.EventArgs e)
    {
        if ((sender as Button)?.BindingContext is not LogRow row) { return; }
        editingStints.Remove(row.Stint);
        BuildLog();
    }

    private async void OnSaveStintClicked(object sender, System.EventArgs e)
    {
        if ((sender as Button)?.BindingContext is not LogRow row) { return; }
        var stint = row.Stint;
        // A checklist sync that landed while this row was being edited may have changed
        // who may edit it; re-check at save and refuse rather than overwrite.
        if (!ChecklistRights.MayEdit(stint, FileManager.CurrentChecklistActor()))
        {
            await Dialogs.ShowAlert(this, "Edit helm entry", NotYoursRefusal(stint), "OK");
            editingStints.Remove(stint);
            BuildLog();
            return;
        }
        // A crew index outside the current crew list, for example -1 when the stint's person is no
        // longer aboard, leaves the name and id as they were.
        if (row.EditCrewIndex >= 0 && row.EditCrewIndex < raceCrew.Count)
        {
            var crew = raceCrew[row.EditCrewIndex];
            stint.CrewId = crew.Id;
            stint.CrewName = displayNames.TryGetValue(crew.Id, out var name) ? name : crew.DisplayName;
        }
        // Only the time of day can be edited; each edited time is put onto its stint's existing
        // date, so a stint cannot be moved to another day here.
        var newStart = stint.StartedAt.Date + row.EditStart;
        // An open stint has no end, so the end picker, which only holds its start, is ignored.
        if (!stint.IsOpen && stint.EndedAt is System.DateTime ended)
        {
            var newEnd = ended.Date + row.EditEnd;
            // An end equal to or before the start is refused before anything is written, and the
            // row stays in edit mode so it can be corrected.
            if (newEnd <= newStart)
            {
                await Dialogs.ShowAlert(this, "Edit helm entry", "The end time must be after the start.", "OK");
                return;
            }
            stint.EndedAt = newEnd;
        }
        stint.StartedAt = newStart;
        FileManager.SaveHelmLog(log);
        editingStints.Remove(stint);
        Rebuild();
        if (stint.IsOpen)
        {
            // the watch's countdown restarts from this stint's own start
            WatchNotifications.ScheduleHelmWarningAsync(stint, config.MaxHelmMinutes, config);
        }
    }

    private void OnThresholdChanged(object sender, System.EventArgs e)
    {
        // 0, a negative number or a non-number disables the warning; nothing is
        // forced on. The saved config is reloaded so only this value changes in it.
        int minutes = int.TryParse(ThresholdEntry.Text, out var m) && m >= 0 ? m : 0;
        // Reloading before saving keeps the stored settings other than MaxHelmMinutes as they are
        // in preferences, rather than overwriting them with this page's copy.
        var fresh = WatchSystemConfig.LoadFromPreferences();
        fresh.MaxHelmMinutes = minutes;
        WatchSystemConfig.SaveToPreferences(fresh, true);
        config.MaxHelmMinutes = minutes;
        ThresholdEntry.Text = minutes.ToString(); // show the effective whole-minute value
        UpdateLive();
        // Re-arm the open stint under the new threshold.
        var stint = HelmLog.Current(log);
        if (stint != null)
        {
            WatchNotifications.ScheduleHelmWarningAsync(stint, minutes, config);
        }
    }

    /// <summary>
    /// The message shown when the current user may not change or remove a helm entry:
    /// names its logger when known.
    /// </summary>
    private static string NotYoursRefusal(HelmStint stint)
    {
        // A blank or whitespace-only logger name falls back to the general message.
        if (!string.IsNullOrWhiteSpace(stint.CreatedByName))
        {
            return stint.CreatedByName.Trim() + " logged this entry, so only they, the owner or an admin can change or remove it.";
        }
        return "Only the owner and admins can change this entry.";
    }

    private static string FormatDuration(System.TimeSpan t)
    {
        // Negative spans, for example a start set later than the boat clock, are shown as zero. 95
        // minutes reads as "1h 35m" and 42 minutes as "42 min".
        if (t < System.TimeSpan.Zero) { t = System.TimeSpan.Zero; }
        return t.TotalHours >= 1 ? $"{(int)t.TotalHours}h {t.Minutes:00}m" : $"{t.Minutes} min";
    }
}
