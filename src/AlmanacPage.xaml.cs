namespace SyneVan;


public partial class AlmanacPage : ContentPage
{
    // The picker's selected type before the current change — restored if the user cancels
    // the "New…" prompt.
    string? lastSelectedType;

    // Sentinel for the filter row's no-type-filter entry — shows every note.
    const string AllTypesOption = "All types";

    readonly HashSet<Guid> editingIds = new();
    // The rows last shown, so typed text in forms still open survives a Refresh.
    List<AlmanacRow> shownRows = new();
    List<string> types = new();

    // What the almanac list is searched and filtered by; both lost when the page goes away.
    string? selectedFilterType;
    string searchQuery = "";

    // Suppresses the filter picker's handler while Refresh assigns its ItemsSource/SelectedItem.
    bool syncingFilterPicker;

    // Whether the collapsible search row / filter picker are currently shown; collapsed by
    // default so an almanac with only a couple of entries keeps its space for the list.
    bool searchOpen;
    bool filterOpen;

    const int DetailLimit = 200;

    public AlmanacPage()
    {
        InitializeComponent();
        AlmanacList.ItemTemplate = new DataTemplate(new AlmanacRowTemplate { root = this }.LoadDataTemplate);
        FloatingAdd.Attach(this, AddNoteButton, AddNoteCard);
        IconDecor.Decorate(ManageTypesButton, MenuIcon.Cog, "BrandOffWhite", iconSize: 14);
        IconDecor.Decorate(SearchToggleButton, MenuIcon.Search, "BrandOffWhite", iconSize: 18);
        IconDecor.Decorate(FilterToggleButton, MenuIcon.Filter, "BrandOffWhite", iconSize: 18);

        // Opens the add form with its date on the race's start day (today when no race date
        // is set) and the time at noon.
        var config = WatchSystemConfig.LoadFromPreferences();
        NewDatePicker.Date = config.RaceDate != default ? config.RaceDate.Date : DateTime.Today;
        NewTimePicker.Time = new TimeSpan(12, 0, 0);
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        if (!await CurrentRaceGate.EnsureAsync(this))
            return;
        // Pick up an automatic per-race theme before we paint anything.
        ThemeService.ReevaluateAuto();
        // Unsubscribing first keeps the handler attached at most once, since OnAppearing runs
        // every time the page is shown and OnDisappearing removes it again.
        ThemeService.PaletteChanged -= OnPaletteChanged;
        ThemeService.PaletteChanged += OnPaletteChanged;
        // Read-only crew skip the admin gate and still see the list; ReadOnlyLock then disables
        // editing controls after the list is built.
        if (!CrewReadOnly.IsReadOnly && !await AdminGate.GuardAsync(this))
            return;
        NewTimePicker.Format = TimeFormat.PickerFormat;
        types = AlmanacTypes.Load();
        NewTypePicker.ItemsSource = AlmanacTypes.WithNewOption(types);
        Refresh();
        ReadOnlyLock.Apply(this);
    }

    async void OnNewTypeChanged(object? sender, EventArgs e)
    {
        var selected = NewTypePicker.SelectedItem as string;
        if (selected != "New…")
        {
            lastSelectedType = selected;
            return;
        }

        var added = await PromptAddTypeAsync();
        // Rebinding clears the picker's selection, so it is reassigned afterwards; a cancelled
        // prompt falls back to the type chosen before "New…".
        NewTypePicker.ItemsSource = AlmanacTypes.WithNewOption(types);
        NewTypePicker.SelectedItem = added ?? lastSelectedType;
        lastSelectedType = NewTypePicker.SelectedItem as string;
    }

    async void OnEditTypeChanged(object? sender, EventArgs e)
    {
        if (sender is not Picker picker || picker.BindingContext is not AlmanacRow row)
            return;
        if (picker.SelectedItem as string != "New…")
            return;

        // A cancelled prompt restores the note's saved subject, which is passed to WithNewOption
        // so it stays selectable even when it is no longer in the type list.
        var fallback = await PromptAddTypeAsync() ?? row.OriginalSubject;
        picker.ItemsSource = AlmanacTypes.WithNewOption(types, fallback);
        picker.SelectedItem = fallback;
        row.EditSubject = fallback;
    }

