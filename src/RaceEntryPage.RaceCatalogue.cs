/*
 * Shows a modal list of catalogue races for one format, so the user can tick which races belong to
 * the current activity and which one is the main race. OnAppearing seeds the search box and date
 * pickers once and calls Reload, which fetches from RaceService, applies RaceFilter and rebuilds
 * both the rows and the snapshot dictionaries of original flags. Ticking a main race calls the
 * service at once, while OnSaveClicked sends only the differences from the snapshot and then
 * closes the page. Search, date and clear-date handlers share searchCts, so a newer filter change
 * cancels a pending debounced reload.
 */
using SyneVan.Services;
using System.Collections.ObjectModel;
using System.Globalization;

namespace SyneVan;

public partial class RaceEntryPage : ContentPage
{
    /// <summary>
    /// Row view-model whose checkbox state starts from the entry's InActivity and IsMainRace flags
    /// and raises PropertyChanged, so code that sets IsMain on other rows updates their bound
    /// checkboxes.
    /// </summary>
    sealed class RaceRow : System.ComponentModel.INotifyPropertyChanged
    {
        static readonly CultureInfo Culture = CultureInfo.GetCultureInfo("en-AU");

        bool inThisRace, isMain;

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        public RaceRow(RaceCatalogueEntry entry)
        {
            Entry = entry;
            inThisRace = entry.InActivity;
            isMain = entry.IsMainRace;
        }
        public RaceCatalogueEntry Entry { get; }
        public bool CanEdit => Entry.IsMine;

        public string Name => Entry.RacerName;
        /// <summary>
        /// The date part uses en-AU day, abbreviated month and four-digit year, or "no date" when
        /// Date is null.
        /// </summary>
        public string Detail => $"{Entry.City} · {Entry.RaceKmCombo} · {(Entry.Date.HasValue ? Entry.Date.Value.ToString("dd MMM yyyy", Culture) : "no date")}";

        public bool InThisRace { get => inThisRace; set => SetProperty(ref inThisRace, value); }
        public bool IsMain { get => isMain; set => SetProperty(ref isMain, value); }

