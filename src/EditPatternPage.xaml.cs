namespace SyneVan;

public partial class EditPatternPage : ContentPage
{
    private readonly WatchSystemDefinition? original;
    private readonly bool isCopy;

    // The Night-modes options that match the entered ON/OFF hours (rebuilt by
    // RefreshNightModeOptions as those change).
    private List<NightWatchMode> nightModeChoices = new();

    private readonly DirtyGuard dirty = new();
    /// <summary>
    /// Set only at the end of the constructor, so filling the fields from the loaded pattern never
    /// marks the page dirty. Any handler that fires during construction goes through
    /// MarkDirtyIfReady and is ignored.
    /// </summary>
    private bool _ready;   // true once InitializeComponent is done (XAML defaults must not count)

    public EditPatternPage(WatchSystemDefinition? original, bool asCopy = false)
    {
        InitializeComponent();

        NavBarView.ConfirmLeave = () => dirty.ConfirmLeaveAsync(this, SaveForLeaveAsync); // NavBar's back arrow asks too

        // Direct back methods that bypass the NavBar (Android back gesture/button, predictive back).
        Shell.SetBackButtonBehavior(
            this, new BackButtonBehavior { Command = new Command(async () => await LeaveIfConfirmedAsync()) });

        this.original = original;
        isCopy = asCopy;
        Title = original == null ? "Add Pattern" : (asCopy ? "Copy Pattern" : "Edit Pattern");

        // Save button: existing edits default to the in-place save ("the pattern you
        // were editing" - someone else's patterns still get only the Save as new path),
        // so the in-place button only appears for in-place saves, full width otherwise.
        if (original != null && asCopy)
        {
            SaveInPlaceButton.IsVisible = false;
            Grid.SetColumnSpan(SaveButton, 2);
            SaveButton.Text = "Save my copy";
        }
        else if (original == null)
        {
            SaveInPlaceButton.IsVisible = false;
            Grid.SetColumnSpan(SaveButton, 2);
        }
        else if (original.IsSomeoneElses)
        {
            SaveInPlaceButton.IsVisible = false;
            Grid.SetColumnSpan(SaveButton, 2);
            SaveButton.Text = "Save as new pattern";
        }
        else
        {
            SaveInPlaceButton.IsVisible = true;
            SaveButton.Text = "Save as new pattern";
            if (original.IsBuiltIn) SaveInPlaceButton.Text = "Save as my version";
        }

        // Standby config section: the hour budget and where it sits only mean
        // anything with the checkbox on.
        StandbyPositionPicker.SelectedIndex = 0;
        if (original != null)
        {
            // A copy starts with a name that doesn't collide with any saved custom pattern.
            CodeEntry.Text = asCopy ? NextCopyCode(original.Code, FileManager.LoadCustomSystems()) : original.Code;
            OnHoursEntry.Text = original.OnHours.ToString();
            OffHoursEntry.Text = original.OffHours.ToString();
            SummaryEntry.Text = original.Summary;
            RequiresRollingCheck.IsChecked = original.RequiresRolling;
            PairCrewSection.IsVisible = original.RequiresRolling;
            // Pairing only counts together with rolling shifts, both on load and in
            // BuildDefinition.
            PairCrewCheck.IsChecked = original.RequiresRolling && original.PairCrew;
            NightModeCheck.IsChecked = original.NightMode is NightWatchMode.ShortenOnAddToOff or NightWatchMode.ShortenBoth;
            DogWatchHoursEntry.Text = original.DogWatchHours > 0 ? original.DogWatchHours.ToString() : "";
            DogWatchesCheck.IsChecked = original.NightMode == NightWatchMode.DogWatches;
            StandbyCheck.IsChecked = original.RequiresStandby;
            StandbyEntry.Text = original.StandbyHours?.ToString() ?? "";
            StandbyEntry.IsEnabled = original.RequiresStandby;
            // Picker item order (After, Before, Split) must match the StandbyPosition enum order.
            // Index 2 is treated as Split throughout this page.
            StandbyPositionPicker.SelectedIndex = (int)original.StandbyPosition;
            StandbyPositionLabel.IsVisible = original.RequiresStandby;
            StandbyPositionPicker.IsVisible = original.RequiresStandby;
            if (original.StandbySplitBeforeHours is { } sb)
                StandbySplitBeforeEntry.Text = sb.ToString();
            StandbyDayNightCheck.IsChecked = original.StandbyDayOnNightOff;
            StandbyDayNightRow.IsVisible = original.RequiresStandby;
        }

        // Any field edit (after load) counts as dirty; then rebuild the Night-modes
        // options, which depend on ON/OFF hours and the crew mode.
        DogWatchHoursEntry.TextChanged += (_, _) => MarkDirtyIfReady();

        OnHoursEntry.TextChanged += (_, _) => { MarkDirtyIfReady(); RefreshNightModeGate(); };
        OffHoursEntry.TextChanged += (_, _) => { MarkDirtyIfReady(); RefreshNightModeGate(); };
        StandbyEntry.TextChanged += (_, _) =>
        {
            MarkDirtyIfReady();
            RefreshStandbySplitGate();
        };
        StandbyPositionPicker.SelectedIndexChanged += (_, _) =>
        {
            MarkDirtyIfReady();
            RefreshStandbySplitGate();
        };
        StandbySplitBeforeEntry.TextChanged += (_, _) =>
        {
            MarkDirtyIfReady();
            RefreshStandbySplitAfterLabel();
        };
        CodeEntry.TextChanged += (_, _) => MarkDirtyIfReady();
        SummaryEntry.TextChanged += (_, _) => MarkDirtyIfReady();
        PairCrewCheck.CheckedChanged += (_, _) => MarkDirtyIfReady();
        StandbyDayNightCheck.CheckedChanged += (_, _) => MarkDirtyIfReady();
        NightModePicker.SelectedIndexChanged += (_, _) => MarkDirtyIfReady();
        RefreshNightModeGate();
        RefreshStandbySplitGate();
        if (original != null && original.NightMode is NightWatchMode.ShortenOnAddToOff or NightWatchMode.ShortenBoth)
            SelectNightMode(original.NightMode);   // after the gate refresh rebuilt the list
        // This must stay the last statement. Anything that changes a control after this line
        // counts as a user edit.
        _ready = true;
    }

