namespace SyneVan;

// A dummy chart for ONE watch system, so a skipper weighing up a new
// pattern can see what "two hours on, two off" really looks like over a
// race, without needing a crew or a race set up first.
//
// It draws through the SAME WatchChart and WatchChartDrawable the live
// watch board uses, so what's shown here is genuinely what the chart will
// look like - nothing is approximated for this screen.
public sealed class PatternPreviewPage : ContentPage
{
    // Two days, matching the "over two days" the description promises.
    const int Hours = 48;

    // A fixed start time, so the example row positions never shift just
    // because somebody opened this screen - the chart is about the pattern,
    // not about when this particular example happens to begin.
    const int StartHour = 10;

    const int DefaultCrew = 7;
    const int MinCrew = 2;

    // The largest crew the picker offers, one name per dummy crew member.
    const int MaxCrew = 16;

    readonly WatchSystemDefinition definition;
    readonly Picker crewPicker;
    readonly Label noteLabel;
    readonly Border chartHost;
    readonly Button shareButton;

    // The chart the user is actually looking at, kept so Share can capture
    // exactly what's on screen rather than re-drawing a slightly different
    // version of it.
    GraphicsView chartView;

    public PatternPreviewPage(WatchSystemDefinition definition)
    {
        this.definition = definition;

        Title = "Dummy chart";
        Shell.SetTitleView(this, new NavBar { PageTitle = Title });

        var systemLabel = new Label
        {
            Text = definition.Code,
            FontSize = 18,
            FontAttributes = FontAttributes.Bold,
            LineBreakMode = LineBreakMode.TailTruncation
        };
        systemLabel.SetDynamicResource(Label.TextColorProperty, "BrandTeal");

        var description = new Label
        {
            Text = "How this pattern would look for example crew over two days. Nothing here touches your boat, and you can share the picture to show the skipper your idea.",
            LineBreakMode = LineBreakMode.WordWrap
        };
        description.SetDynamicResource(VisualElement.StyleProperty, "Caption");

        crewPicker = new Picker { Title = "Crew" };
        // The list starts at MinCrew, so an item's index plus MinCrew is its crew size: 15
        // entries, index 0 is "2 crew" and index 14 is "16 crew".
        crewPicker.ItemsSource = Enumerable.Range(MinCrew, MaxCrew - MinCrew + 1)
                                           .Select(n => $"{n} crew").ToList();
        // Index 5 is "7 crew". This runs before the handler is attached, so the constructor's own
        // Redraw below is the only first draw.
        crewPicker.SelectedIndex = DefaultCrew - MinCrew;
        crewPicker.SelectedIndexChanged += (_, _) => Redraw();

        noteLabel = new Label { LineBreakMode = LineBreakMode.WordWrap };
        noteLabel.SetDynamicResource(Label.TextColorProperty, "BrandAmber");

        shareButton = new Button { Text = "Share image" };
        shareButton.SetDynamicResource(VisualElement.StyleProperty, "TintButtonBlue");
        shareButton.Clicked += OnShareClicked;

        // WatchChartDrawable reports its own exact width/height, so this
        // host just sizes to that rather than ever letting the chart be
        // squashed - the page scrolls horizontally if the chart is wider
        // than the screen, exactly as the live watch board does.
        chartHost = new Border
        {
            Padding = 0,
            StrokeThickness = 0,
            HorizontalOptions = LayoutOptions.Start
        };

        var scroll = new ScrollView { Orientation = ScrollOrientation.Horizontal, Content = chartHost };

        Content = new ScrollView
        {
            Content = new VerticalStackLayout
            {
                Padding = new Thickness(16),
                Spacing = 10,
                Children = { systemLabel, description, crewPicker, noteLabel, scroll, shareButton }
            }
        };

        Redraw();
    }

    /// <summary>
    /// SelectedIndex is -1 when nothing is picked, which would give one crew below the minimum; the
    /// clamp keeps the count between 2 and 16 either way.
    /// </summary>
    int CrewCount => Math.Clamp(crewPicker.SelectedIndex + MinCrew, MinCrew, MaxCrew);

    void Redraw()
    {
        try
        {
            var drawable = BuildDrawable(definition, CrewCount, out var note);
            noteLabel.Text = note;
            // An empty note hides the label entirely, so a drawable chart leaves no blank amber
            // line above it.
            noteLabel.IsVisible = note.Length > 0;

            // Recreate the GraphicsView rather than just swapping its
            // Drawable, so a smaller chart (fewer crew) never keeps the
            // previous, larger allocated drawing area it used to have - the
            // SAME fix the watch board uses for exactly the same reason.
            chartHost.Content = null;
            // Cleared before the null check, so when a pattern can't be drawn, Share finds no
            // chart and returns instead of capturing the previous pattern's picture.
            chartView = null;
            shareButton.IsVisible = drawable != null;
            if (drawable == null) return;

            chartView = new GraphicsView
            {
                Drawable = drawable,
                WidthRequest = drawable.Width,
                HeightRequest = drawable.Height,
                BackgroundColor = Colors.Transparent
            };
            chartHost.Content = chartView;
        }
        catch (Exception ex)
        {
            // Any failure while drawing ends up as a note on the page, with Share hidden, rather
            // than leaving the previous chart next to an error.
            CrashLog.Record("PatternPreviewPage.Redraw", ex);
            noteLabel.Text = "This pattern couldn't be drawn: " + ex.Message;
            noteLabel.IsVisible = true;
            shareButton.IsVisible = false;
        }
    }

