using System.Globalization;

namespace SyneVan;

/// <summary>
/// A slideshow of the system charts (WatchSystemTour.json), opened from the watch-system picker:
/// Back/Next step between the systems, and Select chooses the system shown. The picker stays
/// underneath, so backing out returns to the list.
/// </summary>
public partial class WatchSystemTourPage : ContentPage
{
    readonly ContentPage picker;
    readonly int changeoverIndex;
    WatchSystemTour? tour;
    List<(WatchSystemTour.TourSystem Spec, WatchSystemDefinition Standard)> slides = new();
    HashSet<string> ownVersions = new(StringComparer.OrdinalIgnoreCase);
    string chosenCode = "";
    int handoverLeadMinutes;
    int index;
    bool choosing;

    /// <param name="picker">The watch-system picker page — underneath on the stack and kept there.</param>
    /// <param name="changeoverIndex">the changeover being set (when opened from a changeover's Change
    /// flow); -1 for a vessel's watch system.</param>
    public WatchSystemTourPage(ContentPage picker, int changeoverIndex = -1)
    {
        InitializeComponent();
        this.picker = picker;
        this.changeoverIndex = changeoverIndex;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        try
        {
            await LoadAsync();
        }
        catch (Exception e)
        {
            CrashLog.Record("WatchSystemTourPage.OnAppearing", e);
            ShowUnavailable();
        }
    }

    /// <summary>Read the tour file and the system library and build the list of slides. Built once;
    /// on later appearances only the chosen system and the saved custom versions are refreshed.</summary>
    async System.Threading.Tasks.Task LoadAsync()
    {
        var config = WatchSystemConfig.LoadFromPreferences();
        // Restore whatever was chosen when this page opens — which, for the changeover flow, is that
        // changeover's own system (not the vessel's).
        chosenCode = changeoverIndex >= 0
            ? WatchSystemPickerPage.CodeAt(config, changeoverIndex)
            : config.SelectedSystemCode;
        handoverLeadMinutes = config.HandoverLeadMinutes;

        // The slides are built only once, the first time the page appears. Later appearances skip
        // this block, keep the current index and only refresh the chosen code and the custom
        // versions.
        if (tour == null)
        {
            tour = await ReadTourAsync();
            if (tour == null) { ShowUnavailable(); return; }

            var standard = await WatchSystems.LoadStandardAsync();
            // Tour entries with no matching standard definition are dropped, so slides can be
            // fewer than tour.Systems. The match ignores case.
            slides = tour.Systems
                .Select(spec => (Spec: spec, Standard: standard.FirstOrDefault(d =>
                    string.Equals(d.Code, spec.Code, StringComparison.OrdinalIgnoreCase))))
                .Where(x => x.Standard != null)
                .Select(x => (x.Spec, Standard: x.Standard!))
                .ToList();
            // If no entry matches, the page shows the unavailable note and Select stays disabled.
            if (slides.Count == 0) { ShowUnavailable(); return; }
        }

        // Which of the systems have been saved over as custom versions (so the slide can say that
        // Select picks the user's own version).
        var all = await WatchSystems.LoadAllAsync();
        ownVersions = new HashSet<string>(
            all.Where(d => !d.IsBuiltIn).Select(d => d.Code), StringComparer.OrdinalIgnoreCase);
        ShowSlide();
    }

    static async System.Threading.Tasks.Task<WatchSystemTour?> ReadTourAsync()
    {
        try
        {
            using var stream = await FileSystem.OpenAppPackageFileAsync("WatchSystemTour.json");
            using var reader = new StreamReader(stream);
            return WatchSystemTour.Parse(await reader.ReadToEndAsync());
        }
        catch (FileNotFoundException) { return null; }
    }

    void ShowUnavailable()
    {
        SlideBody.IsVisible = false;
        UnavailableLabel.IsVisible = true;
        ProgressLabel.Text = "";
        SelectButton.IsEnabled = false;
        BackButton.IsEnabled = false;
        NextButton.IsEnabled = false;
    }