    private void MarkDirtyIfReady()
    {
        if (_ready) dirty.MarkDirty();
    }

    private void OnRollingCheckChanged(object sender, CheckedChangedEventArgs e)
    {
        MarkDirtyIfReady();
        PairCrewSection.IsVisible = e.Value;
        // Turning rolling off also clears pairing, so a hidden pair choice is never saved.
        if (!e.Value) PairCrewCheck.IsChecked = false;
        RefreshNightModeGate();
    }

    private void OnStandbyCheckChanged(object sender, CheckedChangedEventArgs e)
    {
        MarkDirtyIfReady();
        StandbyEntry.IsEnabled = e.Value;
        if (!e.Value)
        {
            // Clearing these texts raises their TextChanged handlers, which mark the page dirty
            // and refresh the split label.
            StandbyEntry.Text = "";
            StandbySplitBeforeEntry.Text = "";
        }
        StandbyPositionLabel.IsVisible = e.Value;
        StandbyPositionPicker.IsVisible = e.Value;
        StandbyDayNightRow.IsVisible = e.Value;
        // Re-evaluated because the split fields depend on the checkbox as well as on the picker
        // index.
        RefreshStandbySplitGate();
    }

    private void OnNightModeCheckChanged(object sender, CheckedChangedEventArgs e)
    {
        MarkDirtyIfReady();
        NightModePicker.IsVisible = e.Value;
        // With no selection, the first available mode is shown. If the list is empty the index
        // stays at -1, and SelectedNightMode then returns None.
        if (e.Value && NightModePicker.SelectedIndex < 0) NightModePicker.SelectedIndex = 0;
        // Turning one night option on clears the other. That raises the other's handler with
        // false, which changes nothing further, so the two handlers don't loop.
        if (e.Value) DogWatchesCheck.IsChecked = false;  // one night-watch mode at a time
    }

