/*
 * Edits the saved watch-system settings for the current race: reminders, race specialists, skipper
 * and crew boss, watch start time and changeovers to a second system. The constructor copies the
 * stored config into private fields, and OnAppearing builds the cards from preferences once the
 * race and admin gates pass. Edits stay in controls and dictionaries until SaveForm loads the
 * stored config, overlays the form state and writes it back. OnDisappearing saves only after
 * appearing work has built the reminder rows, then re-arms notifications and pushes the watch from
 * disk. A palette change rebuilds the dynamic rows.
 */
using Drawing = Microsoft.Maui.Graphics;
using Microsoft.Maui.Graphics;
namespace SyneVan;

public partial class WatchSetupPage : ContentPage
{
    /// <summary>
    /// Lists of crew ids keyed by a string. Each list is copied in from config, and SaveForm drops
    /// empty lists and copies the rest back.
    /// </summary>
    private readonly Dictionary<string, List<Guid>> selectedSpecialists = new();
    /// <summary>
    /// Held with Guid keys but stored with string keys. A stored key that does not parse as a Guid
    /// is dropped on load, and SaveForm writes keys back with ToString.
    /// </summary>
    private readonly Dictionary<Guid, List<string>> sickMemory = new();
    /// <summary>
    /// The list passed in by the caller. Its count overwrites TotalCrew on save, but only when it
    /// is non-empty.
    /// </summary>
    private readonly List<CrewMember> crew;
    private List<CrewMember> rolePickList = new();
    /// <summary>
    /// These two flags start from config, are overwritten by whichever system definition
    /// ShowSystemDetails displays, and are written back on save.
    /// </summary>
    private bool selectedRequiresRolling;
    private bool selectedRequiresStandby;
    private bool buildingSpecialists;
    private Guid? selectedSkipperId;
    private Guid? selectedCrewBossId;
    private bool buildingRolePickers;
    /// <summary>
    /// One entry per reminder grid row, in order. HarvestReminderRules reads the rules back from
    /// these controls, not from config.
    /// </summary>
    private readonly List<ReminderRow> reminderRows = new();
    /// <summary>
    /// Stays false until OnAppearing has built the rows. Without this guard, leaving a gated or
    /// unfinished page would make SaveForm harvest an empty reminderRows and save an empty reminder
    /// list.
    /// </summary>
    private bool reminderRowsBuilt;
    private readonly List<ChangeoverRowControls> changeoverRows = new();
    private readonly Dictionary<string, Label> specialistColumnHeaders = new();
    private readonly Dictionary<string, RotatedHeaderDrawable> rotatedHeaderDrawables = new();
    private readonly Dictionary<string, GraphicsView> rotatedHeaderViews = new();
    /// <summary>
    /// While set, OnSecondSystemToggled returns at once, so setting the switch in code neither adds
    /// a changeover nor saves.
    /// </summary>
    private bool _seedingSecondSystem;

    /// <summary>
    /// The card to scroll to on the first full appearance. It is cleared before scrolling so later
    /// appearances do not jump again.
    /// </summary>
    private Element? _openAt;

    /// <summary>
    /// Width threshold for the facts grid: at 330 or wider the three facts sit across one row,
    /// below it they stack.
    /// </summary>
    private const double FactsAcrossWidth = 330;
    /// <summary>
    /// Nullable so the first measured width always applies a layout, whichever side of the
    /// threshold it falls on.
    /// </summary>
    private bool? factsAcross;
    private bool verticalHeaders;

    public WatchSetupPage(List<CrewMember> crew, bool openAtReminders = false,
        bool openAtSpecialists = false)
    {
        InitializeComponent();
        this.crew = crew;
        // When both flags are true, the reminders card wins.
        _openAt = openAtReminders ? RemindersCard
                 : openAtSpecialists ? SpecialistsCard
                 : null;

        var config = WatchSystemConfig.LoadFromPreferences();
        selectedRequiresRolling = config.RollingShifts;
        selectedRequiresStandby = config.IncludeStandby;

        foreach (var kv in config.RaceSpecialistIds)
            selectedSpecialists[kv.Key] = new List<Guid>(kv.Value);
        // Entries whose key does not parse as a Guid are skipped, not thrown on.
        foreach (var kv in config.SickCrewRoleMemory
                                  .Where(kv => Guid.TryParse(kv.Key, out _)))
            sickMemory[Guid.Parse(kv.Key)] = new List<string>(kv.Value);

        selectedSkipperId = config.SkipperId;
        selectedCrewBossId = config.CrewBossId;
        BuildRolePickers();

        // A saved WatchStartTime is used as is. Otherwise StartTime goes through RoundUpToHour,
        // with an unset (zero) StartTime replaced by 12:00 first.
        WatchStartTimePicker.Time = config.WatchStartTime
            ?? WatchSystemConfig.RoundUpToHour(
                   config.StartTime == default
                       ? new TimeSpan(12, 0, 0)
                       : config.StartTime);

        ApplySecondSystem(config);
    }