    // Made-up names, so the example never shows anybody's real crew.
    static readonly string[] DummyNames =
    {
        "Adam", "Beth", "Chris", "Dani", "Eve", "Fred", "Gav", "Hana",
        "Ivan", "Jo", "Kit", "Lee", "Mia", "Ned", "Ola", "Pat",
    };

    // Builds a clean, single-watch-system example crew and chart - no edits,
    // colours, leave days, or anything else already set up in the real crew,
    // because this screen is about learning the PATTERN, not about judging
    // anybody's data. Shared as a static so other screens can come to the
    // same drawn answer instead of needing a second copy of this
    // construction that could drift out of step.
    internal static WatchChartDrawable BuildDrawable(WatchSystemDefinition def, int crewCount, out string note)
    {
        note = "";
        // Only the date is tomorrow's, and the start hour is always StartHour, so night shading
        // falls on the same rows each time the screen is opened.
        var raceDate = DateTime.Today.AddDays(1);

        // Take stops at the sixteen names, so a crew count above MaxCrew would quietly draw
        // sixteen rather than fail.
        var crew = DummyNames.Take(crewCount)
                             .Select(n => new CrewMember { Name = n, InWatch = true, IsAvailable = true })
                             .ToList();

        var config = new WatchSystemConfig
        {
            RaceDate = raceDate,
            StartTime = TimeSpan.FromHours(StartHour),
            WatchStartTime = TimeSpan.FromHours(StartHour),
            DurationHours = Hours,
            SelectedSystemCode = def.Code,
            RollingShifts = def.RequiresRolling,
            IncludeStandby = def.RequiresStandby
        };

        var shifts = WatchScheduler.BuildForRace(crew, config, def);

        if (shifts.Count == 0)
        {
            // Some patterns can't be laid out for every crew size - saying
            // so is more honest than showing a broken chart.
            note = $"This pattern can't be laid out for {crewCount} crew. Try a different number.";
            // Callers must handle null here; the note is the only explanation they get back.
            return null;
        }

        var drawCrew = WatchChart.ColumnCrew(shifts, crew);

        // No events of its own - the watch steps and night shading are all
        // this screen needs to explain the pattern, and leaving out the
        // weather keeps this screen offline.
        var rows = WatchChart.Build(shifts, drawCrew, [], wx: 0, mag: 0, raceStart: config.EffectiveRaceStart);
        if (rows.Count == 0)
        {
            note = "This pattern gave no watches to draw.";
            return null;
        }

        // Night is worked out from the config's own times, so it follows StartHour and the race
        // date, not the hour the screen was opened.
        foreach (var r in rows)
            r.IsNight = config.IsNightAt(r.HourStart);

        // Only label standby at all if this pattern actually has any -
        // a pattern with no standby crew shouldn't say there are some.
        var hasStandby = rows.Any(r => r.CrewStandby.Any(x => x));

        return new WatchChartDrawable(
            rows,
            drawCrew.Select(c => c.Name).ToList(),
            drawCrew.Select(_ => "").ToList(),
            def.Code,
            hasStandby
                ? "Example crew · green on · amber standby · red off · shaded night"
                : "Example crew · green on watch · red off · shaded night",
            "",
            rolesNote: "",
            showRoles: false);
    }

    /// <summary>
    /// async void because it is an event handler; the catch keeps a failure from escaping as an
    /// unhandled exception and shows it as an alert instead.
    /// </summary>
    async void OnShareClicked(object sender, EventArgs e)
    {
        try
        {
            // Nothing is drawn when the last Redraw produced no chart, so there is nothing to
            // share.
            if (chartView == null) return;

            IScreenshotResult shot = await chartView.CaptureAsync();
            if (shot == null)
            {
                await Dialogs.ShowAlert(this, "Couldn't make the image",
                                        "This device couldn't turn the chart into a picture.", "OK");
                return;
            }

            // Only letters and digits of the code go into the file name, and an empty result falls
            // back to "pattern", so the name is never just "dummy-chart-.png".
            var safeCode = new string(definition.Code.Where(char.IsLetterOrDigit).ToArray());
            var path = Path.Combine(FileSystem.CacheDirectory,
                $"dummy-chart-{(safeCode.Length > 0 ? safeCode : "pattern")}.png");

            // The file is written and closed before the share sheet opens, so it reads a complete
            // PNG. A later share of the same pattern overwrites it.
            using (var stream = await shot.OpenReadAsync())
            using (var fs = File.Create(path))
                await stream.CopyToAsync(fs);

            await Share.Default.RequestAsync(new ShareFileRequest
            {
                Title = "Dummy watch chart",
                File = new ShareFile(path)
            });
        }
        catch (Exception ex)
        {
            CrashLog.Record("PatternPreviewPage.OnShareClicked", ex);
            await Dialogs.ShowAlert(this, "Couldn't share", ex.Message, "OK");
        }
    }
}