    void ShowSlide()
    {
        if (tour == null || slides.Count == 0) return;
        // The index is clamped because it is kept across appearances.
        index = Math.Clamp(index, 0, slides.Count - 1);
        var (spec, standard) = slides[index];
        UnavailableLabel.IsVisible = false;
        SlideBody.IsVisible = true;

        ProgressLabel.Text = $"{index + 1} of {slides.Count}";
        CodeLabel.Text = standard.Code;
        ChosenLabel.IsVisible = string.Equals(chosenCode, standard.Code, StringComparison.OrdinalIgnoreCase);
        // When SleepPercent returns null, the sleep share is left out and only the hours summary
        // is shown.
        HoursLabel.Text = standard.SleepPercent(handoverLeadMinutes) is { } sleep
            ? $"{standard.HoursSummary()} · {Math.Round(sleep)}% sleep per day"
            : standard.HoursSummary();
        SummaryLabel.Text = standard.Summary;
        var flags = new List<string>();
        if (standard.RequiresRolling) flags.Add("✓ Rolling shifts");
        if (standard.PairCrew) flags.Add("✓ Crew in pairs");
        if (standard.ShortenNightWatches) flags.Add("✓ " + standard.NightModeSummary);
        FlagsLabel.Text = string.Join("\n", flags);
        FlagsLabel.IsVisible = flags.Count > 0;
        OwnVersionLabel.IsVisible = ownVersions.Contains(standard.Code);
        // The invariant culture keeps the start time in 24-hour HH:mm format whatever the device
        // locale.
        var startTime = tour.Start.ToString("HH:mm", CultureInfo.InvariantCulture);
        ExampleLabel.Text = $"{spec.CrewCount} example crew from {startTime}, {tour.Hours} hours";
        var imageName = spec.Image;
        // The file name is copied into a local so the stream factory opens this slide's image even
        // if it runs later.
        ChartImage.Source = ImageSource.FromStream(_ => FileSystem.OpenAppPackageFileAsync(imageName));
        SemanticProperties.SetDescription(ChartImage,
            $"Watch chart for the {standard.Code} system: {spec.CrewCount} example crew, hour by hour over {tour.Hours} hours.");
        FitChartHeight();

        SelectButton.IsEnabled = true;
        BackButton.IsEnabled = index > 0;
        NextButton.IsEnabled = index < slides.Count - 1;
    }

    /// <summary>The chart is shown at the proportions of its own pixel geometry: its height follows
    /// the width it is given. Re-fit whenever the image is resized.</summary>
    void OnChartSizeChanged(object? sender, EventArgs e) => FitChartHeight();

    void FitChartHeight()
    {
        if (slides.Count == 0) return;
        var width = ChartImage.Width;
        // Before layout the width is zero or negative, and no height is set until a real width
        // arrives.
        if (width <= 0) return;
        var (spec, _) = slides[Math.Clamp(index, 0, slides.Count - 1)];
        // Chart height follows its own aspect ratio: a spec of 1240×620 shown 310 wide gets a
        // height of 155.
        var fit = width * spec.Height / spec.Width;
        // A change under half a unit is skipped; setting HeightRequest can resize the image and
        // raise SizeChanged again, and this check stops that from looping.
        if (Math.Abs(ChartImage.HeightRequest - fit) > 0.5)
            ChartImage.HeightRequest = fit;
    }

    async void OnNextClicked(object? sender, EventArgs e) => await StepAsync(+1);
    async void OnBackClicked(object? sender, EventArgs e) => await StepAsync(-1);

    async System.Threading.Tasks.Task StepAsync(int by)
    {
        try
        {
            var next = index + by;
            // Steps past either end are ignored, matching the disabled Back/Next buttons.
            if (next < 0 || next >= slides.Count) return;
            index = next;
            ShowSlide();
            await SlideScroll.ScrollToAsync(0, 0, false);
        }
        catch (Exception e)
        {
            CrashLog.Record("WatchSystemTourPage.StepAsync", e);
        }
    }

    async void OnSelectClicked(object? sender, EventArgs e)
    {
        // This guard stops a second tap from starting another choice while the first is still
        // awaiting.
        if (choosing || slides.Count == 0) return;
        choosing = true;
        try
        {
            // Choose the saved version of this system when there is one (by code), otherwise the
            // standard.
            var standard = slides[index].Standard;
            var all = await WatchSystems.LoadAllAsync();
            // A saved custom version with the same code comes before the standard one, as the
            // own-version note on the slide says.
            var definition = all.FirstOrDefault(d => string.Equals(d.Code, standard.Code, StringComparison.OrdinalIgnoreCase))
                ?? standard;
            // A false result means nothing was chosen; the page and the picker both stay open.
            if (!await WatchSystemPickerPage.ChooseAsync(this, definition, changeoverIndex)) return;

            // Chosen: drop the picker underneath and close this page.
            if (Navigation.NavigationStack.Contains(picker))
                Navigation.RemovePage(picker);
            await Navigation.PopAsync();
        }
        catch (Exception ex)
        {
            CrashLog.Record("WatchSystemTourPage.OnSelectClicked", ex);
        }
        finally
        {
            // It is reset on every path, including a declined choice or a thrown exception, so
            // Select works again.
            choosing = false;
        }
    }
}
