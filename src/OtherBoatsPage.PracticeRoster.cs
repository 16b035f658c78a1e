namespace SyneVan;

/// <summary>Converts IsRunning (bool) to button text ("Start coach" / "Stop coach").</summary>
public class BoolNegationConverter : IValueConverter
{
    /// <summary>
    /// True shows "Stop coach"; anything else, including null, shows "Start coach".
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => value is true ? "Stop coach" : "Start coach";

    public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => value is "Stop coach";
}

/// <summary>
/// "Other boats" roster for the Handicap practice fleet: a searchable list of
/// sail numbers + class + rating.
/// </summary>
public partial class OtherBoatsPage : ContentPage
{
    public OtherBoatsPage()
    {
        InitializeComponent();
    }

    /// <summary>Loads the roster of known boats.</summary>
    protected override void OnAppearing()
    {
        base.OnAppearing();
        Reload();
    }

    void Reload()
    {
        var all = AppStorage.Load<List<CompetitorEntry>>(AppKeys.PracticeFleet) ?? new();
        // Rows with both sail number and name blank are dropped. The rest sort by sail number, or
        // by name when the sail is blank, ignoring case.
        _allComps = all.Where(c => c.SailNumber.Trim().Length > 0 || c.Name.Trim().Length > 0)
                       .OrderBy(c => c.SailNumber.Trim().Length > 0 ? c.SailNumber : c.Name,
                                StringComparer.OrdinalIgnoreCase)
                       .ToList();
        // Falls back to the first filter entry whenever the current selection isn't an integer
        // string, so ApplyFilter always has a selection.
        if (!int.TryParse(ClassFilterPicker.SelectedItem as string, out _)) ClassFilterPicker.SelectedIndex = 0;
        ApplyFilter();
        // The rota loads off the UI thread only when a schedule exists and no rota is loaded yet.
        // The index rebuild and re-filter go back through the Dispatcher because ApplyFilter
        // touches page controls.
        if (Fleets.Instance.Schedule != null && Fleets.Instance.Rota == null)
            _ = Task.Run(async () =>
            {
                await Fleets.Instance.LoadRotaAsync();
                await Dispatcher.DispatchAsync(() => { Fleets.Instance.BuildCompetitorIndex(); ApplyFilter(); });
            });
    }

    /// <summary>Incrementally re-filters + re-renders as the search text changes.</summary>
    void OnSearchChanged(object? sender, TextChangedEventArgs e) => ApplyFilter();

    class BoatRow
    {
        public string Name { get; set; } = "";
        public string SailNumber { get; set; } = "";
        public string ClassName { get; set; } = "";
        /// <summary>Boat type / model as entered on the directory row (e.g. "J/122"); empty if not recorded.</summary>
        public string BoatType { get; set; } = "";
        /// <summary>Master sail-no. Empty if this boat isn't on the master list.</summary>
        public string JibrefNo { get; set; } = "";
        public string TccText { get; set; } = "";
        public int? Mast { get; set; }
    }

    /// <summary>
    /// Sail number of the row being edited, matched trimmed and case-insensitively; null means the
    /// form is adding a new boat.
    /// </summary>
    string? _editingSail;

    /// <summary>Toggles the practice fleet caption.</summary>
    async void OnPracticeFleetClicked(object? sender, EventArgs e)
    {
        PracticeFleetCaption.IsVisible = !PracticeFleetCaption.IsVisible;
        await PracticeFleetButton.ScaleToAsync(0.92, 60, Easing.CubicOut); await PracticeFleetButton.ScaleToAsync(1.0, 90, Easing.CubicOut);
    }

    /// <summary>Shows the Add a boat form, clearing any prior (possibly edit-mode) state.</summary>
    async void OnShowAddFormClicked(object? sender, EventArgs e)
    {
        NewNameEntry.Text = NewBoatTypeEntry.Text = NewSailNumberEntry.Text = "";
        NewRatingEntry.Text = NewMastHeightEntry.Text = "";
        NewClassPicker.SelectedIndex = 0;
        _editingSail = null;
        ShowAddForm();
        await AddBoatButton.ScaleToAsync(0.92, 60, Easing.CubicOut); await AddBoatButton.ScaleToAsync(1.0, 90, Easing.CubicOut);
    }

    /// <summary>Hides the Add a boat form and clears the New* fields (including the sail number).</summary>
    async void OnCancelAddClicked(object? sender, EventArgs e)
    {
        HideAddForm();
        NewNameEntry.Text = NewBoatTypeEntry.Text = NewSailNumberEntry.Text = "";
        NewRatingEntry.Text = NewMastHeightEntry.Text = "";
        NewClassPicker.SelectedIndex = 0;
        _editingSail = null;
        await ActionButton.Ripple(sender as VisualElement);
    }

