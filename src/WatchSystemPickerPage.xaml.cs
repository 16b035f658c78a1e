using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;

namespace SyneVan;

// Lets the admin browse all watch systems, preview how each one would look, and choose which one
// to use, either for the whole race or for a single switch-over.
public partial class WatchSystemPickerPage : ContentPage
{
    /// <summary>
    /// Set while RefreshList refills the author picker, so the SelectedIndexChanged events raised
    /// by that refill don't overwrite authorFilter or rebuild the list a second time.
    /// </summary>
    private bool syncingAuthorFilter;
    private readonly int changeoverIndex;
    /// <summary>
    /// Guards against a double tap pushing two tour pages before the first PushAsync finishes.
    /// </summary>
    private bool openingTour;

    private bool ForChangeover => changeoverIndex >= 0;

    /// <summary>
    /// Every loaded row, before the author filter. Expand and collapse works on this list, so a
    /// card hidden by the filter is still closed when another card opens.
    /// </summary>
    List<WatchSystemRow> allRows = new();
    List<WatchSystemRow> rows = new();
    string authorFilter = "all";

    // changeoverIndex < 0 (the default): this page picks the single
    // WatchSystemCode + RollingShifts + IncludeStandby for the whole race.
    // changeoverIndex >= 0 (0 for "First switch-over", 1 for "Second
    // switch-over", ...): instead of changing the single system, this page
    // stores the chosen code into SystemChangeovers[changeoverIndex].SystemCode
    // for that one switch-over only.
    public WatchSystemPickerPage(int changeoverIndex = -1)
    {
        InitializeComponent();
        this.changeoverIndex = changeoverIndex;
        if (ForChangeover)
        {
            // changeoverIndex is zero-based and the ordinal is one-based, so index 0 gives "First"
            // and index 5 gives "#6".
            string ordinal = Ordinal(changeoverIndex + 1);
            Title = "Switch-over Pattern";
            PickerNavBar.PageTitle = "Switch-over Pattern";
            PickerHeaderLabel.Text = ordinal.ToUpperInvariant() + " SWITCH-OVER";
            PickerHeaderHint.Text =
                "Tap a pattern to run from this switch-over until the next one (or the finish).";
        }
    }

    static string Ordinal(int n) => n switch
    {
        1 => "First",
        2 => "Second",
        3 => "Third",
        4 => "Fourth",
        5 => "Fifth",
        _ => $"#{n}",
    };