        void SetProperty<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string name = null)
        {
            // Returning on an equal value suppresses the event, so writing a flag that is already
            // set does not re-notify the bound checkbox.
            if (EqualityComparer<T>.Default.Equals(field, value)) return;
            field = value;
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
        }
    }

    readonly RaceService raceService;
    readonly string format;
    readonly string initialQuery;
    readonly string initialDateFrom;
    readonly string initialDateTo;
    readonly ObservableCollection<RaceRow> rows = new();
    /// <summary>
    /// Snapshots of each row's flags keyed by RaceKey with ordinal comparison, refilled in the same
    /// loop as rows, so OnSaveClicked can index them for every row.
    /// </summary>
    readonly Dictionary<string, bool> originalIncluded = new(StringComparer.Ordinal);
    readonly Dictionary<string, bool> originalMain = new(StringComparer.Ordinal);
    /// <summary>
    /// Set on first appearance so returning to this page does not reset the pickers or discard
    /// unsaved ticks.
    /// </summary>
    bool initialised;
    CancellationTokenSource searchCts;

    public RaceEntryPage(RaceService raceService, string format = AppData.Format,
        string initialQuery = null, string initialDateFrom = null, string initialDateTo = null)
    {
        InitializeComponent();
        this.raceService = raceService;
        this.format = format;
        this.initialQuery = initialQuery;
        this.initialDateFrom = initialDateFrom;
        this.initialDateTo = initialDateTo;
        connectivity.Bind(raceService);
        list.ItemsSource = rows;
        // Each row places the name in column 0, the in-race checkbox in the 72-wide column and the
        // main checkbox in the 112-wide column, with a one-pixel divider spanning all three
        // columns in the second grid row.
        list.ItemTemplate = new DataTemplate(() =>
        {
            Grid root = new()
            {
                ColumnDefinitions = new ColumnDefinitionCollection { new(GridLength.Star), new(72), new(112) },
                RowDefinitions = new RowDefinitionCollection { new(GridLength.Auto), new(GridLength.Auto) },
                ColumnSpacing = 8,
                RowSpacing = 4,
                Padding = new Thickness(0, 4, 0, 0),
            };
            Label name = new() { VerticalOptions = LayoutOptions.Center };
            name.SetBinding(Label.TextProperty, nameof(RaceRow.Name));
            root.Add(name, 0, 0);
            BoxView line = new() { HeightRequest = 1 };
            line.SetDynamicResource(BoxView.ColorProperty, "BrandStroke");
            Grid.SetRow(line, 1);
            Grid.SetColumnSpan(line, 3);
            root.Add(line);
            root.Add(CreateRowCheckBox(nameof(RaceRow.InThisRace), OnInThisRaceChanged), 1, 0);
            root.Add(CreateRowCheckBox(nameof(RaceRow.IsMain), OnIsMainChanged), 2, 0);
            return root;
        });
    }

    static CheckBox CreateRowCheckBox(string path, EventHandler<CheckedChangedEventArgs> changed)
    {
        CheckBox box = new()
        {
            Scale = 0.8,
            WidthRequest = 32,
            HeightRequest = 32,
            MinimumWidthRequest = 0,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
        };
        // The IsChecked binding carries ticks back to the row, and IsEnabled follows CanEdit, so
        // only the user's own entries can be changed.
        box.SetBinding(CheckBox.IsCheckedProperty, path);
        box.CheckedChanged += changed;
        box.SetBinding(VisualElement.IsEnabledProperty, nameof(RaceRow.CanEdit));
        return box;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        if (initialised)
            return;
        initialised = true;
        originalIncluded.Clear();
        originalMain.Clear();
        // Bounds are parsed with the invariant culture; a blank or unparsable value leaves the
        // picker untouched.
        if (!string.IsNullOrWhiteSpace(initialDateFrom) && DateTime.TryParse(initialDateFrom, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime from))
            dateFromPicker.Date = from.Date;
        if (!string.IsNullOrWhiteSpace(initialDateTo) && DateTime.TryParse(initialDateTo, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime to))
            dateToPicker.Date = to.Date;
        if (!string.IsNullOrWhiteSpace(initialQuery))
            searchBox.Text = initialQuery;
        try
        {
            // A service failure on first load leaves the list empty and shows the message instead
            // of throwing from async void.
            await Reload(initialQuery ?? string.Empty);
        }
        catch (RaceServiceException rse)
        {
            findError.Text = rse.Message;
        }
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // Only the debounce delay observes this token, so a Reload already past its delay still
        // finishes.
        searchCts?.Cancel();
    }

    async Task Reload(string query)
    {
        raceService.SuggestRefreshForCurrentSearch();
        // Results are filtered again locally by query and by a date range running from the start
        // of the From day to the end of the To day.
        IReadOnlyList<RaceCatalogueEntry> entries = await raceService.SearchCatalogueAsync(format, query);
        DateTime? dateFrom = RaceFilter.ParseDateBound(dateFromPicker.Date, endOfDay: false);
        DateTime? dateTo = RaceFilter.ParseDateBound(dateToPicker.Date, endOfDay: true);
        entries = RaceFilter.Apply(entries, query, dateFrom, dateTo);
        // Rebuilding discards any unsaved ticks on rows from the previous search.
        rows.Clear();
        originalIncluded.Clear();
        originalMain.Clear();
        foreach (RaceCatalogueEntry entry in entries)
        {
            originalIncluded[entry.RaceKey] = entry.InActivity;
            originalMain[entry.RaceKey] = entry.IsMainRace;
            rows.Add(new RaceRow(entry));
        }
        bool any = rows.Count > 0;
        findError.Text = any ? string.Empty : "No races match. Clear the search or type a different one.";
        // Save is disabled when the filtered list is empty.
        saveButton.IsEnabled = any;
    }

    void OnInThisRaceChanged(object sender, CheckedChangedEventArgs e)
    {
        // Unticking "in this race" on one of the user's own entries also clears its main flag.
        if (sender is CheckBox { BindingContext: RaceRow row } && row.Entry.IsMine && !row.InThisRace)
            row.IsMain = false;
    }

    async void OnIsMainChanged(object sender, CheckedChangedEventArgs e)
    {
        // Acts only when a row has just been ticked as main and was not already main in the
        // catalogue; unticking returns here, which also stops the sync loop below from recursing.
        if (sender is not CheckBox { BindingContext: RaceRow row } || !row.IsMain || row.Entry.IsMainRace)
            return;
        saveButton.IsEnabled = false;
        findError.Text = string.Empty;
        try
        {
            // The service returns the full list after the change; any row missing from it is
            // treated as not main.
            IReadOnlyList<RaceCatalogueEntry> all = await raceService.MakeMainRaceAsync(row.Entry.RaceKey, format);
            foreach (RaceRow each in rows)
            {
                bool main = all.FirstOrDefault(r => string.Equals(r.RaceKey, each.Entry.RaceKey, StringComparison.Ordinal))?.IsMainRace == true;
                // The clicked row is skipped so its fresh tick is not overwritten.
                if (!ReferenceEquals(each, row) && each.IsMain != main) each.IsMain = main;
            }
        }
        catch (RaceServiceException rse)
        {
            // On failure the tick is reverted so the row matches the service again.
            row.IsMain = false;
            findError.Text = rse.Message;
        }
        saveButton.IsEnabled = true;
    }

    async void OnSaveClicked(object sender, EventArgs e)
    {
        saveButton.IsEnabled = false;
        findError.Text = string.Empty;
        try
        {
            // Only changed rows are sent: if two rows were false and true and are now true and
            // true, the dictionary holds just the first key with true.
            Dictionary<string, bool> included = rows
                .Where(r => r.InThisRace != originalIncluded[r.Entry.RaceKey])
                .Select(r => new KeyValuePair<string, bool>(r.Entry.RaceKey, r.InThisRace))
                .ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);

            // Only the first row whose main flag differs from the snapshot is considered, and the
            // main race is cleared only when that row was unticked; a newly ticked main was
            // already saved by OnIsMainChanged.
            RaceRow main = rows.FirstOrDefault(r => r.IsMain != originalMain[r.Entry.RaceKey]);
            if (main is not null && !main.IsMain)
                await raceService.ClearMainRaceAsync(main.Entry.RaceKey, format);

            if (included.Count > 0)
                await raceService.SaveActivityAsync(format, included);

            // Fire and forget: try to upload your own recordings any time you
            // add one to an activity.
            _ = raceService.UploadEligibleRacesIfNeededAsync();
            // The page closes only after both calls succeed; a failure keeps it open and
            // re-enables Save.
            await Navigation.PopModalAsync();
        }
        catch (RaceServiceException rse)
        {
            findError.Text = rse.Message;
            saveButton.IsEnabled = true;
        }
    }

    async void OnCancelClicked(object sender, EventArgs e)
    {
        searchCts?.Cancel();
        await Navigation.PopModalAsync();
    }

    async void OnSearchChanged(object sender, TextChangedEventArgs e)
    {
        searchCts?.Cancel();
        // The new source is stored before the delay, so the next keystroke can cancel this one;
        // only the last keystroke within 300 ms reaches Reload.
        CancellationTokenSource cts = searchCts = new CancellationTokenSource();
        try
        {
            // Debounce each keystroke so a fast typist isn't hammering the service
            // (or, on cache fallback, re-filtering the whole list) per letter.
            await Task.Delay(300, cts.Token);
            await Reload(e.NewTextValue ?? string.Empty);
        }
        catch (TaskCanceledException)
        {
            // A newer keystroke or the filter controls replaced this search.
        }
        catch (RaceServiceException rse)
        {
            findError.Text = rse.Message;
        }
    }

    async void OnDateFilterChanged(object sender, DateChangedEventArgs e)
    {
        searchCts?.Cancel();
        CancellationTokenSource cts = searchCts = new CancellationTokenSource();
        try
        {
            // Reloads with the current search text, so changes to the text and to the dates apply
            // together.
            await Task.Delay(250, cts.Token);
            await Reload(searchBox.Text ?? string.Empty);
        }
        catch (TaskCanceledException)
        {
            // Another filter click won the race; it will reload with the latest range.
        }
        catch (RaceServiceException rse)
        {
            findError.Text = rse.Message;
        }
    }

    async void OnClearDatesClicked(object sender, EventArgs e)
    {
        // A pending debounced search is cancelled, then the list is reloaded at once with no
        // delay.
        searchCts?.Cancel();
        dateFromPicker.Date = null;
        dateToPicker.Date = null;
        try
        {
            await Reload(searchBox.Text ?? string.Empty);
        }
        catch (RaceServiceException rse)
        {
            findError.Text = rse.Message;
        }
    }
}
