/*
 * Builds, each time the page appears, one card for every race that hasn't started yet, and lets
 * the crew member chosen on this device mark each race In, Maybe or Out. Build reads that member
 * from settings and, if none is set, shows only the choose-profile panel. Otherwise it loads the
 * saved availability list into a field that the button handlers share. Each tap updates that list,
 * saves the whole list and repaints the three buttons on that card. RaceRow links a card's three
 * buttons, and AvailabilityRace gives the three race sources one common shape.
 */
using System.Text.Json;


namespace SyneVan;

/// <summary>
/// The crew's "Availability" tool. They pick who they are once; after that
/// it's a short list of the races on offer and three taps per race — In,
/// Maybe, or Out — which saves itself as they go. No login: the device
/// remembers who they are.
/// </summary>
public partial class MyAvailabilityPage : ContentPage
{
    /// <summary>
    /// Set in Build before any button exists, so every click handler writes under the member chosen
    /// at the last rebuild.
    /// </summary>
    private Guid myId;
    /// <summary>
    /// Reloaded on each Build; handlers change it in place and save it whole.
    /// </summary>
    private List<CrewAvailability> availability = new();


    public MyAvailabilityPage()
    {
        InitializeComponent();
        ExplainerIconView.Drawable = new MenuIconDrawable { Icon = MenuIcon.Calendar, DiscKey = "BrandTeal", TintKey = "OnAccent" };
    }


    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Rebuilding on every appearance means a profile just picked on MyDetailsPage, or races
        // that have since started, show up correctly on return.
        Build();
    }


    private void Build()
    {
        // Clearing first stops repeated appearances from stacking duplicate cards.
        RacesList.Children.Clear();

        Guid? me = AppSettings.MyCrewId;
        if (!me.HasValue)
        {
            NoProfilePanel.IsVisible = true;
            NoRacesHint.IsVisible = false;
            return;                              // nobody chosen yet — nothing else to show
        }

        NoProfilePanel.IsVisible = false;
        myId = me.Value;
        // Loaded fresh from storage so the status shown matches what was last saved.
        availability = FileManager.LoadAvailability();

        // Every race that's still ahead — the crew's own upcoming list plus
        // any races in the archive that haven't started yet.
        DateTime now = DateTime.Now;
        // All three sources are filtered against the single `now` taken above, so they agree on
        // what counts as upcoming. An upcoming race with no date gets today's date: a start time
        // of 14:00 becomes today at 14:00 and drops out once that time has passed. The test is
        // strictly greater, so a race starting exactly now is left out.
        var races = FileManager.LoadUpcomingRaces()
            .Select(r => new AvailabilityRace
            {
                Id = r.Id,
                Name = r.Name,
                Start = (r.Date == default ? DateTime.Today : r.Date.Date) + r.StartTime,
                DurationHours = r.DurationHours,
                FromPort = r.FromPort,
                ToPort = r.ToPort,
            })
            .Where(r => r.Start > now)
            .Concat(FileManager.LoadRaceArchive()
                .Where(r => r.StartedAt > now)           // a race already under way isn't joinable here
                .Select(r => new AvailabilityRace
                {
                    Id = r.Id,
                    Name = r.Name,
                    Start = r.StartedAt,
                    DurationHours = r.DurationHours,
                    FromPort = r.FromPort,
                    ToPort = r.ToPort,
                }))
            .Concat(
                // The open race configured on this device belongs on its
                // own crew's availability list too. Only offered before it
                // starts.
                WatchSystemConfig.LoadFromPreferences() is var rc
                && rc.IsOpenRace
                && rc.EffectiveRaceStart > now
                    ? new[]
                    {
                        new AvailabilityRace
                        {
                            Id = rc.RaceId,
                            Name = rc.RaceName,
                            Start = rc.EffectiveRaceStart,
                            DurationHours = rc.DurationHours,
                            FromPort = rc.LastPort,
                            ToPort = rc.NextPort,
                        },
                    }
                    : Array.Empty<AvailabilityRace>())
            .OrderBy(r => r.Start)
            .ToList();

        // Shown only when no race survives the filters.
        NoRacesHint.IsVisible = races.Count == 0;

        foreach (AvailabilityRace race in races)
        {
            // The stored status for this member and race, used only for the first highlight.
            AvailabilityStatus mine = Availability.Get(availability, race.Id, myId);
            // Created before the buttons so each click handler captures it and can repaint its
            // sibling buttons.
            RaceRow row = new() { RaceId = race.Id };

            row.In = ChoiceButton("✓  In", AvailabilityStatus.Available, race.Id, row);
            row.Maybe = ChoiceButton("?  Maybe", AvailabilityStatus.Maybe, race.Id, row);
            row.Out = ChoiceButton("✕  Out", AvailabilityStatus.Unavailable, race.Id, row);

            Grid choices = new()
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = GridLength.Star },
                    new ColumnDefinition { Width = GridLength.Star },
                    new ColumnDefinition { Width = GridLength.Star },
                },
                ColumnSpacing = 8,
            };
            choices.Add(row.In, 0, 0);
            choices.Add(row.Maybe, 1, 0);
            choices.Add(row.Out, 2, 0);

            Frame card = new()
            {
                Style = (Style)Application.Current!.Resources["Card"],
                Content = new VerticalStackLayout
                {
                    Spacing = 10,
                    Children = { BuildRaceHeader(race), choices },
                },
            };
            RacesList.Children.Add(card);

            // Runs only after all three buttons are assigned, because StyleChoices uses each of
            // them.
            StyleChoices(row, mine);
        }
    }


    /// <summary>
    /// The race's banner — what it is, where it goes, and its date/time —
    /// drawn from the same icon set the main menu uses.
    /// </summary>
    private static View BuildRaceHeader(AvailabilityRace race)
    {
        var text = new VerticalStackLayout
        {
            Spacing = 4,
            VerticalOptions = LayoutOptions.Center,
            Children =
            {
                new Label
                {
                    // A null, empty or whitespace-only name falls back to a placeholder so the
                    // card never shows a blank title.
                    Text = string.IsNullOrWhiteSpace(race.Name) ? "(unnamed race)" : race.Name,
                    FontFamily = "OpenSansSemibold",
                    FontSize = AppFonts.Size("FontSizeSubtitle"),
                    LineBreakMode = LineBreakMode.WordWrap,
                },
            },
        };

        // The duration is added only when positive. For example, 6 gives "Starts … · 6h", while 0
        // leaves the suffix off.
        string timeText = "Starts " + TimeFormat.WithDate(race.Start)
            + (race.DurationHours > 0 ? $" · {race.DurationHours}h" : "");
        text.Children.Add(BuildIconLine(MenuIcon.Clock, timeText));

        // The route line appears if either port is set. A missing side prints as empty, so only a
        // FromPort of "Cowes" gives "Cowes → ".
        if (!string.IsNullOrWhiteSpace(race.FromPort) || !string.IsNullOrWhiteSpace(race.ToPort))
            text.Children.Add(BuildIconLine(MenuIcon.Pin, race.FromPort + " → " + race.ToPort));

        Grid header = new()
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition { Width = GridLength.Star },
            },
            ColumnSpacing = 12,
        };

        header.Add(BuildDateBadge(race.Start), 0, 0);
        header.Add(text, 1, 0);
        return header;
    }


    private static View BuildDateBadge(DateTime date) => IconDecor.DateBadge(date);


    private static View BuildIconLine(MenuIcon icon, string text)
    {
        // InputTransparent lets taps pass through the small icon instead of stopping at it.
        GraphicsView iconView = new()
        {
            Drawable = new MenuIconDrawable { Icon = icon, TintKey = "BrandMuted" },
            WidthRequest = 16,
            HeightRequest = 16,
            VerticalOptions = LayoutOptions.Center,
            InputTransparent = true,
        };

        Label label = new()
        {
            Text = text,
            Style = (Style)Application.Current!.Resources["Caption"],
            LineBreakMode = LineBreakMode.WordWrap,
            VerticalOptions = LayoutOptions.Center,
        };

        return new HorizontalStackLayout
        {
            Spacing = 6,
            Children = { iconView, label },
        };
    }


    private Button ChoiceButton(string text, AvailabilityStatus status, Guid raceId, RaceRow row)
    {
        Button btn = new()
        {
            Text = text,
            FontSize = AppFonts.Size("FontSizeLabel"),
            HeightRequest = 40,
            MinimumHeightRequest = 40,
            CornerRadius = 12,
        };

        // The order is update the shared list, save it, then repaint, so the saved data already
        // holds the new status by the time the highlight moves.
        btn.Clicked += (_, _) =>
        {
            Availability.Set(availability, raceId, myId, status);
            FileManager.SaveAvailability(availability);
            StyleChoices(row, status);
        };
        return btn;
    }


    /// <summary>
    /// At most one button is highlighted. A chosen status that matches none of the three leaves all
    /// three muted.
    /// </summary>
    private void StyleChoices(RaceRow row, AvailabilityStatus chosen)
    {
        Paint(row.In!, AvailabilityStatus.Available, chosen);
        Paint(row.Maybe!, AvailabilityStatus.Maybe, chosen);
        Paint(row.Out!, AvailabilityStatus.Unavailable, chosen);
    }


    private void Paint(Button btn, AvailabilityStatus mine, AvailabilityStatus chosen)
    {
        if (mine == chosen)
        {
            // Colour key comes from Availability.ColorKey. In MAUI a Background brush takes
            // precedence over BackgroundColor, so both are set to keep them consistent.
            Color color = (Color)Application.Current!.Resources[Availability.ColorKey(mine)];
            btn.BackgroundColor = color;
            btn.Background = new SolidColorBrush(color);
            btn.TextColor = Colors.White;
        }
        else
        {
            // Unchosen buttons share one muted surface with off-white text, whatever their status.
            Color color = (Color)Application.Current!.Resources["BrandSurfaceAlt"];
            btn.BackgroundColor = color;
            btn.Background = new SolidColorBrush(color);
            btn.TextColor = (Color)Application.Current.Resources["BrandOffWhite"];
        }
    }


    /// <summary>
    /// Pushes the profile page; coming back fires OnAppearing, which rebuilds the list for the
    /// member chosen there.
    /// </summary>
    private async void OnChooseProfileClicked(object? sender, EventArgs e)
        => await Navigation.PushAsync(new MyDetailsPage());


    private sealed class RaceRow
    {
        public Guid RaceId;
        /// <summary>
        /// Nullable because the buttons are assigned after the row is created; Build fills all
        /// three before anything reads them.
        /// </summary>
        public Button? In, Maybe, Out;
    }


    private sealed class AvailabilityRace
    {
        public Guid Id;
        /// <summary>
        /// Strings start empty rather than null, so the header's concatenation and blank checks
        /// work on races that lack these values.
        /// </summary>
        public string Name = "";
        public DateTime Start;
        public int DurationHours;
        public string FromPort = "";
        public string ToPort = "";
    }
}