    // ============================================================
    // Page lifecycle
    // ============================================================

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // A failed race gate returns before the palette handler is attached and before
        // reminderRowsBuilt is set, so OnDisappearing will not save.
        if (!await CurrentRaceGate.EnsureAsync(this)) return;
        // The user may have flipped Settings → Theme since this
        // page was last on screen. Must run before ApplyReadOnly.
        ThemeService.ReevaluateAuto();
        // Removing before adding keeps exactly one subscription, however often the page reappears.
        ThemeService.PaletteChanged -= OnPaletteChanged;
        ThemeService.PaletteChanged += OnPaletteChanged;
        // In read-only mode the admin gate is never asked. If the gate refuses, nothing below is
        // built.
        if (CrewReadOnly.IsReadOnly || await AdminGate.GuardAsync(this))
        {
            ApplyReadOnly();
            WatchStartTimePicker.Format = TimeFormat.PickerFormat;
            // The Specialists card has nothing to ask below the resting
            // line. Hidden, not disabled, so it takes no space and reads
            // as absent rather than as something stuck.
            SpecialistsCard.IsVisible =
                WatchScheduler.AsksForSpecialists(FileManager.LoadRaceCrew().Count);
            // Config is reloaded here rather than taken from the constructor, so a system chosen
            // on the picker page shows when the user returns.
            await RefreshSystemDetails(WatchSystemConfig.LoadFromPreferences().SelectedSystemCode);
            await RebuildChangeoverList();
            BuildRolePickers();
            BuildReminderRows(WatchSystemConfig.LoadFromPreferences().Reminders);
            reminderRowsBuilt = true;
            if (_openAt is { } card)
            {
                _openAt = null;
                // A card that ended up hidden cannot be brought into view,
                // so it is not scrolled to.
                if (card is not VisualElement { IsVisible: false })
                    await ScrollToCardAsync(card);
            }
        }
    }

    /// <summary>
    /// Scrolls the page to the given card after a short delay that lets
    /// the page settle first.
    /// </summary>
    private async Task ScrollToCardAsync(Element card)
    {
        try
        {
            await Task.Delay(150);
            await PageScroll.ScrollToAsync(
                card, ScrollToPosition.Start, animated: false);
        }
        catch
        {
            // Best-effort only — the caller has already done its job.
        }
    }

    /// <summary>
    /// Read-only mode shows the explanation banner, hides the add and generate buttons, and
    /// relabels Change so the system list can still be viewed.
    /// </summary>
    private void ApplyReadOnly()
    {
        var ro = CrewReadOnly.IsReadOnly;
        ReadOnlyBanner.Text = ro ? CrewReadOnly.Explanation : "";
        ReadOnlyBanner.IsVisible = ro;

        CrewReadOnly.HideFrom(GenerateButton, AddChangeoverButton,
                              AddCustomReminderButton);

        ChangeSystemButton.Text = ro ? "See systems" : "Change";

        CrewReadOnly.ApplyTo(SecondSystemSwitch, SkipperPicker,
                             CrewBossPicker, WatchStartTimePicker);
    }

    private async void OnPaletteChanged()
    {
        try
        {
            // Reminder rows are rebuilt from the saved rules, so values typed but not yet saved
            // are replaced by the stored ones.
            await RebuildChangeoverList();
            BuildRolePickers();
            BuildReminderRows(WatchSystemConfig.LoadFromPreferences().Reminders);
            BuildSpecialistRows();
        }
        catch (Exception e)
        {
            // Runs for every open instance of every recoloured page.
            // An early flip on a page whose appearing-work has not
            // finished lands on empty containers.
            CrashLog.Record("Theme repaint", e);
        }
    }

    /// <summary>
    /// Writes the whole form to config. Does nothing in read-only mode.
    /// </summary>
    private void SaveForm(string? overrideSystemCode = null)
    {
        // Read-only mode never writes, so nothing this page holds reaches preferences.
        if (CrewReadOnly.IsReadOnly) return;

        // Starts from the stored config so that fields this form does not own keep their saved
        // values.
        var config = WatchSystemConfig.LoadFromPreferences();
        if (crew.Count > 0) config.TotalCrew = crew.Count;
        config.RollingShifts = selectedRequiresRolling;
        config.IncludeStandby = selectedRequiresStandby;
        config.WatchStartTime = WatchStartTimePicker.Time;

        if (SecondSystemSwitch.IsToggled)
        {
            // Only indices present in both lists are updated. For example, two rows and three
            // stored changeovers update the first two and leave the third unchanged.
            for (var i = 0;
                 i < changeoverRows.Count && i < config.SystemChangeovers.Count; i++)
            {
                config.SystemChangeovers[i].StartsAt =
                    PickerValues.DateOrToday(changeoverRows[i].DatePicker).Date
                    + PickerValues.TimeOrZero(changeoverRows[i].TimePicker);
            }
        }
        else
        {
            // Turning the switch off discards every stored changeover, not just the visible rows.
            config.SystemChangeovers.Clear();
        }

        config.Reminders = HarvestReminderRules();
        if (overrideSystemCode != null) config.SelectedSystemCode = overrideSystemCode;

        // Empty lists are dropped and the rest are copied, so later edits to the dictionaries do
        // not change the saved object.
        config.RaceSpecialistIds = selectedSpecialists
            .Where(kv => kv.Value.Count > 0)
            .ToDictionary(kv => kv.Key, kv => new List<Guid>(kv.Value));
        config.SickCrewRoleMemory = sickMemory
            .Where(kv => kv.Value.Count > 0)
            .ToDictionary(kv => kv.Key.ToString(), kv => new List<string>(kv.Value));

        config.SkipperId = selectedSkipperId;
        config.CrewBossId = selectedCrewBossId;

        WatchSystemConfig.SaveToPreferences(config, true);
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        ThemeService.PaletteChanged -= OnPaletteChanged;
        // The form is only written once appearing work has filled it.
        if (!reminderRowsBuilt) return;
        // Saving comes first because RearmNow reads its state from disk.
        SaveForm();
        RearmNow();
    }

    // Unparseable input falls back to the given default.
    private static int ParseInt(string? text, int fallback)
        => int.TryParse(text, out var v) ? v : fallback;

    // ============================================================
    // Reminders
    // ============================================================

    private void BuildReminderRows(List<ReminderRule> rules)
    {
        // Clearing all three together keeps grid row i, rules[i] and reminderRows[i] aligned.
        ReminderGrid.RowDefinitions.Clear();
        ReminderGrid.Children.Clear();
        reminderRows.Clear();

        var ro = CrewReadOnly.IsReadOnly;

        for (var i = 0; i < rules.Count; i++)
        {
            var rule = rules[i];
            ReminderGrid.RowDefinitions.Add(
                new RowDefinition(GridLength.Auto));

            var title = new Label
            {
                Text = WatchQueue.TitleFor(rule.Kind, rule.CustomLabel),
                VerticalOptions = LayoutOptions.Center,
                LineBreakMode = LineBreakMode.TailTruncation
            };

            var toggle = new Switch
            {
                IsToggled = rule.Enabled,
                IsEnabled = !ro,
                VerticalOptions = LayoutOptions.Center
            };

            var interval = new Entry
            {
                Text = rule.IntervalHours.ToString(),
                IsEnabled = !ro,
                Keyboard = Keyboard.Numeric,
                HorizontalTextAlignment = TextAlignment.Center,
                WidthRequest = 56,
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.Center
            };

            ReminderGrid.Add(title, 0, i);
            ReminderGrid.Add(toggle, 1, i);
            ReminderGrid.Add(interval, 2, i);

            // Only custom rules get a delete button in column 3, and only when the page is
            // editable.
            if (rule.Kind == WatchEventKind.Custom && !ro)
            {
                var deleteButton = new ActionButton
                {
                    Kind = ActionButton.ActionKind.Delete,
                    IconOnly = true,
                    Compact = true,
                    VerticalOptions = LayoutOptions.Center
                };
                // The rule is captured per iteration, so each button deletes its own rule's label.
                ReminderRule captured = rule;
                deleteButton.Clicked += (_, _) => OnDeleteCustomReminderClicked(captured);
                ReminderGrid.Add(deleteButton, 3, i);
            }

            reminderRows.Add(new ReminderRow(rule.Kind, rule.CustomLabel, toggle, interval));
        }
    }

    /// <summary>
    /// An unparseable interval falls back to 2 hours. For example, an emptied entry saves
    /// IntervalHours = 2.
    /// </summary>
    private List<ReminderRule> HarvestReminderRules()
        => reminderRows.Select(r => new ReminderRule
        {
            Kind = r.Kind,
            Enabled = r.Toggle.IsToggled,
            IntervalHours = ParseInt(r.Entry.Text, 2),
            CustomLabel = r.CustomLabel
        }).ToList();

    private void OnShowAddCustomReminderClicked(object? sender, EventArgs e)
    {
        NewReminderLabelEntry.Text = "";
        // A new custom reminder is offered with a 4-hour interval by default.
        NewReminderIntervalEntry.Text = "4";
        SetAddCustomReminderOpen(true);
    }

    private void OnCancelAddCustomReminderClicked(object? sender, EventArgs e)
    {
        NewReminderLabelEntry.Text = "";
        SetAddCustomReminderOpen(false);
    }

    private void SetAddCustomReminderOpen(bool open)
    {
        AddCustomReminderCard.IsVisible = open;
        AddCustomReminderButton.IsVisible = !open;
    }

    private void OnAddCustomReminderClicked(object? sender, EventArgs e)
    {
        var label = (NewReminderLabelEntry.Text ?? "").Trim();
        // A blank or whitespace-only label is ignored and the add card stays open.
        if (label.Length == 0) return;

        var intervalText = (NewReminderIntervalEntry.Text ?? "").Trim();
        var interval = ParseInt(intervalText, 4);
        // Text like "0", "-1" or "x" all end up as 4 hours.
        if (interval <= 0) interval = 4;

        // The current rows are harvested first so unsaved edits to other reminders survive the
        // rebuild.
        var rules = HarvestReminderRules();
        rules.Add(new ReminderRule
        {
            Kind = WatchEventKind.Custom,
            Enabled = true,
            IntervalHours = interval,
            CustomLabel = label
        });
        BuildReminderRows(rules);
        SaveForm();
        RearmNow();
        NewReminderLabelEntry.Text = "";
        SetAddCustomReminderOpen(false);
    }

    private void OnDeleteCustomReminderClicked(ReminderRule rule)
    {
        var rules = HarvestReminderRules();
        // The match is by custom label. When two custom rules share a label, only the first one is
        // removed.
        var match = rules.FirstOrDefault(r =>
            r.Kind == WatchEventKind.Custom && r.CustomLabel == rule.CustomLabel);
        if (match != null) rules.Remove(match);
        BuildReminderRows(rules);
        SaveForm();
        RearmNow();
    }

    /// <summary>
    /// Re-arms the reminders from disk and pushes the saved watch on,
    /// without waiting for either. Does nothing in read-only mode.
    /// </summary>
    private void RearmNow()
    {
        if (CrewReadOnly.IsReadOnly) return;
        // Neither task is awaited, so the page does not wait for notifications or the watch push.
        WatchNotifications.RearmFromDiskAsync();
        WatchSyncBridge.PushFromDiskAsync();
    }

    private async Task RefreshSystemDetails(string code)
    {
        ShowSystemDetails(await WatchSystems.FindAsync(code));
    }

    private void ShowSystemDetails(WatchSystemDefinition? def)
    {
        // With no definition, the facts are hidden and the rolling and standby flags keep their
        // stored values.
        if (def == null)
        {
            SystemDetailsHeader.Text = "Watch system";
            SystemNoneLabel.IsVisible = true;
            SystemSummaryLabel.IsVisible = false;
            SystemFactsGrid.IsVisible = false;
            SystemFlagsStack.IsVisible = false;
            SystemPairLabel.IsVisible = false;
            SystemShortenNightLabel.IsVisible = false;
            BuildSpecialistRows();
            return;
        }

        selectedRequiresRolling = def.RequiresRolling;
        selectedRequiresStandby = def.RequiresStandby;
        BuildSpecialistRows();

        SystemDetailsHeader.Text = def.Code;
        SystemNoneLabel.IsVisible = false;
        SystemSummaryLabel.Text = def.Summary;
        SystemSummaryLabel.IsVisible = !string.IsNullOrWhiteSpace(def.Summary);

        SystemFactsGrid.IsVisible = true;
        // The standby position adds " before", a split summary, or nothing after the standby
        // hours.
        var standbyWhere = def.StandbyPosition switch
        {
            StandbyPosition.Before => " before",
            StandbyPosition.Split => def.StandbySplitSummary(),
            _ => ""
        };
        SystemHoursLabel.Text = $"{def.OnHours}h on / {def.OffHours}h off";
        SystemStandbyLabel.Text = def.RequiresStandby
            ? $"{def.StandbyHours}h standby{standbyWhere}"
            : "";
        SystemStandbyLabel.IsVisible = def.RequiresStandby;

        // The sleep share depends on the configured handover lead. A null result shows "—" and
        // hides the sub-label.
        var handoverLead = WatchSystemConfig.LoadFromPreferences().HandoverLeadMinutes;
        var sleep = def.SleepPercent(handoverLead);
        SystemSleepPercentLabel.Text = sleep is { } pct
            ? $"{Math.Round(pct)}% sleep"
            : "—";
        SystemSleepSubLabel.IsVisible = sleep is not null;
        SystemShiftTypeLabel.Text = def.RequiresRolling ? "Rolling" : "Fixed";
        SystemShiftTypeDetail.Text = def.RequiresRolling
            ? "staggered handovers"
            : "whole watch swaps";

        SystemPairLabel.IsVisible = def.PairCrew;
        SystemShortenNightLabel.Text = "✓ " + def.NightModeSummary;
        SystemShortenNightLabel.IsVisible = def.NightMode != NightWatchMode.None;
        // The flags stack shows only if at least one flag line is visible.
        SystemFlagsStack.IsVisible = SystemPairLabel.IsVisible
                                    || SystemShortenNightLabel.IsVisible;
    }

    private void OnSystemFactsSizeChanged(object? sender, EventArgs e)
    {
        // A zero width before the first layout pass is ignored, so factsAcross stays unset.
        if (SystemFactsGrid.Width <= 0) return;
        var across = SystemFactsGrid.Width >= FactsAcrossWidth;
        // Width changes that stay on the same side of the threshold cause no re-layout.
        if (factsAcross == across) return;
        factsAcross = across;

        if (across)
        {
            // Across: the facts go in columns 0, 2 and 4 of one row, with the dividers between
            // them. Stacked: each fact takes its own row and spans all five columns.
            SetCell(HoursFact, 0, 0, 1);
            SetCell(RestFact, 0, 2, 1);
            SetCell(ShiftsFact, 0, 4, 1);
            SystemFactsGrid.RowSpacing = 0;
        }
        else
        {
            SetCell(HoursFact, 0, 0, 5);
            SetCell(RestFact, 1, 0, 5);
            SetCell(ShiftsFact, 2, 0, 5);
            SystemFactsGrid.RowSpacing = 10;
        }

        FactsDivider1.IsVisible = across;
        FactsDivider2.IsVisible = across;
    }

    private async void OnChangeSystemClicked(object? sender, EventArgs e)
    {
        // The form is saved before navigating so the picker page loads the current state. Index -1
        // marks a change of the main system rather than of a changeover.
        SaveForm();
        var picker = new WatchSystemPickerPage(changeoverIndex: -1);
        await Navigation.PushAsync(picker);
    }

    private void OnSecondSystemToggled(object? sender, ToggledEventArgs e)
    {
        if (_seedingSecondSystem) return;
        SecondSystemPanel.IsVisible = e.Value;

        var config = WatchSystemConfig.LoadFromPreferences();
        // Turning on with no changeovers stores one at once. SaveForm then reloads config and
        // finds that entry already saved.
        if (e.Value && config.SystemChangeovers.Count == 0)
        {
            config.SystemChangeovers.Add(NewChangeover(config));
            WatchSystemConfig.SaveToPreferences(config, true);
        }

        SaveForm();
        RebuildChangeoverList();
    }
}