    /// <summary>Validates and persists a new boat (or an edit of an existing one).</summary>
    async void OnAddCompetitorClicked(object? sender, EventArgs e)
    {
        await ActionButton.Ripple(AddBoatCard);   // let the press play out before the UI mutation below

        string sail = NewSailNumberEntry.Text?.Trim() ?? "";
        string name = NewNameEntry.Text?.Trim() ?? "";
        string? cls = NewClassPicker.SelectedItem as string;
        string rating = NewRatingEntry.Text?.Trim() ?? "";
        string boatType = NewBoatTypeEntry.Text?.Trim() ?? "";
        // An empty type picker means Non-Spin for IRC and an empty kind for any other class.
        string ratingKind = NewTypePicker.SelectedItem as string ?? (cls == "IRC" ? "Non-Spin" : "");

        if (name.Length == 0)   { Toast("Enter a boat name"); return; }      // required
        if (cls == null)        { Toast("Choose a class (IRC or PHRF)"); return; }
        if (rating.Length == 0) { Toast("Enter a rating"); return; }
        if (rating.Length > 0 && !double.TryParse(rating, out _)) { Toast("Rating must be a number"); return; }
        double? mast = null;
        // Mast height is optional: blank leaves it null, and zero, negative or unparseable input
        // aborts the save.
        if (NewMastHeightEntry.Text is { Length: > 0 } mhRaw)
        {
            if (!double.TryParse(mhRaw.Trim(), out double mhVal) || mhVal <= 0) { Toast("Mast height (Plan B) must be a positive number"); return; }
            mast = mhVal;
        }

        var list = AppStorage.Load<List<CompetitorEntry>>(AppKeys.PracticeFleet) ?? new();

        if (_editingSail == null)
        {
            // The duplicate check runs only for a non-blank sail number, so boats without one
            // never collide and two boats may share a name.
            var existing = list.Find(c => sail.Length > 0 && string.Equals(c.SailNumber.Trim(), sail, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
            {
                string msg = sail.Length > 0 ? $"Sail number \"{sail}\" is already in the Boat Directory." : "That name is already in the Boat Directory.";
                Toast(msg + " Tap it to edit, or change the sail number.");
                return;
            }
        }

        if (_editingSail != null)
        {
            // The row is found by the sail number it had when editing began, so changing the sail
            // number in the form still updates that row. If no row matches, nothing changes, yet
            // the form still closes and the list is saved.
            int idx = list.FindIndex(c => string.Equals(c.SailNumber.Trim(), _editingSail, StringComparison.OrdinalIgnoreCase));
            if (idx >= 0)
            {
                var old = list[idx];
                // A stored TCC of "1.012" gives 1.012; an unparseable value falls back to 0.90.
                // Invariant culture keeps the decimal point independent of device locale.
                double kgTcc = double.TryParse(old.TCC, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var _kf) ? _kf : 0.90;
                bool nameChanged = !string.Equals((old.Name ?? "").Trim(), name, StringComparison.OrdinalIgnoreCase);
                bool ratingChanged = !string.Equals((old.TCC ?? "").Trim(), rating, StringComparison.OrdinalIgnoreCase);
                double newKg = BoatClassService.KgForRating(ratingKind, rating) ?? kgTcc;
                // A rating-only change keeps the record and its other fields via a with-copy.
                // Otherwise the entry is rebuilt; a name change also drops B and Id so it gets a
                // fresh identity.
                var updated = !nameChanged && ratingChanged
                    ? old with { TCC = rating, TCC_Type = ratingKind, Mast = mast, BoatType = boatType }
                    : CompetitorEntry.ForRace(name, sail.Length > 0 ? sail : null, cls, rating, ratingKind, mast, newKg,
                        old.Er, old.E, old.A, nameChanged ? null : old.B, id: nameChanged ? null : old.Id, boatType: boatType);
                // Edit keeps the same JibrefNo: Sanitize only moves/newly-assigns when the sail number actually changes.
                CompetitorCatalog.Sanitize(updated);
                list[idx] = updated;
            }
        }
        else
        {
            // New boats without a known rating factor default to 0.90.
            double newKg = BoatClassService.KgForRating(ratingKind, rating) ?? 0.90;
            // The id joins the trimmed lower-case name and upper-case class: "Blue Moon" in IRC
            // gives "blue moon|IRC".
            var newEntry = CompetitorEntry.ForRace(name, sail.Length > 0 ? sail : null, cls, rating, ratingKind, mast, newKg,
                id: name.Trim().ToLowerInvariant() + "|" + cls.ToUpperInvariant());
            // Sanitize runs only when there is a sail number to catalog.
            if (sail.Length > 0) CompetitorCatalog.Sanitize(newEntry);
            list.Add(newEntry);
        }
        // Saved before Reload so the reload reads this change; the competitor index is rebuilt
        // afterwards from the same store.
        AppStorage.Save(AppKeys.PracticeFleet, list);
        HideAddForm();
        NewNameEntry.Text = ""; NewBoatTypeEntry.Text = ""; NewSailNumberEntry.Text = ""; NewRatingEntry.Text = ""; NewMastHeightEntry.Text = "";
        NewClassPicker.SelectedIndex = 0;
        NewTypePicker.SelectedItem = "Non-Spin";
        _editingSail = null;
        Reload();
        Fleets.Instance.BuildCompetitorIndex();
    }

    /// <summary>Picking a class sets which rating-type picker (TCC for IRC, s/nm for PHRF) is visible.</summary>
    void OnNewClassPicked(object? sender, EventArgs e)
    {
        string? cls = NewClassPicker.SelectedItem as string;
        // Classes other than IRC and PHRF leave the type picker empty.
        NewTypePicker.SelectedItem = cls == "IRC" ? "Non-Spin" : (cls == "PHRF" ? "s/nm" : null);
    }
}