    private void OnDogWatchesCheckChanged(object sender, CheckedChangedEventArgs e)
    {
        MarkDirtyIfReady();
        if (e.Value) NightModeCheck.IsChecked = false;
        DogWatchHoursLabel.IsVisible = e.Value;
        DogWatchHoursEntry.IsVisible = e.Value;
        if (e.Value && string.IsNullOrWhiteSpace(DogWatchHoursEntry.Text))
            DogWatchHoursEntry.Text = Math.Max(1, ParseInt(OnHoursEntry.Text, 0) / 2).ToString();
    }

    /// <summary>Night watches need an exactly-OFF:ON ratio; grey them out when the entered
    /// hours don't fit - and reset a checkbox that's become incompatible.</summary>
    private void RefreshNightModeGate()
    {
        int onH = ParseInt(OnHoursEntry.Text, 0);
        int offH = ParseInt(OffHoursEntry.Text, 0);
        bool compatible = NightWatchModeOptions.IsNightModeCompatible(onH, offH);
        NightModeCheck.IsEnabled = compatible;
        ShortenNightGateLabel.IsVisible = !compatible;
        // Unchecking here runs OnNightModeCheckChanged, which hides the picker. It also marks the
        // page dirty once loading is done.
        if (!compatible) NightModeCheck.IsChecked = false;
        // Dog watches need the night-mode ratio as well as the dog-watch rule for the ON hours and
        // rolling setting.
        bool dogOk = compatible && NightWatchModeOptions.IsDogWatchAllowed(onH, RequiresRollingCheck.IsChecked);
        DogWatchesCheck.IsEnabled = dogOk;
        if (!dogOk) DogWatchesCheck.IsChecked = false;
        RefreshNightModeOptions(onH, RequiresRollingCheck.IsChecked);
    }

    /// <summary>Rebuild the standalone night-watch option from the ON/OFF hours and keep track of what is selected.</summary>
    private void RefreshNightModeOptions(int onHours, bool rolling)
    {
        // The current choice is read against the old list before the list is replaced, so the same
        // mode can be picked again in the new list. If that mode is gone, the first option is
        // picked instead.
        NightWatchMode? keep = NightModePicker.SelectedIndex < 0 || NightModePicker.SelectedIndex >= nightModeChoices.Count
            ? null : nightModeChoices[NightModePicker.SelectedIndex];
        var choices = NightWatchModeOptions.For(onHours, rolling)
            .Where(o => o.Mode != NightWatchMode.DogWatches).ToList();
        nightModeChoices = choices.Select(o => o.Mode).ToList();
        NightModePicker.ItemsSource = choices.Select(o => o.Label).ToList();
        if (keep.HasValue) SelectNightMode(keep.Value);
        else if (nightModeChoices.Count > 0) NightModePicker.SelectedIndex = 0;

        string note = NightModeGateNote(onHours, rolling);
        NightModeGateLabel.Text = note;
        NightModeGateLabel.IsVisible = note.Length > 0;
    }

    // Why the dependent night-watch option is missing (empty when nothing is withheld).
    internal static string NightModeGateNote(int onHours, bool rolling)
    {
        var reasons = new List<string>();
        if (!NightWatchModeOptions.IsShortenOnAddToOffAllowed(rolling))
            reasons.Add("\"Shorten on, add to off\" needs Rolling shifts — a fixed rotation can't lengthen one watch's off without shortening another's on, so there it does the same thing as \"Shorten both\".");
        if (rolling)
        {
            reasons.Add("Dog watches require a fixed rotation and cannot be combined with rolling shifts.");
        }
        else if (onHours > 0 && !NightWatchModeOptions.IsDogWatchAllowed(onHours, rolling))
        {
            reasons.Add("Dog watches need an even number of ON hours (it splits into two watches).");
        }
        // An empty string hides the note label in RefreshNightModeOptions. Each reason goes on its
        // own line.
        return reasons.Count == 0 ? "" : "Note: " + string.Join("\n", reasons);
    }

    private void SelectNightMode(NightWatchMode mode)
    {
        int i = nightModeChoices.IndexOf(mode);
        // A mode no longer offered falls back to the first option, or to no selection when the
        // list is empty.
        NightModePicker.SelectedIndex = i >= 0 ? i : (nightModeChoices.Count > 0 ? 0 : -1);
    }