    async Task<string?> PromptAddTypeAsync()
    {
        var name = await Dialogs.ShowPrompt(this, "New type", "Name for the new type:", "Add", "Cancel", "e.g. VHF channel");
        name = AutoCapitalize.CapitalizeWords(name?.Trim());
        if (string.IsNullOrWhiteSpace(name))
            return null;
        types = AlmanacTypes.Add(name);
        return name;
    }

    async void OnManageTypesClicked(object? sender, EventArgs e)
    {
        types = AlmanacTypes.Load();
        if (types.Count == 0)
        {
            await Dialogs.ShowAlert(this, "Manage types", "No types to remove yet.", "OK");
            return;
        }

        // A small picker sheet (tap a type to select) rather than a one-line-per-type alert.
        var pick = await Dialogs.ShowSheet(this, "Remove a type", "Cancel", null, types.ToArray());
        if (string.IsNullOrEmpty(pick) || pick == "Cancel")
            return;
        if (!await Dialogs.ShowAlert(this, "Remove type?", "Remove \"" + pick + "\" from the type list? Existing entries keep their subject text either way.", "Remove", "Cancel"))
            return;

        types = AlmanacTypes.Remove(pick);
        // Reset on an in-progress new-entry selection that pointed at the removed type;
        // otherwise just rebind so the picker reflects the updated type list.
        var current = NewTypePicker.SelectedItem as string;
        NewTypePicker.ItemsSource = AlmanacTypes.WithNewOption(types);
        // Selection is compared ignoring case so a differently cased pending choice of the removed
        // type is cleared too.
        NewTypePicker.SelectedItem = string.Equals(current, pick, StringComparison.OrdinalIgnoreCase) ? null : current;
        Refresh();
    }

    void OnNewDetailChanged(object? sender, TextChangedEventArgs e)
    {
        NewDetailCounter.Text = $"{(e.NewTextValue ?? "").Length}/{DetailLimit}";
    }

    void OnSearchToggleClicked(object? sender, EventArgs e)
    {
        searchOpen = !searchOpen;
        SearchRow.IsVisible = searchOpen;
        if (searchOpen)
            SearchEntry.Focus();
        else
        {
            // Closing search also clears the query, so hidden search text never keeps filtering
            // the list.
            searchQuery = "";
            SearchEntry.Text = "";
            Refresh();
        }
    }

    void OnSearchTextChanged(object? sender, TextChangedEventArgs e)
    {
        searchQuery = e.NewTextValue?.Trim() ?? "";
        Refresh();
    }

    void OnFilterToggleClicked(object? sender, EventArgs e)
    {
        filterOpen = !filterOpen;
        // Closing the filter row drops the type filter too, so the picker can be hidden.
        if (!filterOpen)
            selectedFilterType = null;
        Refresh();
    }

    void OnFilterTypeChanged(object? sender, EventArgs e)
    {
        if (syncingFilterPicker)
            return;
        var text = FilterTypePicker.SelectedItem as string;
        selectedFilterType = string.IsNullOrEmpty(text) || text == AllTypesOption ? null : text;
        Refresh();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        ThemeService.PaletteChanged -= OnPaletteChanged;
    }

    // Automatic per-race theme switching (ThemeService.PaletteChanged) — repaint the almanac
    // list in the new palette. Notes are re-read from storage.
    void OnPaletteChanged()
    {
        // Exceptions are caught here because this handler is raised by ThemeService, outside any
        // page event that could report them.
        try { Refresh(); } catch (Exception ex) { CrashLog.Record("Theme repaint", ex); }
    }

