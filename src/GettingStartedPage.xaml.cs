/*
 * Each time it appears, the page rebuilds a numbered checklist of setup steps from a snapshot that
 * GettingStarted.Evaluate produces, and sends a tap on a step to the screen that completes it.
 * Build empties BodyStack and resets the step counter, then adds the hero line, a caption, one row
 * per step that applies and, while the checklist is unfinished, a toggle that shows or hides the
 * menu button. OpenStepAsync first offers read-only crew a view-only screen, and otherwise picks a
 * path per step; crew, watches and ladder require a started race, which RaceFirstAsync checks.
 * Build, the toggle handler and OpenStepAsync record exceptions to CrashLog instead of letting
 * them escape.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Networking;

namespace SyneVan;

public partial class GettingStartedPage : ContentPage
{
    /// <summary>
    /// Running count of the steps shown, used as the row prefix, so steps that don't apply leave no
    /// gap: if Crew doesn't apply, Watches is shown as "5." after Personal, Boat, Contacts and
    /// Race.
    /// </summary>
    int number;

    public GettingStartedPage()
    {
        InitializeComponent();
        Hero.UsePhoto("start");
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Rebuilding on every appearance means that coming back from a step's page shows that
        // step's new done state and a new hero line.
        Build();
    }

    void Build()
    {
        try
        {
            var snapshot = GettingStarted.Evaluate();
            // Build also runs again from the hide toggle, so the old content has to be cleared and
            // the counter reset together, or rows would repeat and numbering would carry on from
            // the last build.
            BodyStack.Children.Clear();
            number = 0;

            Hero.Set("Getting started", HeroLine(snapshot));

            var note = new Label
            {
                Text = snapshot.Complete
                    ? "Everything has been seen, keep exploring as there is much more. This stays in Settings if you want to check on them."
                    : "The steps that get you sailing with SyneVan.",
                LineBreakMode = LineBreakMode.WordWrap,
            };
            HubStatusCard.ApplyStyle(note, "Caption");
            BodyStack.Children.Add(note);

            // The order of the AddStep calls below sets both the display order and the numbers the
            // rows get.
            var section = new HubRowSection("THE STEPS");
            AddStep(section, snapshot, GettingStarted.StepId.Personal, MenuIcon.Person, "BrandLightBlue");
            AddStep(section, snapshot, GettingStarted.StepId.Boat, MenuIcon.Sailboat, "BrandBlue");
            AddStep(section, snapshot, GettingStarted.StepId.Contacts, MenuIcon.Book, "BrandOrchid");
            AddStep(section, snapshot, GettingStarted.StepId.Race, MenuIcon.Flag, "BrandAmber");
            AddStep(section, snapshot, GettingStarted.StepId.Crew, MenuIcon.Crew, "BrandGreen");
            AddStep(section, snapshot, GettingStarted.StepId.Watches, MenuIcon.Clock, "BrandPurple");
            AddStep(section, snapshot, GettingStarted.StepId.Fleet, MenuIcon.Fleet, "BrandCyan");
            AddStep(section, snapshot, GettingStarted.StepId.Ladder, MenuIcon.Bars, "BrandOrange");
            AddStep(section, snapshot, GettingStarted.StepId.Smartwatch, MenuIcon.Smartwatch, "BrandForest");
            // Called once, after every row has been added.
            section.Relayout();
            BodyStack.Children.Add(section);

            AddHideToggle(snapshot);
        }
        catch (Exception ex) { CrashLog.Record("Getting started page", ex); }
    }

    /// <summary>
    /// With DoneCount 3, Total 8 and a next step titled "Your boat", this returns "3 of 8 done ·
    /// next: your boat". An incomplete snapshot with no next step gets the waiting-for-the-race
    /// wording instead.
    /// </summary>
    static string HeroLine(GettingStarted.Snapshot snapshot)
    {
        if (snapshot.Complete) return "All done";
        string line = $"{snapshot.DoneCount} of {snapshot.Total} done";
        var next = snapshot.Next;
        return next == null ? line + " · waiting for the race to start"
                            : line + " · next: " + next.Title.ToLowerInvariant();
    }

    void AddStep(HubRowSection section, GettingStarted.Snapshot snapshot, GettingStarted.StepId id,
        MenuIcon icon, string accentKey)
    {
        // First throws if the snapshot has no step with this id; Build's catch then records it,
        // and the rows added before it are left unattached because the section is never added.
        var s = snapshot.Steps.First(x => x.Id == id);
        if (!s.Applies) return;

        number++;
        // The tap handler captures the step id, not the shown number, so it opens the right step
        // whatever the numbering is.
        var row = new HubRow(icon, $"{number}. {s.Title}", s.Detail, (_, _) => OpenStepAsync(id), accentKey);
        section.Add(row);
        row.SetDone(s.Done);
    }

    void AddHideToggle(GettingStarted.Snapshot snapshot)
    {
        // The toggle is offered only while steps remain and the checklist hasn't been marked
        // finished.
        if (snapshot.Complete || AppSettings.GettingStartedFinished) return;
        bool hidden = AppSettings.GettingStartedHidden;

        var note = new Label
        {
            Text = hidden
                ? "The Getting started button is hidden in the menus. This page stays here in Settings."
                : "Not for you? You can hide the Getting started button from the top corner of the menus. This page stays here in Settings.",
            LineBreakMode = LineBreakMode.WordWrap,
        };
        HubStatusCard.ApplyStyle(note, "Caption");
        BodyStack.Children.Add(note);

        var button = new Button { Text = hidden ? "Show the Getting started button" : "Hide the Getting started button" };
        HubStatusCard.ApplyStyle(button, "SecondaryButton");
        button.Clicked += (_, _) =>
        {
            try
            {
                // The setting is flipped first, so the Build that follows swaps both the caption
                // and the button text to match it.
                AppSettings.GettingStartedHidden = !AppSettings.GettingStartedHidden;
                Build();
            }
            catch (Exception ex) { CrashLog.Record("Getting started page", ex); }
        };
        BodyStack.Children.Add(button);
    }

    async Task OpenStepAsync(GettingStarted.StepId id)
    {
        try
        {
            // Read-only crew get the screen the step leads to instead of the setup path.
            if (CrewReadOnly.IsReadOnly && await OpenLookStepAsync(id)) return;

            // Reached by everyone who isn't read-only, and by read-only crew for the steps
            // OpenLookStepAsync has no view-only page for: Personal, Boat, Contacts and
            // Smartwatch.
            switch (id)
            {
                case GettingStarted.StepId.Personal:
                    await OpenPersonalAsync();
                    break;

                case GettingStarted.StepId.Boat:
                    await OpenBoatAsync();
                    break;

                case GettingStarted.StepId.Contacts:
                    await Navigation.PushAsync(new ContactsPage());
                    break;

                case GettingStarted.StepId.Race:
                    await OpenRaceAsync();
                    break;

                case GettingStarted.StepId.Crew:
                    // A false result means there is no started race; RaceFirstAsync has already
                    // offered a way to one, so this step's page is not opened.
                    if (!await RaceFirstAsync()) return;
                    await Navigation.PushAsync(new CrewPickerPage());
                    break;

                case GettingStarted.StepId.Watches:
                    if (!await RaceFirstAsync()) return;
                    var crew = FileManager.LoadRaceCrew();
                    // Watches are set up from the loaded crew, so with nobody chosen the user is
                    // pointed to the crew picker instead, and nothing further opens whichever
                    // button they pick.
                    if (crew.Count == 0)
                    {
                        if (await Dialogs.ShowAlert(this, "Choose the crew first",
                                "The watches are built round the people sailing, so choose them first.",
                                "Choose the crew", "Not now"))
                            await Navigation.PushAsync(new CrewPickerPage());
                        return;
                    }
                    await Navigation.PushAsync(new WatchSetupPage(crew, false, false));
                    break;

                case GettingStarted.StepId.Fleet:
                    await Navigation.PushAsync(new RaceEntryPage());
                    break;

                case GettingStarted.StepId.Ladder:
                    if (!await RaceFirstAsync()) return;
                    await Navigation.PushAsync(new HandicapPage());
                    break;

                case GettingStarted.StepId.Smartwatch:
                    await Navigation.PushAsync(new GarminWatchesPage());
                    break;
            }
        }
        catch (Exception ex) { CrashLog.Record("Getting started page", ex); }
    }

    /// <summary>
    /// For someone reading the race rather than running it: open what the step leads to in read only
    /// form. Returns false for the steps with no read only form; those fall through to the normal path.
    /// </summary>
    async Task<bool> OpenLookStepAsync(GettingStarted.StepId id)
    {
        // Watches loads the race crew here even if it is empty, unlike the normal path, which
        // stops at an empty crew.
        Page page = id switch
        {
            GettingStarted.StepId.Race => new RaceDetailsPage(null),
            GettingStarted.StepId.Crew => new CrewPickerPage(),
            GettingStarted.StepId.Watches => new WatchSetupPage(FileManager.LoadRaceCrew(), false, false),
            GettingStarted.StepId.Fleet => new RaceEntryPage(),
            GettingStarted.StepId.Ladder => new HandicapPage(),
            _ => null,
        };
        // A null page sends the caller on to the normal switch, and that step is not noted as
        // visited here.
        if (page == null) return false;
        // They did open the step, whatever it let them change.
        GettingStarted.NoteVisited(id);
        await Navigation.PushAsync(page);
        return true;
    }

    async Task OpenPersonalAsync()
    {
        PersonStore.RestoreOntoCurrentBoat(true);
        // If no profile matches, the picker is shown and the lookup runs again; if it still finds
        // nobody, for example because the picker was dismissed, the page stays where it is.
        var me = FindMe();
        if (me == null)
        {
            await ProfilePicker.PickAsync(this);
            me = FindMe();
            if (me == null) return;
        }
        await Navigation.PushAsync(new CrewDetailsPage(me, false));
    }

    /// <summary>
    /// Null when MyCrewId is unset or no known crew member has that id.
    /// </summary>
    static CrewMember FindMe()
        => AppSettings.MyCrewId is Guid id
            ? FileManager.LoadAllKnownCrew().FirstOrDefault(c => c.Id == id)
            : null;

    async Task OpenBoatAsync()
    {
        // The boat they sail is on this tablet already.
        if (!string.IsNullOrWhiteSpace(AppSettings.BoatName))
        {
            await Navigation.PushAsync(new BoatDetailsPage());
            return;
        }
        // No boat of their own yet. Setting one up and joining one are not the same thing, so ask first.
        var choice = await Dialogs.ShowSheet(this, "Your boat", "Cancel", null,
            new[] { "Set up my own boat", "Join a boat I've been invited to" });
        // The answer is matched against the exact option text, so Cancel or any other result opens
        // nothing.
        if (choice == "Set up my own boat")
            await Navigation.PushAsync(new BoatDetailsPage());
        else if (choice == "Join a boat I've been invited to")
            await Navigation.PushAsync(new MyBoatsPage(true, true));
    }

    /// <summary>
    /// The checks run in order: a started race, then any planned race, then a choice between
    /// setting one up and joining one.
    /// </summary>
    async Task OpenRaceAsync()
    {
        // A race already underway is here to step back into.
        if (!string.IsNullOrWhiteSpace(WatchSystemConfig.LoadFromPreferences().RaceName))
        {
            await Navigation.PushAsync(new RaceDetailsPage(null));
            return;
        }
        // A planned race is started from the calendar, not set up a second time.
        if (FileManager.LoadUpcomingRaces().Count > 0)
        {
            // Going to the calendar replaces this page instead of pushing anything onto it.
            await OpenRaceCalendarAsync();
            return;
        }
        var choice = await Dialogs.ShowSheet(this, "Your race", "Cancel", null,
            new[] { "Set up my own race", "Join a race from a yacht club" });
        if (choice == "Set up my own race")
            await Navigation.PushAsync(new RaceDetailsPage(null));
        else if (choice == "Join a race from a yacht club")
            await Navigation.PushAsync(new JoinRacePage(true));
    }

    async Task OpenRaceCalendarAsync()
    {
        // The calendar is a tab, so step back off this page rather than stacking a second calendar
        // on top of it.
        if (Navigation.NavigationStack.Count > 1)
            await Navigation.PopAsync();
        // The leading "//" makes this an absolute Shell route, which switches to the calendar tab.
        await Shell.Current.GoToAsync("//racecalendar");
    }

    /// <summary>
    /// Crew and watches are kept for the race that is started, so neither is set up against no race.
    /// Asks for one when there isn't, and takes them to the planned race or to setting one up fresh.
    /// </summary>
    async Task<bool> RaceFirstAsync()
    {
        // A non-blank race name in the saved watch config is what counts as a started race.
        if (!string.IsNullOrWhiteSpace(WatchSystemConfig.LoadFromPreferences().RaceName)) return true;
        bool hasPlanned = FileManager.LoadUpcomingRaces().Count > 0;
        bool go = hasPlanned
            ? await Dialogs.ShowAlert(this, "Start the race first",
                "Crew and watches belong to a race that has started. Start your planned race from the Race Calendar first.",
                "Open the Race Calendar", "Not now")
            : await Dialogs.ShowAlert(this, "Set up the race first",
                "Crew and watches belong to a race, so set one up first.", "Set up the race", "Not now");
        // Agreeing goes through OpenRaceAsync, so a planned race leads to the calendar and no race
        // leads to the setup-or-join choice.
        if (go) await OpenRaceAsync();
        // The result is false even when a race page was opened, so the caller never pushes its own
        // step page on top of it.
        return false;
    }
}