    private NightWatchMode SelectedNightMode() =>
        NightModePicker.SelectedIndex >= 0 && NightModePicker.SelectedIndex < nightModeChoices.Count
            ? nightModeChoices[NightModePicker.SelectedIndex] : NightWatchMode.None;

    private void RefreshStandbySplitGate()
    {
        bool show = StandbyCheck.IsChecked && StandbyPositionPicker.SelectedIndex == 2;
        StandbySplitBeforeLabel.IsVisible = show;
        StandbySplitBeforeEntry.IsVisible = show;
        StandbySplitAfterLabel.IsVisible = show;
        if (show && string.IsNullOrWhiteSpace(StandbySplitBeforeEntry.Text))
        {
            int standbyH = ParseInt(StandbyEntry.Text, 0);
            // The split defaults to half the standby total before, rounded down. For example, 5h
            // gives 2 before, and the label then shows "2h before, 3h after". A value the user
            // already typed is kept.
            StandbySplitBeforeEntry.Text = (standbyH / 2).ToString();
        }
        RefreshStandbySplitAfterLabel();
    }

    private void RefreshStandbySplitAfterLabel()
    {
        if (!StandbyCheck.IsChecked || StandbyPositionPicker.SelectedIndex != 2) return;
        int standbyH = ParseInt(StandbyEntry.Text, 0);
        // The "before" hours are clamped to the standby total so the label never shows a negative.
        // For example, a total of 6 with 9 typed reads "6h before, 0h after". An empty or
        // non-numeric total counts as 0.
        int beforeH = Math.Clamp(ParseInt(StandbySplitBeforeEntry.Text, 0), 0, Math.Max(0, standbyH));
        StandbySplitAfterLabel.Text = $"{beforeH}h before, {Math.Max(0, standbyH - beforeH)}h after";
    }

    private WatchSystemDefinition? BuildDefinition()
    {
        string name = CodeEntry.Text?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(name))
        {
            ValidationMessage.Text = "Name is required.";
            return null;
        }

        int onH = ParseInt(OnHoursEntry.Text, 0);
        int offH = ParseInt(OffHoursEntry.Text, 0);
        // Negative or zero values end up here too, whether they were typed or came from unparsable
        // text.
        if (onH <= 0 || offH <= 0)
        {
            ValidationMessage.Text = "ON and OFF hours must both be greater than zero.";
            return null;
        }

        // An ON/OFF ratio that doesn't fit overrides both checkboxes. Dog watches win over the
        // picker, although the check handlers already keep the two exclusive.
        var night = !NightWatchModeOptions.IsNightModeCompatible(onH, offH) ? NightWatchMode.None
            : DogWatchesCheck.IsChecked ? NightWatchMode.DogWatches
            : NightModeCheck.IsChecked ? SelectedNightMode()
            : NightWatchMode.None;
        bool rolling = RequiresRollingCheck.IsChecked;
        if (night == NightWatchMode.DogWatches && !NightWatchModeOptions.IsDogWatchAllowed(onH, rolling))
        {
            ValidationMessage.Text = rolling ? "Dog watches needs a fixed (non-rolling) rotation." : "Dog watches needs an even number of ON hours.";
            return null;
        }
        int dwHours = 0;
        if (night == NightWatchMode.DogWatches && !string.IsNullOrWhiteSpace(DogWatchHoursEntry.Text))
        {
            dwHours = ParseInt(DogWatchHoursEntry.Text, 0);
            // Checked only when the entry has text. An empty entry keeps 0, the auto marker.
            if (dwHours < 1 || dwHours > 12)
            {
                ValidationMessage.Text = "Each dog watch must be between 1 and 12 hours.";
                return null;
            }
            // A length equal to the default is stored as 0, the auto marker. For example, 4 ON
            // hours gives a default of 2, so typing 2 stores 0. With 1 ON hour the default is
            // Max(1, 0) = 1.
            if (dwHours == Math.Max(1, onH / 2)) dwHours = 0; // equal halves is the default - store the auto marker
        }
        if (night == NightWatchMode.ShortenOnAddToOff && !NightWatchModeOptions.IsShortenOnAddToOffAllowed(rolling))
        {
            ValidationMessage.Text = "\"Shorten on, add to off\" needs Rolling shifts. Use \"Shorten both\" for a fixed rotation.";
            return null;
        }

