using Microsoft.Maui.ApplicationModel;

namespace SyneVan;

public partial class SnagListPage : ContentPage
{
    bool showDone;
    ChecklistActor actor;
    readonly ProgressiveList<SnagRow> snagList;
    readonly HashSet<Guid> editingIds = new();
    string searchText = "";
    List<SnagRow> currentRows = new();

    public SnagListPage()
    {
        InitializeComponent();
        ((RowModeTemplateSelector)Resources["SnagTemplateSelector"]).EditTemplate = CreateSnagEditTemplate();
        snagList = new ProgressiveList<SnagRow>(SnagsList, null);
        FloatingAdd.Attach(this, AddSnagButton, AddSnagCard);
        NewPriorityPicker.SelectedIndex = 1;
        PriorityFilterPicker.SelectedIndex = 0;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        Refresh();
        // Subscribed only while the page is visible and removed in OnDisappearing, so a hidden
        // page neither refreshes nor stays referenced by the static events.
        ChecklistSync.Changed += OnListChangedElsewhere;
        BoatStateExport.Applied += OnListChangedElsewhere;
    }

    protected override void OnDisappearing()
    {
        ChecklistSync.Changed -= OnListChangedElsewhere;
        BoatStateExport.Applied -= OnListChangedElsewhere;
        base.OnDisappearing();
    }