    // Rebuilds the displayed list, filtered to the selected type and the search text when set.
    void Refresh()
    {
        var config = WatchSystemConfig.LoadFromPreferences();
        var all = FileManager.LoadAlmanac();

        // The filter picker's items are always every current type (plus "All types"), so the
        // selection is only ever a type that still exists; a removed type clears the filter.
        syncingFilterPicker = true;
        var filterItems = new List<string> { AllTypesOption };
        filterItems.AddRange(types);
        FilterTypePicker.ItemsSource = filterItems;
        FilterTypePicker.SelectedItem = selectedFilterType is not null && filterItems.Contains(selectedFilterType)
            ? selectedFilterType
            : AllTypesOption;
        // Setting SelectedItem above can still leave the picker on the sentinel, so a stale filter
        // type is cleared here rather than left to match no notes.
        if (FilterTypePicker.SelectedItem is string { Length: > 0 } selectedName && selectedName == AllTypesOption)
            selectedFilterType = null;
        syncingFilterPicker = false;

        var typeFiltered = !string.IsNullOrWhiteSpace(selectedFilterType);
        var searched = searchQuery.Length > 0;
        // No toggles while there's at most one note, unless already open.
        SearchToggleButton.IsVisible = all.Count > 1 || searchOpen;
        FilterToggleButton.IsVisible = (all.Count > 1 || filterOpen) || typeFiltered;
        FilterTypePicker.IsVisible = filterOpen || typeFiltered;

        // Type and search filters combine with AND; subject comparison ignores case so it matches
        // how removed types are compared.
        var filtered = typeFiltered
            ? all.Where(a => string.Equals(a.Subject, selectedFilterType, StringComparison.OrdinalIgnoreCase)).ToList()
            : all;
        if (searched)
            filtered = filtered
                .Where(a => (a.Name ?? "").Contains(searchQuery, StringComparison.OrdinalIgnoreCase)
                         || (a.Display ?? "").Contains(searchQuery, StringComparison.OrdinalIgnoreCase)
                         || (a.Detail ?? "").Contains(searchQuery, StringComparison.OrdinalIgnoreCase))
                .ToList();
        // The "no match" wording only appears when notes exist but are hidden by the search or
        // filter; an empty almanac gets the setup prompt.
        EmptyListLabel.Text = (all.Count > 0 && (searched || typeFiltered))
            ? "No notes match that search or filter."
            : "No almanac notes yet — add the sills, locks and gates for this race.";
        // Untimed notes sort after every timed one by using DateTime.MaxValue; ties, including all
        // untimed notes, keep creation order.
        var rows = filtered
            .OrderBy(a => a.When ?? DateTime.MaxValue)
            .ThenBy(a => a.Created)
            .Select(a => new AlmanacRow(a, editingIds.Contains(a.Id), types, config))
            .ToList();
        // Rows are rebuilt from storage; a form that stays open keeps what was typed in it.
        foreach (var r in rows.Where(r => r.IsEditing))
        {
            var prev = shownRows.FirstOrDefault(p => p.Id == r.Id && p.IsEditing);
            if (prev is null)
                continue;
            (r.EditDetail, r.EditDisplay, r.EditSubject, r.EditRecurring) = (prev.EditDetail, prev.EditDisplay, prev.EditSubject, prev.EditRecurring);
            (r.EditShowOnChart, r.EditDate, r.EditTime) = (prev.EditShowOnChart, prev.EditDate, prev.EditTime);
        }
        shownRows = rows;
        AlmanacList.ItemsSource = rows;

        // Note rows read as commentary, so only the gates/locks count.
        var gateCount = rows.Count(a => a.Kind != AlmanacKind.Note);
        ListHeader.Text = gateCount > 0
            ? $"ALMANAC · {gateCount} GATES"
            : "ALMANAC";
    }

