namespace SyneVan;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class MaintenanceLogPage : ContentPage
{
    // Editing is local to this page: hold the Ids currently being edited in a
    // HashSet rather than stuffing per-row state (IsEditing etc.) onto Models.
    private readonly HashSet<Guid> editingIds = new();
    // The rows last shown, so typed text in forms still open survives a Refresh.
    private List<ItemRow> shownRows = new();

    public MaintenanceLogPage()
    {
        InitializeComponent();
        FloatingAdd.Attach(this, AddItemButton, AddItemCard);
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Read-only crew skip the admin gate, and the defaults below are only seeded when writing
        // is allowed.
        if (!CrewReadOnly.IsReadOnly && !await AdminGate.GuardAsync(this)) return;

        if (FileManager.LoadMaintenance().Count == 0 && !CrewReadOnly.IsReadOnly)
            FileManager.SaveMaintenance(MaintenanceItem.Defaults());
        Refresh();
        // Runs after Refresh so it also covers the freshly bound rows.
        ReadOnlyLock.Apply(this);
    }

    private void Refresh()
    {
        // Rows are rebuilt from storage on every refresh; a form that stays open keeps what was
        // typed in it, so another row's edit, save, cancel or delete doesn't discard it.
        var rows = FileManager.LoadMaintenance()
            .OrderBy(i => i.Name, StringComparer.OrdinalIgnoreCase)
            .Select(i => new ItemRow(i, editingIds.Contains(i.Id)))
            .ToList();
        foreach (var r in rows.Where(r => r.IsEditing))
            if (shownRows.FirstOrDefault(p => p.Id == r.Id && p.IsEditing) is { } prev)
                (r.EditName, r.EditNotes, r.EditLastServiced) = (prev.EditName, prev.EditNotes, prev.EditLastServiced);
        shownRows = rows;
        ItemsList.ItemsSource = rows;
        // The count is shown only when there are rows, so an empty list keeps the bare header.
        ListHeader.Text = rows.Count == 0 ? "ITEMS" : $"ITEMS · {rows.Count}";
    }

    private void OnAddClicked(object sender, EventArgs e)
    {
        var name = NewNameEntry.Text?.Trim();
        if (string.IsNullOrWhiteSpace(name)) return;
        var items = FileManager.LoadMaintenance();
        items.Add(new MaintenanceItem { Name = name });
        FileManager.SaveMaintenance(items);
        NewNameEntry.Text = "";
        SetAddFormOpen(false);
        Refresh();
    }

    private void SetAddFormOpen(bool open)
    {
        AddItemCard.IsVisible = open;
        AddItemButton.IsVisible = !open;
    }

    private void OnShowAddFormClicked(object sender, EventArgs e) => SetAddFormOpen(true);

    private void OnCancelAddClicked(object sender, EventArgs e)
    {
        NewNameEntry.Text = "";
        SetAddFormOpen(false);
    }

    private async void OnDeleteClicked(object sender, EventArgs e)
    {
        // The row comes from the button's binding context, which the template sets to the ItemRow;
        // anything else is ignored.
        if ((sender as Button)?.BindingContext is not ItemRow row) return;

        if (!await Dialogs.ShowAlert(this, "Delete item?", row.Name, "Delete", "Cancel")) return;

        var items = FileManager.LoadMaintenance();
        items.RemoveAll(i => i.Id == row.Id);
        FileManager.SaveMaintenance(items);
        // The deleted Id is removed from the edit set too, so a stale Id does not linger there.
        editingIds.Remove(row.Id);
        Refresh();
    }

    private void OnEditClicked(object sender, EventArgs e)
    {
        if ((sender as Button)?.BindingContext is not ItemRow row) return;
        editingIds.Add(row.Id);
        Refresh();
    }

    private void OnCancelEditClicked(object sender, EventArgs e)
    {
        if ((sender as Button)?.BindingContext is not ItemRow row) return;
        editingIds.Remove(row.Id);
        Refresh();
    }

    private async void OnSaveEditClicked(object sender, EventArgs e)
    {
        if ((sender as Button)?.BindingContext is not ItemRow row) return;
        var name = row.EditName.Trim();
        if (string.IsNullOrWhiteSpace(name)) { await Dialogs.ShowAlert(this, "Edit item", "Give it a name first.", "OK"); return; }
        var items = FileManager.LoadMaintenance();
        var item = items.FirstOrDefault(i => i.Id == row.Id);
        // The item may have been removed from storage since the row was built; the edit is then
        // dropped but the row still leaves edit mode.
        if (item is not null)
        {
            item.Name = name;
            item.Notes = row.EditNotes.Trim();
            item.LastServiced = row.EditLastServiced;
            FileManager.SaveMaintenance(items);
        }
        editingIds.Remove(row.Id);
        Refresh();
    }

    // Row wrapper: viewing/editing state + a helper so the template can show the
    // last-serviced date in a colour that reflects how recent it is.
    private class ItemRow
    {
        private readonly MaintenanceItem item;

        public ItemRow(MaintenanceItem item, bool isEditing)
        {
            this.item = item;
            IsEditing = isEditing;
            EditName = item.Name;
            EditNotes = item.Notes;
            // Never-serviced items open the date picker on today, so saving them records today as
            // their last service.
            EditLastServiced = item.LastServiced ?? DateTime.Today;
        }

        public Guid Id => item.Id;
        public bool CanEdit => !CrewReadOnly.IsReadOnly;
        public string Name => item.Name;
        public string Notes => item.Notes;
        public bool HasNotes => !string.IsNullOrWhiteSpace(item.Notes);
        public string LastServicedLabel => item.LastServicedLabel;
        // Recent (< 1 year) reads muted; older or never amber — a nudge to keep it
        // topped up, since permanent gear needs servicing every year.
        public Color LastServicedColor => item.LastServiced is { } d && d > DateTime.Today.AddYears(-1)
            ? (Color)Application.Current.Resources["BrandMuted"]
            : (Color)Application.Current.Resources["BrandAmber"];
        public bool IsEditing { get; }
        public bool IsViewMode => !IsEditing;
        public string EditName { get; set; }
        public string EditNotes { get; set; }
        public DateTime EditLastServiced { get; set; }
    }
}