        var def = new WatchSystemDefinition
        {
            Code = name,
            OnHours = onH,
            OffHours = offH,
            Summary = SummaryEntry.Text?.Trim() ?? "",
            RequiresRolling = RequiresRollingCheck.IsChecked,
            PairCrew = RequiresRollingCheck.IsChecked && PairCrewCheck.IsChecked,
            NightMode = night,
            DogWatchHours = dwHours
        };
        int standbyH;
        // Null when standby is off, the text isn't a number, or the value is zero or negative.
        def.StandbyHours = StandbyCheck.IsChecked && int.TryParse(StandbyEntry.Text, out standbyH)
            && standbyH > 0 ? standbyH : null;
        // A picker with no selection reports -1; this maps it to the first position.
        def.StandbyPosition = (StandbyPosition)Math.Max(0, StandbyPositionPicker.SelectedIndex);
        // The same clamp as the label, so the saved split never exceeds the total. It stays null
        // unless standby is on and Split (index 2) is chosen.
        def.StandbySplitBeforeHours = (StandbyCheck.IsChecked && StandbyPositionPicker.SelectedIndex == 2
            && int.TryParse(StandbySplitBeforeEntry.Text, out int splitOnBuild))
            ? Math.Clamp(splitOnBuild, 0, Math.Max(0, ParseInt(StandbyEntry.Text, 0))) : null;
        def.StandbyDayOnNightOff = StandbyCheck.IsChecked && StandbyDayNightCheck.IsChecked;
        return def;
    }

    protected override bool OnBackButtonPressed()
    {
        // With nothing unsaved, the platform handles back as usual. Otherwise returning true holds
        // the page while the async prompt decides.
        if (!dirty.IsDirty) return base.OnBackButtonPressed();
        _ = LeaveIfConfirmedAsync();
        return true;
    }

    // Leave if there's nothing to save, or the user saves/discards - cancel stays here.
    private async Task LeaveIfConfirmedAsync()
    {
        // PopAsync runs only after a save, a discard, or with nothing to save. Cancel keeps the
        // page open.
        if (await dirty.ConfirmLeaveAsync(this, SaveForLeaveAsync))
            await Navigation.PopAsync();
    }

    // Save logic for the leave prompt: editing an existing pattern means "save the
    // pattern you were editing" (in place); new patterns and copies save as new.
    private Task<bool> SaveForLeaveAsync() =>
        original != null && !isCopy ? SaveInPlaceAsync() : SaveAsNewAsync();

    private async void OnPreviewClicked(object sender, EventArgs e)
    {
        try
        {
            // Clears the previous message so only the current problem is shown.
            ValidationMessage.Text = "";
            var def = BuildDefinition();
            if (def == null) return;
            await Navigation.PushAsync(new PatternPreviewPage(def));
        }
        catch (Exception ex)
        {
            CrashLog.Record("EditPatternPage.OnPreviewClicked", ex);
            ValidationMessage.Text = "Couldn't draw the chart: " + ex.Message;
        }
    }

    private async void OnSaveClicked(object sender, EventArgs e)
    {
        if (await SaveAsNewAsync()) await Navigation.PopAsync();
    }

    private Task<bool> SaveAsNewAsync()
    {
        var def = BuildDefinition();
        if (def == null) return Task.FromResult(false);

        var all = FileManager.LoadCustomSystems();
        // Saving as new without renaming gets a "(copy)" suffix, instead of failing on the
        // duplicate-name check below.
        if (original != null
            && string.Equals(def.Code, original.Code, StringComparison.OrdinalIgnoreCase))
        {
            def.Code = NextCopyCode(def.Code, all);
        }

        // Names are unique ignoring case, so "4x4" and "4X4" collide.
        if (all.Any(p => string.Equals(p.Code, def.Code, StringComparison.OrdinalIgnoreCase)))
        {
            ValidationMessage.Text = $"A custom pattern named '{def.Code}' already exists.";
            return Task.FromResult(false);
        }

        all.Add(def);
        FileManager.SaveCustomSystems(all);
        dirty.Clear();
        return Task.FromResult(true);
    }

    private async void OnSaveInPlaceClicked(object sender, EventArgs e)
    {
        if (await SaveInPlaceAsync()) await Navigation.PopAsync();
    }

    private Task<bool> SaveInPlaceAsync() // the in-place save behind that button, and the prompt's preselected "Save"
    {
        var def = BuildDefinition();
        // With no original there is no entry to replace. The in-place button is hidden in that
        // case anyway.
        if (def == null || original == null) return Task.FromResult(false);

        var all = FileManager.LoadCustomSystems();

        // Find the entry being replaced (if any) so its own name isn't flagged as a duplicate.
        int sourceIdx = all.FindIndex(p =>
            string.Equals(p.Code, original.Code, StringComparison.OrdinalIgnoreCase));

        // A pattern from someone else is shareable, not editable - except a local copy
        // you made from it, which counts as yours (the editor opens with the original's
        // code, so the save lands on the copy). A new pattern you made yourself
        // (sourceIdx < 0) isn't blocked either.
        if (original.IsSomeoneElses || (sourceIdx >= 0 && all[sourceIdx].IsSomeoneElses))
        {
            ValidationMessage.Text =
                "That watch system was made by someone else, so it can't be changed. Use \"Save as new pattern\" to keep a copy of your own.";
            return Task.FromResult(false);
        }

        // No stored entry has the original's name, for example when the editor was opened on a
        // built-in pattern.
        if (sourceIdx < 0)
        {
            // The editor was opened on a built-in, and the user typed a brand-new name:
            // it's actually a save-as, not an in-place edit. Guard duplicates here too.
            if (all.FindIndex(p =>
                    string.Equals(p.Code, def.Code, StringComparison.OrdinalIgnoreCase)) >= 0)
            {
                ValidationMessage.Text = $"A custom pattern named '{def.Code}' already exists.";
                return Task.FromResult(false);
            }

            all.Add(def);
        }
        else
        {
            // If the user renamed onto another pattern that already exists, refuse rather
            // than silently overwriting (and possibly deleting) a different pattern.
            int dupIdx = all.FindIndex(p =>
                string.Equals(p.Code, def.Code, StringComparison.OrdinalIgnoreCase));
            // Matching its own entry is fine, which allows case-only renames of the same pattern.
            if (dupIdx >= 0 && dupIdx != sourceIdx)
            {
                ValidationMessage.Text = $"A custom pattern named '{def.Code}' already exists.";
                return Task.FromResult(false);
            }

            // Replacing at the same index keeps the pattern's position in the saved list.
            all[sourceIdx] = def;
        }

        FileManager.SaveCustomSystems(all);
        // A rename of one's own pattern drops the old name from one's own set too.
        if (original.IsMine && !string.Equals(def.Code, original.Code, StringComparison.OrdinalIgnoreCase)) FileManager.RemoveMyCustomSystem(original.Code);
        dirty.Clear();
        return Task.FromResult(true);
    }

    /// <summary>
    /// The fallback of 0 is later rejected by the greater-than-zero checks, so bad text fails
    /// validation instead of throwing.
    /// </summary>
    private static int ParseInt(string? text, int fallback) =>
        int.TryParse(text, out int v) ? v : fallback;

    /// <summary>Returns "&lt;code&gt; (copy)" or "&lt;code&gt; (copy 2)" ... whichever doesn't already collide.</summary>
    private static string NextCopyCode(string code, List<WatchSystemDefinition> existing)
    {
        string candidate = $"{code} (copy)";
        int n = 2;
        // Always ends, because the list is finite. The numbering starts at 2, so the sequence is
        // "(copy)", "(copy 2)", "(copy 3)" and so on.
        while (existing.Any(p =>
            string.Equals(p.Code, candidate, StringComparison.OrdinalIgnoreCase)))
        {
            candidate = $"{code} (copy {n++})";
        }
        return candidate;
    }
}
