namespace SyneVan;

// The live watch chart: the saved schedule hour by hour, one column per crew member on it,
// with the sun, almanac notes, tides (when "show tides on chart" is on) and the saved
// forecast in the event column. Drawn by WatchChartDrawable, the same as the pattern preview.
public sealed class WatchChartPage : ContentPage
{
    // Hours between weather notes, and the change in wind (knots) that earns one in between.
    const int WeatherStepHours = 3;
    const int WindChangeKnots = 5;

    readonly Label emptyLabel;
    readonly Border chartHost;

    public WatchChartPage()
    {
        Title = "Watch chart";
        Shell.SetTitleView(this, new NavBar { PageTitle = Title });

        emptyLabel = new Label
        {
            Text = "No schedule yet. Generate one on the Schedule page.",
            LineBreakMode = LineBreakMode.WordWrap,
            IsVisible = false
        };
        emptyLabel.SetDynamicResource(VisualElement.StyleProperty, "Caption");

        // Sized to the drawable's own width and height; the page scrolls both ways.
        chartHost = new Border { Padding = 0, StrokeThickness = 0, HorizontalOptions = LayoutOptions.Start };

        Content = new VerticalStackLayout
        {
            Padding = new Thickness(8),
            Children =
            {
                emptyLabel,
                new ScrollView { Orientation = ScrollOrientation.Both, Content = chartHost }
            }
        };
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        try { Redraw(); }
        catch (Exception ex) { CrashLog.Record("WatchChartPage.Redraw", ex); }
    }

    void Redraw()
    {
        var config = WatchSystemConfig.LoadFromPreferences();
        var schedule = FileManager.LoadSchedule();
        var raceCrew = FileManager.LoadRaceCrew();

        // A new GraphicsView each time, so a smaller chart never keeps the larger drawing area.
        chartHost.Content = null;
        emptyLabel.IsVisible = schedule.Count == 0;
        if (schedule.Count == 0) return;

        var cols = WatchChart.ColumnCrew(schedule, raceCrew);
        // A column order saved for this schedule wins; anyone it doesn't list keeps their place after.
        if (config.ChartColumnOrder.Count > 0)
            cols = cols.OrderBy(c => config.ChartColumnOrder.IndexOf(c.Id) is var i && i >= 0 ? i : int.MaxValue).ToList();

        var start = schedule.Min(s => s.StartTime);
        var end = schedule.Max(s => s.EndTime);
        var events = WatchQueue.ExpandSunEvents(start, end, config.EffectiveLatitude, config.EffectiveLongitude);
        events.AddRange(WatchQueue.ExpandAlmanacEvents(FileManager.LoadAlmanac(), start, end));
        if (config.ShowTidesOnChart)
            events.AddRange(WatchQueue.ExpandTideEvents(FileManager.LoadTides(), start, end));

        var rows = WatchChart.Build(schedule, cols, events, wx: WeatherStepHours, mag: WindChangeKnots,
            raceStart: config.GunAt);
        foreach (var r in rows)
            r.IsNight = config.IsNightAt(r.HourStart);

        var names = CrewNames.Disambiguate(cols);
        // An em dash is the "none" placeholder for a starting position.
        var positions = cols.Select(c => c.StartingPosition is { Length: > 0 } p && p != "\u2014" ? p : "").ToList();
        bool showRoles = config.ShowStartRolesOnChart && positions.Any(p => p.Length > 0);

        var offChart = WatchChart.NonColumnCrew(schedule, raceCrew).Select(c => c.Name).ToList();
        var notOnWatch = offChart.Count > 0 ? "Not on watch: " + string.Join(", ", offChart) : "";

        var title = string.IsNullOrWhiteSpace(config.RaceName) ? "Watch chart" : config.RaceName;
        var system = config.IsDeliverySchedule ? "Delivery" : config.SelectedSystemCode;
        if (!string.IsNullOrWhiteSpace(system)) title += " · " + system;

        bool hasStandby = rows.Any(r => r.CrewStandby.Any(x => x));
        var legend = hasStandby
            ? "Green on watch · amber standby · red off · shaded night"
            : "Green on watch · red off · shaded night";

        var drawable = new WatchChartDrawable(rows,
            cols.Select(c => CrewNames.Display(c, names)).ToList(),
            positions, title, legend, notOnWatch,
            showRoles ? "Second row: starting positions" : "",
            showRoles);

        chartHost.Content = new GraphicsView
        {
            Drawable = drawable,
            WidthRequest = drawable.Width,
            HeightRequest = drawable.Height,
            BackgroundColor = Colors.Transparent
        };
    }
}