    /// <summary>
    /// Runs on every return to this page, so a pattern copied, edited or chosen on a pushed page
    /// shows up without any extra refresh call.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        await RefreshList();
    }

    // Reads one switch-over's system code out of a config's list, empty string
    // if that index doesn't exist.
    internal static string CodeAt(WatchSystemConfig config, int index) =>
        index >= 0 && index < config.SystemChangeovers.Count
            ? config.SystemChangeovers[index].SystemCode
            : "";

    async Task RefreshList()
    {
        // The loaded list may be mutable, because a chosen system missing from it gets added
        // below.
        var systems = await WatchSystems.LoadAllAsync();
        var config = WatchSystemConfig.LoadFromPreferences();
        // For the whole-race case this is the race-wide selection (empty means
        // none chosen); for a per-switch-over pick it reads that one
        // switch-over's own code.
        string chosenCode = ForChangeover
            ? CodeAt(config, changeoverIndex)
            : config.SelectedSystemCode;

        // If the chosen system isn't in the loaded list, look it up separately
        // so its row still shows as the chosen one.
        if (!string.IsNullOrEmpty(chosenCode) &&
            !systems.Any(s => string.Equals(s.Code, chosenCode,
                StringComparison.OrdinalIgnoreCase)))
        {
            var merged = await WatchSystems.FindAsync(chosenCode);
            if (merged != null) systems.Add(merged);
        }

        // Sorted by code with case ignored, the same comparison used for the chosen match, so a
        // stored code in a different case still marks its row as CHOSEN.
        allRows = systems
            .OrderBy(s => s.Code, StringComparer.OrdinalIgnoreCase)
            .Select(s => new WatchSystemRow
            {
                Definition = s,
                IsCustom = !s.IsBuiltIn,
                IsChosen = string.Equals(s.Code, ForChangeover
                    ? CodeAt(config, changeoverIndex)
                    : config.SelectedSystemCode,
                    StringComparison.OrdinalIgnoreCase),
                HandoverLeadMinutes = config.HandoverLeadMinutes,
            }).ToList();

        // Author filter dropdown, with this page's own filter key
        // (authorFilter). Only shown when there's more than one author to
        // choose between.
        var options = SystemAuthorFilter.OptionsFor(systems);
        bool worthShowing = SystemAuthorFilter.WorthShowing(options);
        syncingAuthorFilter = true;
        try
        {
            // When the dropdown is hidden the filter resets to "all", so no hidden filter can keep
            // rows out of view. Fill returns the key it actually selected, which may differ from
            // the one asked for if that option no longer exists.
            authorFilter = SystemAuthorFilter.Fill(AuthorFilterPicker, options,
                worthShowing ? authorFilter : "all");
        }
        finally
        {
            syncingAuthorFilter = false;
        }
        AuthorFilterRow.IsVisible = worthShowing;

        ShowRows();
    }

    void ShowRows()
    {
        // Builds a new list each time rather than changing the old one, so assigning ItemsSource
        // is enough to redraw.
        rows = allRows
            .Where(r => SystemAuthorFilter.Matches(r.Definition, authorFilter))
            .ToList();
        WatchSystemList.ItemsSource = rows;
    }

    void OnAuthorFilterChanged(object? sender, EventArgs e)
    {
        if (syncingAuthorFilter) return;
        if (AuthorFilterPicker.SelectedItem is not SystemAuthorFilter.Option option) return;
        authorFilter = option.Key;
        ShowRows();
    }

    void OnSystemTapped(object? sender, TappedEventArgs e)
    {
        // Tapping the card toggles its detail section open or shut, closing
        // any other open card.
        if ((sender as Frame)?.BindingContext is not WatchSystemRow row) return;
        // At most one card is open at a time. The reference check stops the tapped card from being
        // closed here and then reopened by the toggle below.
        foreach (var other in allRows)
            if (!ReferenceEquals(other, row) && other.IsExpanded)
                other.IsExpanded = false;
        row.IsExpanded = !row.IsExpanded;
    }

    async void OnChooseClicked(object? sender, EventArgs e)
    {
        if ((sender as Button)?.BindingContext is not WatchSystemRow row) return;
        // False means the admin gate said no, so the page stays open and nothing is saved.
        if (!await ChooseAsync(this, row.Definition, changeoverIndex)) return;
        // Back to the previous page with the change made.
        await Navigation.PopAsync();
    }

    // One admin gate, then the code is stored either as the single race-wide
    // setting (changeoverIndex < 0) or in one switch-over's own entry in
    // SystemChangeovers.
    internal static async Task<bool> ChooseAsync(Page page, WatchSystemDefinition definition,
        int changeoverIndex)
    {
        if (!await AdminGate.EnsureAllowedAsync(page)) return false;
        // Makes sure the chosen definition is stored with the boat's custom systems before its
        // code is saved, so the saved config points to a system the boat holds.
        FileManager.EnsureInBoatCustomSystems(definition);
        var config = WatchSystemConfig.LoadFromPreferences();
        // An index past the end of SystemChangeovers saves the config unchanged and still returns
        // true, so the page closes as if the choice had been made.
        if (changeoverIndex >= 0)
        {
            // One switch-over's own system; no other entry is touched.
            if (changeoverIndex < config.SystemChangeovers.Count)
                config.SystemChangeovers[changeoverIndex].SystemCode = definition.Code;
        }
        else
        {
            // Whole-race case: one system for the whole trip, which also
            // sets RollingShifts + IncludeStandby from the definition.
            config.SelectedSystemCode = definition.Code;
            config.RollingShifts = definition.RequiresRolling;
            config.IncludeStandby = definition.RequiresStandby;
        }
        // Saved only after the admin gate has passed. A refusal returns before anything is loaded
        // or written.
        WatchSystemConfig.SaveToPreferences(config, true);
        return true;
    }

    async void OnTourClicked(object? sender, EventArgs e)
    {
        // On-demand tour of the watch systems.
        if (openingTour) return;
        openingTour = true;
        try { await Navigation.PushAsync(new WatchSystemTourPage(this, changeoverIndex)); }
        catch (Exception ex)
        {
            CrashLog.Record("WatchSystemPickerPage.OnTourClicked", ex);
        }
        finally { openingTour = false; }
    }

    async void OnCopyClicked(object? sender, EventArgs e)
    {
        if ((sender as Button)?.BindingContext is not WatchSystemRow row) return;
        await Navigation.PushAsync(new EditPatternPage(row.Definition, asCopy: true));
    }

    async void OnPreviewClicked(object? sender, EventArgs e)
    {
        // The try wraps the whole handler because an exception thrown from an async void method
        // can't be caught by its caller.
        try
        {
            if ((sender as Button)?.BindingContext is not WatchSystemRow row) return;
            await Navigation.PushAsync(new PatternPreviewPage(row.Definition));
        }
        catch (Exception ex)
        {
            CrashLog.Record("WatchSystemPickerPage.OnPreviewClicked", ex);
        }
    }

    async void OnManagePatternsClicked(object? sender, EventArgs e)
    {
        await Navigation.PushAsync(new CustomPatternsPage());
    }

    async void OnEditClicked(object? sender, EventArgs e)
    {
        if ((sender as Button)?.BindingContext is not WatchSystemRow row) return;
        // Someone else's system can't be edited from here. The Edit button
        // already hides via CanEdit; this guard backs that up.
        if (row.Definition.IsSomeoneElses)
        {
            return;
        }
        await Navigation.PushAsync(new EditPatternPage(row.Definition));
    }

    class WatchSystemRow : INotifyPropertyChanged
    {
        public WatchSystemDefinition Definition { get; set; } = new();
        public bool IsCustom { get; set; }
        public bool IsChosen { get; set; }
        /// <summary>
        /// Worked out each time it is read and never raised through PropertyChanged, so it only
        /// updates when the row is rebuilt.
        /// </summary>
        public bool CanEdit => !Definition.IsSomeoneElses;

        // Read-only crew can't choose a system; they get the copy button
        // instead.
        public bool CanChoose => !CrewReadOnly.IsReadOnly;
        public bool CannotChoose => CrewReadOnly.IsReadOnly;

        public bool HasAuthor => Definition.AuthorLabel.Length > 0;

        bool isExpanded;
        public bool IsExpanded
        {
            get => isExpanded;
            // Only IsExpanded raises a change event, because it is the only row value that changes
            // while the row is on screen.
            set { if (isExpanded != value) { isExpanded = value; OnChanged(); } }
        }

        public string HoursText => Definition.HoursSummary();

        public int HandoverLeadMinutes { get; set; }
        public string SleepPercentText
        {
            get
            {
                var pct = Definition.SleepPercent(HandoverLeadMinutes);
                // A null percentage shows an empty line. Otherwise the value is rounded to a whole
                // number, so 62.5 becomes "62% sleep per day" under Math.Round's default banker's
                // rounding.
                return pct is { } p ? $"{Math.Round(p)}% sleep per day" : "";
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        void OnChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