    // ── Adding ──
    async void OnAddClicked(object? sender, EventArgs e)
    {
        var subject = NewTypePicker.SelectedItem as string;
        if (string.IsNullOrWhiteSpace(subject) || subject == "New…")
        {
            await Dialogs.ShowAlert(this, "Add a note", "Pick a type first.", "OK");
            return;
        }

        // The date and time pickers are combined into one moment; if either has no value the note
        // is stored untimed.
        DateTime? when = NewDatePicker.Date is { } d && NewTimePicker.Time is { } t
            ? d + t
            : null;

        var all = FileManager.LoadAlmanac();
        all.Add(new AlmanacEntry
        {
            Name = subject,
            Kind = AlmanacEntry.InferKind(subject),
            CustomKind = subject,
            Display = ClampDisplay(NewDisplayEntry.Text),
            Detail = NewDetailEditor.Text?.Trim() ?? "",
            When = when,
            ShowOnChart = NewChartSwitch.IsToggled,
            Recurring = NewRecurringCheck.IsChecked,
        });
        // The whole list is reloaded and saved back, so each add, edit or delete rewrites the
        // stored almanac.
        FileManager.SaveAlmanac(all);

        ClearNewFields();
        SetAddFormOpen(false);
        Refresh();
    }

    // The add form collapses behind the floating "+" button when not in use, so the
    // list gets the whole screen instead of fighting the form for it.
    void SetAddFormOpen(bool open)
    {
        AddNoteCard.IsVisible = open;
        AddNoteButton.IsVisible = !open;
    }

    void OnShowAddFormClicked(object? sender, EventArgs e)
    {
        SetAddFormOpen(true);
    }

    void OnCancelAddClicked(object? sender, EventArgs e)
    {
        ClearNewFields();
        SetAddFormOpen(false);
    }

    // Resets the add-note card back to its just-opened state for the next entry.
    void ClearNewFields()
    {
        NewDetailEditor.Text = "";
        NewDisplayEntry.Text = "";
        NewTypePicker.SelectedItem = null;
        lastSelectedType = null;
        NewChartSwitch.IsToggled = false;
        NewRecurringCheck.IsChecked = false;
    }

    // ── Editing ──
    async void OnDeleteClicked(object? sender, EventArgs e)
    {
        if ((sender as Button)?.BindingContext is not AlmanacRow row)
            return;
        if (!await Dialogs.ShowAlert(this, "Delete entry?", row.Name, "Delete", "Cancel"))
            return;

        var all = FileManager.LoadAlmanac();
        // Removing the id from editingIds keeps the set from holding ids of notes that no longer
        // exist.
        all.RemoveAll(a => a.Id == row.Id);
        FileManager.SaveAlmanac(all);
        editingIds.Remove(row.Id);
        Refresh();
    }

    void OnEditClicked(object? sender, EventArgs e)
    {
        if ((sender as Button)?.BindingContext is not AlmanacRow row)
            return;
        editingIds.Add(row.Id);
        Refresh();
    }

    void OnCancelEditClicked(object? sender, EventArgs e)
    {
        if ((sender as Button)?.BindingContext is not AlmanacRow row)
            return;
        editingIds.Remove(row.Id);
        Refresh();
    }

    async void OnSaveEditClicked(object? sender, EventArgs e)
    {
        if ((sender as Button)?.BindingContext is not AlmanacRow row)
            return;

        var subject = row.EditSubject?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(subject) || subject == "New…")
        {
            await Dialogs.ShowAlert(this, "Edit entry", "Pick a type first.", "OK");
            return;
        }

        var all = FileManager.LoadAlmanac();
        var target = all.FirstOrDefault(a => a.Id == row.Id);
        // If the note was deleted elsewhere meanwhile, nothing is saved but the edit still closes.
        if (target is not null)
        {
            target.Name = subject;
            target.Kind = AlmanacEntry.InferKind(subject);
            target.CustomKind = subject;
            target.Display = ClampDisplay(row.EditDisplay);
            target.Detail = row.EditDetail.Trim();
            target.Recurring = row.EditRecurring;
            // Unlike adding, an edited note always gets a time, since EditDate and EditTime are
            // added without a null check.
            target.When = row.EditDate + row.EditTime;
            target.ShowOnChart = row.EditShowOnChart;
            FileManager.SaveAlmanac(all);
        }

        editingIds.Remove(row.Id);
        Refresh();
    }

    static string? ClampDisplay(string? s)
    {
        var t = (s ?? "").Trim();
        // Display text is trimmed then cut to 14 characters, e.g. "  Lock gate closes early "
        // becomes "Lock gate clos".
        return t.Length > 14 ? t[..14] : t;
    }
}