    void OnListChangedElsewhere()
    {
        // Sync events can arrive off the UI thread; touching controls must happen on the main
        // thread, and the catch keeps a failed refresh from escaping the dispatched callback.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            try
            {
                // Don't disturb a card open for editing or an add form in
                // progress (an entry can be mid-typing).
                if (editingIds.Count > 0 || AddSnagCard.IsVisible)
                    return;
                Refresh();
            }
            catch (Exception e) { CrashLog.Record("Snagging list (refresh after a sync)", e); }
        });
    }

    void Refresh()
    {
        // Who's reading the list — the delete/edit/reorder locks on each row
        // key on it.
        actor = FileManager.CurrentChecklistActor();
        // OrderBy is stable, so within each group the stored sequence is preserved; outstanding
        // items come first because false sorts before true.
        var all = FileManager.LoadSnags().OrderBy(s => s.IsDone).ToList();
        int outstanding = all.Count(s => !s.IsDone);
        int doneCount = all.Count - outstanding;

        // Header count is the *outstanding* load — that's what matters at a glance.
        OutstandingHeader.Text = outstanding == 0 ? "SNAGS" : $"SNAGS · {outstanding} OUTSTANDING";
        ShowDoneButton.IsVisible = doneCount > 0;
        ShowDoneButton.Text = showDone ? "Hide done" : $"Show done ({doneCount})";

        // Picker index 0 means no filter; its order runs High, Medium, Low, which differs from the
        // add and edit pickers where 0 is High and 1 is Medium.
        SnagPriority? priorityFilter = PriorityFilterPicker.SelectedIndex switch
        {
            1 => SnagPriority.High,
            2 => SnagPriority.Medium,
            3 => SnagPriority.Low,
            _ => null
        };

        var rows = all
            .Where(s => showDone || !s.IsDone)
            .Where(s => priorityFilter is null || s.Priority == priorityFilter)
            .Where(s => searchText.Length == 0
                     || s.Description.Contains(searchText, StringComparison.OrdinalIgnoreCase))
            .Select(s => new SnagRow(s, editingIds.Contains(s.Id), actor))
            .ToList();
        // Rows are rebuilt from storage, so a card still open for editing takes what was typed in
        // it from the rows last shown; another row's Edit, a filter or a toggle no longer discards it.
        foreach (var r in rows.Where(r => r.IsEditing))
            if (currentRows.FirstOrDefault(p => p.Id == r.Id && p.IsEditing) is { } prev)
                (r.EditDescription, r.EditPriorityIndex) = (prev.EditDescription, prev.EditPriorityIndex);

        currentRows = rows;

        // The text is always set, but shown only when no rows survive the filters; it
        // distinguishes an empty list, everything done while done items are hidden, and a filter
        // with no matches.
        EmptyHint.Text = all.Count == 0
            ? "Nothing on the snagging list — all shipshape."
            : (!showDone && outstanding == 0)
                ? "Nothing outstanding — every snag is done. Tap “Show done” to see them."
                : "No snags match the filter.";
        EmptyHint.IsVisible = rows.Count == 0;

        // Passes whether the page is scrolled down, presumably so the list can keep the reader's
        // position instead of jumping.
        snagList.Show(rows, PageScroll.ScrollY > 0.5);
    }

    void OnFilterChanged(object sender, EventArgs e)
    {
        searchText = (SearchEntry.Text ?? "").Trim();
        Refresh();
    }

    void OnToggleShowDoneClicked(object sender, EventArgs e) { showDone = !showDone; Refresh(); }

    // Reordering only ever swaps items of the same done state, so the done /
    // outstanding partition stays intact. Only an actor allowed to reorder may
    // change the shared sequence.
    void OnMoveUpClicked(object sender, EventArgs e) => Move(sender, -1);
    void OnMoveDownClicked(object sender, EventArgs e) => Move(sender, +1);

    void Move(object sender, int delta)
    {
        if ((sender as Button)?.BindingContext is not SnagRow row) return;
        // Indices refer to the filtered, displayed rows, so a move swaps with the next visible
        // neighbour, which may not be adjacent in the stored list when a filter or search hides
        // items in between.
        int index = currentRows.FindIndex(r => r.Id == row.Id);
        if (index < 0) return;
        int targetIndex = index + delta;
        if (targetIndex < 0 || targetIndex >= currentRows.Count) return;
        // The actor is fetched afresh rather than using the cached field, so a change of actor
        // since the last refresh is respected.
        if (!ChecklistRights.MayReorder(FileManager.CurrentChecklistActor())) return;

        // Works on a fresh load rather than the rows, so the stored order and any items hidden by
        // filters are kept intact in what gets saved.
        var nestedSnags = FileManager.LoadSnags();
        var snag = nestedSnags.FirstOrDefault(s => s.Id == row.Id);
        var targetSnag = nestedSnags.FirstOrDefault(s => s.Id == currentRows[targetIndex].Id);

        if (snag is null || targetSnag is null) return;

        // Only reorder within the same done / outstanding group
        if (snag.IsDone != targetSnag.IsDone) return;

        nestedSnags.Remove(snag);
        // The target's index is taken after removing the moved item, so +1 on a downward move
        // lands it just after the target and 0 on an upward move lands it just before; either way
        // the two trade places. Example: [A,B,C] moving B down removes B to give [A,C], C is at 1,
        // insert at 2 gives [A,C,B].
        nestedSnags.Insert(nestedSnags.IndexOf(targetSnag) + (delta > 0 ? 1 : 0), snag);

        FileManager.SaveSnags(nestedSnags);
        Refresh();
    }

    // --- Add ---
    async void OnAddClicked(object sender, EventArgs e)
    {
        var description = NewDescriptionEntry.Text?.Trim();
        if (string.IsNullOrWhiteSpace(description))
        {
            await Dialogs.ShowAlert(this, "Add a snag", "Describe the job first.", "OK");
            return;
        }

        // The same capitalisation pass as every other text field.
        description = AutoCapitalize.CapitalizeSentence(description);
        // Any index other than 0 or 2, including -1 for no selection, falls back to Medium.
        var priority = NewPriorityPicker.SelectedIndex switch
        {
            0 => SnagPriority.High,
            2 => SnagPriority.Low,
            _ => SnagPriority.Medium
        };

        var snags = FileManager.LoadSnags();
        snags.Add(new SnagItem { Description = description, Priority = priority });
        FileManager.SaveSnags(snags);

        ClearNewFields();
        SetAddFormOpen(false);
        Refresh();
    }

    // The add form is a floating card, opened by the round +.
    void SetAddFormOpen(bool open)
    {
        AddSnagCard.IsVisible = open;
        AddSnagButton.IsVisible = !open;
    }

    void OnShowAddFormClicked(object sender, EventArgs e) => SetAddFormOpen(true);
    void OnCancelAddClicked(object sender, EventArgs e) { ClearNewFields(); SetAddFormOpen(false); }

    void ClearNewFields()
    {
        NewDescriptionEntry.Text = "";
        NewPriorityPicker.SelectedIndex = 1; // back to MEDIUM — the standard priority
    }

    // --- Toggle done (the ✓ / ↺ button each row carries) ---
    // Only an actor allowed to undo a finish may reopen a done snag.
    async void OnToggleDoneClicked(object sender, EventArgs e)
    {
        if ((sender as Button)?.BindingContext is not SnagRow row) return;

        var snags = FileManager.LoadSnags();
        var snag = snags.FirstOrDefault(s => s.Id == row.Id);
        if (snag is null) return;

        var actor = FileManager.CurrentChecklistActor();
        // Marking an outstanding snag done is never refused here; only reopening a done one is
        // checked. The refresh after refusal resets the row's button state.
        if (snag.IsDone && !ChecklistRights.MayUndoFinish(snag, actor))
        {
            await Dialogs.ShowAlert(this, "Reopen snag", UndoRefusal(snag), "OK");
            Refresh();
            return;
        }

        snag.IsDone = !snag.IsDone;
        FileManager.SaveSnags(snags);
        Refresh();
    }

    // --- Delete (shown on the expanded edit panel) ---
    async void OnDeleteClicked(object sender, EventArgs e)
    {
        if ((sender as Button)?.BindingContext is not SnagRow row) return;
        // The confirmation comes before loading, so the load reflects any sync that landed while
        // the dialog was open.
        if (!await Dialogs.ShowAlert(this, "Delete snag?", row.Description, "Delete", "Cancel")) return;

        var snags = FileManager.LoadSnags();

        var snag = snags.FirstOrDefault(s => s.Id == row.Id);
        // A snag already gone from storage skips the rights check and the RemoveAll simply removes
        // nothing.
        if (snag is not null && !ChecklistRights.MayDelete(snag, FileManager.CurrentChecklistActor()))
        {
            await Dialogs.ShowAlert(this, "Delete snag", NotYoursRefusal(snag), "OK");
            editingIds.Remove(row.Id);
            Refresh(); // collapse the card now that delete is off the panel
            return;
        }

        snags.RemoveAll(s => s.Id == row.Id);
        FileManager.SaveSnags(snags);
        editingIds.Remove(row.Id);
        Refresh();
    }

    // --- Edit (the row's pencil) ---
    // Only an actor allowed to edit the snag may change it.
    void OnEditClicked(object sender, EventArgs e)
    {
        if ((sender as Button)?.BindingContext is not SnagRow row) return;
        // Rows in editingIds are built expanded, and while any id is present, external sync
        // refreshes are skipped.
        editingIds.Add(row.Id);
        Refresh();
    }

    void OnCancelEditClicked(object sender, EventArgs e)
    {
        if ((sender as Button)?.BindingContext is not SnagRow row) return;
        editingIds.Remove(row.Id);
        Refresh();
    }

    async void OnSaveEditClicked(object sender, EventArgs e)
    {
        if ((sender as Button)?.BindingContext is not SnagRow row) return;
        // EditDescription is assumed non-null here; Trim on null would throw.
        var description = row.EditDescription.Trim();
        if (string.IsNullOrWhiteSpace(description))
        {
            await Dialogs.ShowAlert(this, "Edit snag", "Describe the job first.", "OK");
            return;
        }

        var snags = FileManager.LoadSnags();
        var snag = snags.FirstOrDefault(s => s.Id == row.Id);
        // Rights are checked against the latest actor at save time, not when the edit panel
        // opened.
        if (snag is not null && !ChecklistRights.MayEdit(snag, FileManager.CurrentChecklistActor()))
        {
            await Dialogs.ShowAlert(this, "Edit snag", NotYoursRefusal(snag), "OK");
            editingIds.Remove(row.Id);
            Refresh(); // collapse the card now that editing is off
            return;
        }

        // If the snag vanished meanwhile, the edit is dropped silently and the card just closes.
        if (snag is not null)
        {
            snag.Description = AutoCapitalize.CapitalizeSentence(description);
            snag.Priority = row.EditPriorityIndex switch
            {
                0 => SnagPriority.High,
                2 => SnagPriority.Low,
                _ => SnagPriority.Medium
            };
            FileManager.SaveSnags(snags);
        }

        editingIds.Remove(row.Id);
        Refresh();
    }

    // Shared refusals — who's locked out of one snag, in plain English.
    static string NotYoursRefusal(SnagItem snag)
        => !string.IsNullOrWhiteSpace(snag.CreatedByName)
            ? snag.CreatedByName.Trim() + " added this snag, so only they, the owner or an admin can change or delete it."
            : "Only the owner and admins can change this snag.";

    static string UndoRefusal(SnagItem snag)
        => !string.IsNullOrWhiteSpace(snag.DoneByName)
            ? snag.DoneByName.Trim() + " marked this snag done, so only they, the owner or an admin can reopen it."
            : "Only the owner and admins can reopen this snag.";
}
