using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;

namespace SyneVan
{
    // The day. Race owns everything about running it - the status card, the
    // set-up basics, the plans, the live watch, and after-the-gun.
    public partial class RacePage : ContentPage
    {
        private enum PrimaryAction { StartNew, EndRace, StartNextRegattaRace }

        private static readonly TimeSpan PostGunApWindow = TimeSpan.FromHours(1);

        private PrimaryAction _primaryAction;

        private HubStatusCard _status;
        private HubPhaseSection _setUp;
        private HubPhaseSection _during;
        private HubPhaseSection _after;
        // Fields only — _setUp/_during/_after OWN the rows and relocate them.
        private HubEntry _details, _crew, _system, _entry, _jobs, _almanac, _schedule, _chart,
                         _result, _delivery, _deliveryChart, _photos;
        // Every WhatsApp group link gets a tile, one per phase, so it's always
        // exactly where the crew left it. Only the one for the leading phase is
        // visible at a time (ArrangeHubForPhase).
        private readonly List<HubEntry> _whatsApp = new();

        // AP (postponement) amend — the under-the-card row (button, or the
        // expanded AP controls), built in code-behind.
        private Border _postponeCollapsedButton;
        private Button _noMoreRacesChip;
        private Button _endRaceChip;
        private Button _regattaResultsChip;
        private HorizontalStackLayout _apRow;
        private VerticalStackLayout _postponeBlock;
        private Label _postponeLabel;
        private Grid _postponeAddRow;
        private Button _postponeClearButton;
        // True while the operator has expanded the amend controls this visit —
        // re-opening stays expanded so stacking AP (1 min, then more) is one tap
        // chain, not a re-open loop.
        private bool _apExpanded;

        public RacePage()
        {
            InitializeComponent();
            // A photo-hero title card carries text that already says what it is;
            // the chip under it would just say RACE twice.
            if (Hero.UsePhoto("race"))
            {
                // A negative top margin pulls the body up under the photo hero; otherwise the
                // XAML's 16 top margin stands.
                BodyStack.Margin = new Thickness(0, -30, 0, 0);
            }
            BuildHub();
            MainMenuSwipe.Attach(this, "//race");
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Each visit re-collapses the block.
            _apExpanded = false;
            Refresh();
            // A watch's report arrives between visits; re-read the prefs so the
            // status line appears without a navigation away and back.
            BoatServer.WatchReportApplied -= OnWatchReportApplied;
            BoatServer.WatchReportApplied += OnWatchReportApplied;
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            // Drop the static event so a hidden page isn't refreshed and the static event doesn't
            // keep it alive.
            BoatServer.WatchReportApplied -= OnWatchReportApplied;
        }

        private void OnWatchReportApplied()
        {
            // The event may be raised off the UI thread, so Refresh is marshalled to the main
            // thread, and its failure is logged, not thrown from the callback.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                try { Refresh(); }
                catch (Exception ex) { CrashLog.Record("RacePage.WatchReportApplied", ex); }
            });
        }

        private void BuildHub()
        {
            _status = new HubStatusCard(MenuIcon.Flag, "RACE");
            _status.PrimaryClicked += OnStatusPrimaryClicked;
            _status.SecondaryClicked += OnCloseRaceClicked;

            BuildPostponeBlock();

            // Set up your race — details, crew, watch, fleet, jobs, almanac.
            _setUp = new HubPhaseSection("SET UP");
            _details = _setUp.Add(MenuIcon.Sailboat, "Race details", "Course and start",
                "Name, course, start time", OnRaceDetailsClicked, "BrandBlue");
            _crew = _setUp.Add(MenuIcon.Crew, "Race crew", "Who's aboard",
                "Who's aboard, and their roles", OnRaceCrewClicked, "BrandOrchid");
            _system = _setUp.Add(MenuIcon.Clock, "Watch system", "The rotation",
                "The rotation pattern", OnWatchSetupClicked, "BrandPurple");
            _entry = _setUp.Add(MenuIcon.Fleet, "Race entry", "The fleet",
                "The fleet, and our rivals in it", OnGoToRaceEntryClicked, "BrandForest");
            _jobs = _setUp.Add(MenuIcon.Checklist, "Pre-race jobs", "Prep checklist",
                "Prep checklist", OnRaceJobsClicked, "BrandLime");
            _almanac = _setUp.Add(MenuIcon.Book, "Almanac", "Gates and notes",
                "Gates, sills and local notes", OnAlmanacClicked, "BrandLightBlue");
            _whatsApp.Add(_setUp.Add(MenuIcon.Chat, "WhatsApp group", "Crew chat",
                "This race's crew chat", OnWhatsAppGroupClicked));

            // During race
            _during = new HubPhaseSection("DURING RACE");
            _chart = _during.Add(MenuIcon.Chart, "Watch chart", "Live overview",
                "The whole rotation, hour by hour", OnWatchChartClicked, "BrandGreen");
            _during.Add(MenuIcon.Bars, "Handicap", "Corrected times",
                "Corrected times against the fleet", OnGoToHandicapClicked, "BrandSlate");
            _during.Add(MenuIcon.Wheel, "Helm", "Helming log",
                "Who steered, and for how long", OnHelmClicked, "BrandOrange");
            _schedule = _during.Add(MenuIcon.Calendar, "Schedule", "Shift list",
                "Every shift, and who's on it", OnGoToScheduleClicked, "BrandMagenta");
            _during.Add(MenuIcon.Wave, "Tides", "Highs and lows",
                "Highs and lows for the race window", OnTidesClicked, "BrandCyan");
            _whatsApp.Add(_during.Add(MenuIcon.Chat, "WhatsApp group", "Crew chat",
                "This race's crew chat", OnWhatsAppGroupClicked));

            // After race
            _after = new HubPhaseSection("AFTER RACE");
            _result = _after.Add(MenuIcon.Trophy, "Race result", "Positions and review",
                "Finishing positions and a review", OnRaceResultClicked, "BrandAmber");
            _delivery = _after.Add(MenuIcon.Box, "Delivery", "The trip home",
                "Watches for the trip home", OnDeliveryClicked, "BrandBrown");
            _deliveryChart = _after.Add(MenuIcon.Chart, "Delivery chart", "Watches home",
                "The delivery rotation, hour by hour", OnWatchChartClicked, "BrandRose");
            _after.Add(MenuIcon.Warning, "Snagging list", "Jobs and defects",
                "Boat jobs and defects", OnSnagListClicked, "BrandCoral");
            _photos = _after.Add(MenuIcon.Camera, "Share photos", "To the crew group",
                "Send them to the crew group", OnSharePhotosClicked, "BrandViolet");
            _whatsApp.Add(_after.Add(MenuIcon.Chat, "WhatsApp group", "Crew chat",
                "This race's crew chat", OnWhatsAppGroupClicked));

            // Initial order is set-up, during, after; ArrangeHubForPhase later removes and re-adds
            // these same views in phase order.
            BodyStack.Children.Add(_status);
            foreach (var section in new[] { _setUp, _during, _after })
            {
                foreach (var v in section.Views)
                {
                    BodyStack.Children.Add(v);
                }
            }
        }

        // ---- code-built AP postponement amend --------------------------------
        // A plain block under the card: a tappable chip collapsed, the AP row and
        // the add/clear block expanded. AP +1/+15 stack onto
        // `StartPostponementMinutes`; Reset zeroes the race's and every class's AP;
        // a class's own AP moves it from the start screen.

        private void BuildPostponeBlock()
        {
            _postponeCollapsedButton = BuildPostponeCollapsedButton();

            _postponeLabel = new Label { LineBreakMode = LineBreakMode.WordWrap };
            HubStatusCard.ApplyStyle(_postponeLabel, "Caption");

            _postponeAddRow = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = GridLength.Star },
                    new ColumnDefinition { Width = GridLength.Star },
                    new ColumnDefinition { Width = GridLength.Star },
                },
                ColumnSpacing = 6,
            };
            _postponeClearButton = PostponeButton("Reset", 0);
            _postponeAddRow.Add(PostponeButton("AP +1", 1), 0, 0);
            _postponeAddRow.Add(PostponeButton("AP +15", 15), 1, 0);
            _postponeAddRow.Add(_postponeClearButton, 2, 0);

            _postponeBlock = new VerticalStackLayout
            {
                Spacing = 6,
                IsVisible = false,
                Children = { _postponeLabel, _postponeAddRow },
            };

            _noMoreRacesChip = new Button { Text = "No more races", IsVisible = false, HorizontalOptions = LayoutOptions.Start };
            HubStatusCard.ApplyStyle(_noMoreRacesChip, "CardChipButton");
            // Shares the card's secondary handler, so it gets the same admin gate and regatta
            // check.
            _noMoreRacesChip.Clicked += OnCloseRaceClicked;

            _endRaceChip = new Button { Text = "End race", IsVisible = false, HorizontalOptions = LayoutOptions.Start };
            HubStatusCard.ApplyStyle(_endRaceChip, "CardChipButtonRed");
            // The chip's text sits at the Nano font size.
            if (Microsoft.Maui.Controls.Application.Current?.Resources.TryGetValue(
                    "FontSizeNano", out var fontSize) == true && fontSize is double fs)
            {
                _endRaceChip.FontSize = fs;
            }
            // The chip ends the race directly, with the same admin gate and prompt as the card's
            // primary button.
            _endRaceChip.Clicked += (_, _) => EndRace();

            _regattaResultsChip = new Button { Text = "Results", IsVisible = false, HorizontalOptions = LayoutOptions.Start };
            HubStatusCard.ApplyStyle(_regattaResultsChip, "CardChipButton");
            _regattaResultsChip.Clicked += async (_, _) =>
            {
                try { await Navigation.PushAsync(new RegattaResultsPage()); }
                catch (Exception ex) { CrashLog.Record("Regatta results", ex); }
            };

            _apRow = new HorizontalStackLayout
            {
                Spacing = 8,
                Children = { _postponeCollapsedButton, _endRaceChip, _noMoreRacesChip, _regattaResultsChip },
            };

            // Both go into the card's Extras; RefreshPostponeBlock toggles their visibility.
            _status.Extras.Children.Add(_apRow);
            _status.Extras.Children.Add(_postponeBlock);
        }

        // The collapsed chip: a leading pennant flag; a tap expands the controls.
        private Border BuildPostponeCollapsedButton()
        {
            var flag = new GraphicsView
            {
                Drawable = new ApPennantDrawable(),
                WidthRequest = 28,
                HeightRequest = 16,
                VerticalOptions = LayoutOptions.Center,
                InputTransparent = true,
            };
            var label = new Label { Text = "AP?", VerticalOptions = LayoutOptions.Center };
            HubStatusCard.ApplyStyle(label, "Caption");
            var border = new Border
            {
                IsVisible = false,
                // A 6dp rounded rectangle so the AP amend chip reads as a
                // pressable button, not a status pill.
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 6 },
                StrokeThickness = 1,
                Padding = new Thickness(8, 5),
                HorizontalOptions = LayoutOptions.Start,
                Content = new HorizontalStackLayout
                {
                    Spacing = 8,
                    InputTransparent = true,
                    Children = { flag, label },
                },
            };
            border.SetDynamicResource(Border.BackgroundColorProperty, "BrandSurfaceAlt");
            border.SetDynamicResource(Border.StrokeProperty, "BrandStrokeBrush");
            border.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(() => OnPostponeExpandTapped(this, EventArgs.Empty)),
            });
            return border;
        }

        private Button PostponeButton(string text, int minutes)
        {
            // The minutes ride on CommandParameter; 0 marks the Reset button in OnPostponeClicked.
            var b = new Button { Text = text, CommandParameter = minutes };
            HubStatusCard.ApplyStyle(b, "CardChipButtonRed");
            b.Clicked += OnPostponeClicked;
            return b;
        }

        // Everything the hub shows is decided here, from the race as stored: the hero line, the
        // status card and its actions, the chips and AP block under it, which tiles show, the
        // set-up ticks, and the order of the three phases.
        //
        // The card's primary action follows the race: Set up (to the calendar) with no race;
        // nothing before the gun; End race while it runs; after it, Set up for the next race, or
        // for a regatta Start next race — which a regatta also offers while a race runs, with the
        // End race chip beside it, since its races come back to back. The secondary closes the
        // race ("No more races" for a regatta, whose chip stands in for it while the chips show).
        private void Refresh()
        {
            var config = WatchSystemConfig.LoadFromPreferences();
            var raceCrewCount = FileManager.LoadRaceCrew().Count;
            var hasSchedule = FileManager.LoadSchedule().Count > 0;
            var hasCurrentRace = config.HasCurrentRace(raceCrewCount, hasSchedule);
            var hasUpcoming = FileManager.LoadUpcomingRaces().Count > 0;
            var now = BoatClock.Now(config);
            var canEdit = !CrewReadOnly.IsReadOnly;
            var regatta = CourseTypes.IsRegatta(config.CourseType);
            var raceNumber = Math.Max(1, config.RegattaRaceNumber);

            var raceIsSetUp = hasCurrentRace && config.HasRaceStart;
            var ended = config.RaceEndedAt.HasValue;
            var started = raceIsSetUp && (now >= config.EffectiveRaceStart || ended);
            // A delivery schedule is never a race under way.
            var raceRunning = started && !ended && !config.IsDeliverySchedule;
            var preStart = raceIsSetUp && !started;
            var name = string.IsNullOrWhiteSpace(config.RaceName) ? "Race" : config.RaceName;

            Hero.Set(hasCurrentRace ? name : "Race", HeroSubtitle(hasCurrentRace, hasUpcoming, raceCrewCount));

            // ---- status card ----
            string title, detail, primaryText = "";
            _primaryAction = PrimaryAction.StartNew;
            var primaryVisible = false;
            if (!hasCurrentRace)
            {
                title = "No race set up";
                detail = hasUpcoming
                    ? "Races are planned in the calendar — set the next one up from there."
                    : "Set a race up to plan the crew, the watches and the fleet.";
                primaryText = "Set up";
                primaryVisible = true;
            }
            else if (!raceIsSetUp)
            {
                title = name;
                detail = "No start time yet — add it in Race details.";
            }
            else if (preStart)
            {
                title = name;
                detail = (regatta ? $"Race {raceNumber} starts " : "Starts ") + TimeFormat.WithDate(config.EffectiveRaceStart);
            }
            else if (raceRunning)
            {
                title = name;
                detail = (regatta ? $"Race {raceNumber} under way since " : "Under way since ") + TimeFormat.WithDay(config.EffectiveRaceStart);
                _primaryAction = regatta ? PrimaryAction.StartNextRegattaRace : PrimaryAction.EndRace;
                primaryText = regatta ? "Start next race" : "End race";
                primaryVisible = canEdit;
            }
            else
            {
                title = name;
                detail = ended
                    ? (regatta ? $"Race {raceNumber} finished " : "Finished ") + TimeFormat.WithDay(config.RaceEndedAt.Value)
                    : "Delivery watches under way.";
                _primaryAction = regatta ? PrimaryAction.StartNextRegattaRace : PrimaryAction.StartNew;
                primaryText = regatta ? "Start next race" : "Set up next race";
                primaryVisible = regatta ? canEdit : true;
            }
            _status.Set(title, detail);
            _status.SetPrimary(primaryText, primaryVisible, primaryText.Length <= 10);
            _status.SetLive(raceRunning);

            // ---- AP block and chips (all inside the card's Extras) ----
            RefreshPostponeBlock(config, canEdit, raceIsSetUp, preStart, now);
            _endRaceChip.IsVisible = regatta && raceRunning;
            _noMoreRacesChip.IsVisible = regatta && hasCurrentRace;
            // Results once there are any: a race under way or sailed, or earlier races of the day.
            _regattaResultsChip.IsVisible = regatta && (started || config.RegattaRaceNumber > 1);
            _apRow.IsVisible = _postponeCollapsedButton.IsVisible || _endRaceChip.IsVisible
                               || _noMoreRacesChip.IsVisible || _regattaResultsChip.IsVisible;
            var chipCloses = _noMoreRacesChip.IsVisible && _status.Extras.IsVisible;
            _status.SetSecondary(regatta ? "No more races" : "Close race", canEdit && hasCurrentRace && !chipCloses);

            // ---- tiles ----
            // Courses without watch-keeping have no rotation to set up or chart.
            var watchKeeping = CourseTypes.RequiresWatchKeeping(config.CourseType);
            _system.IsVisible = watchKeeping;
            _schedule.IsVisible = watchKeeping;
            _chart.IsVisible = watchKeeping && !config.IsDeliverySchedule;
            _delivery.IsVisible = CourseTypes.OffersDelivery(config.CourseType);
            _deliveryChart.IsVisible = config.IsDeliverySchedule;
            // Photos go to the crew's WhatsApp group, so they need its link.
            _photos.IsVisible = !string.IsNullOrWhiteSpace(config.WhatsAppGroupLink);

            MarkSetupProgress(config, raceCrewCount, hasCurrentRace, hasSchedule);
            // Last: it relays the sections out from the tiles' visibility set above.
            ArrangeHubForPhase(started, raceRunning);
        }

        private static string HeroSubtitle(bool hasCurrentRace, bool hasUpcomingRaces, int crewCount)
        {
            if (!hasCurrentRace)
            {
                return hasUpcomingRaces ? "Races planned in the calendar" : "Set one up to get started";
            }
            // Zero and one get their own wording; any other count reads as "N crew".
            return crewCount switch
            {
                0 => "No crew picked yet",
                1 => "1 crew",
                _ => $"{crewCount} crew",
            };
        }

        // For a set-up race: mark a step done once it's done, so the hub
        // shows how far through "Set up your race" you are without opening
        // anything.
        private void MarkSetupProgress(WatchSystemConfig config, int raceCrewCount, bool hasCurrentRace, bool hasSchedule)
        {
            var jobs = FileManager.LoadRaceJobs();
            var named = !string.IsNullOrWhiteSpace(config.RaceName);
            var hasCrew = raceCrewCount > 0;
            // The watch system counts as done only for a current race that also has a schedule.
            var watchMade = hasCurrentRace && hasSchedule;
            var entered = FileManager.LoadCompetitors().Any(c => c.InThisRace);
            // An empty job list counts as not done; All would be true on an empty list.
            var jobsDone = jobs.Count > 0 && jobs.All(j => j.IsDone);
            var reviewed = FileManager.LoadAlmanac().Count > 0;

            _details.SetDone(named);
            _crew.SetDone(hasCrew);
            var haveLink = !string.IsNullOrWhiteSpace(config.WhatsAppGroupLink);
            // All three tiles share the one link, so they are marked alike whichever one is
            // visible.
            foreach (var w in _whatsApp)
            {
                w.SetDone(haveLink);
            }
            _system.SetDone(watchMade);
            _entry.SetDone(entered);
            _jobs.SetDone(jobsDone);
            _almanac.SetDone(reviewed);
        }

        // What the block says and whether it's up: only for an editor, on a race
        // that is set up, and while the AP window is open.
        private void RefreshPostponeBlock(WatchSystemConfig config, bool canEdit, bool raceIsSetUp, bool preStart, DateTime now)
        {
            var m = config.StartPostponementMinutes;
            // Once the gun has been past for over an hour the AP row drops out
            // entirely.
            var apWindowOpen = preStart || now - config.EffectiveRaceStart <= PostGunApWindow;
            var show = canEdit && raceIsSetUp && apWindowOpen;
            // A non-zero AP forces the block open even after OnAppearing collapsed it, so a flying
            // postponement is always on show.
            var expanded = show && (m > 0 || _apExpanded);
            _postponeCollapsedButton.IsVisible = show && !expanded;
            _postponeBlock.IsVisible = expanded;
            // The whole Extras area hides with the block, taking the End race, No more races and
            // Results chips with it.
            _status.Extras.IsVisible = show;
            if (!expanded)
            {
                return;
            }

            _postponeAddRow.IsVisible = true;
            // Reset is only enabled when there is an AP to clear.
            _postponeClearButton.IsEnabled = m > 0;
            _postponeLabel.Text = preStart
                ? (m > 0
                    ? $"AP flying — start postponed {m} min to {TimeFormat.Short(config.EffectiveRaceStart)}."
                    : "Start postponed? Add the delay here and the whole race clock moves with it.")
                : (m > 0
                    ? $"AP +{m} applied to a race that has started — the gun reads {TimeFormat.Short(config.EffectiveRaceStart)}. Reset it if it was flown by mistake, or add more for a general recall / restart; elapsed and corrected times move with it."
                    : "General recall or restart? Add delays to move the gun on a race that has already started — elapsed and corrected times move with it.");
        }

        private void OnPostponeExpandTapped(object sender, EventArgs e)
        {
            _apExpanded = !_apExpanded;
            Refresh();
        }

        private async void OnPostponeClicked(object sender, EventArgs e)
        {
            if (sender is not Button b || b.CommandParameter is not int minutes)
            {
                return;
            }
            var config = WatchSystemConfig.LoadFromPreferences();
            // A zero button means Reset: it clears the total rather than adding 0. Otherwise
            // minutes stack, e.g. 1 then 15 gives 16, and the result is floored at 0 so it never
            // goes negative.
            config.StartPostponementMinutes = minutes == 0 ? 0 : Math.Max(0, config.StartPostponementMinutes + minutes);
            // A class's own AP moves it from the start screen; 0 here clears them all.
            foreach (var r in config.ClassStarts)
            {
                // Class starts take the same step as the race: +1 adds a minute to each class's
                // own AP, and Reset zeroes every one of them.
                r.ApMinutes = minutes == 0 ? 0 : Math.Max(0, r.ApMinutes + minutes);
            }
            // Always write, even when AP is now 0, so a reset is saved too.
            WatchSystemConfig.SaveToPreferences(config, noteChange: true);
            // Stay expanded so the next AP can stack without a re-open.
            _apExpanded = true;
            Refresh();
            // The push reads what was just saved, so it must follow the save; it runs after
            // Refresh so the page updates before the sync is awaited.
            await WatchSyncBridge.PushFromDiskAsync();
        }

        // Order the three sections by phase. Before the start SET UP leads; while
        // the race runs DURING leads, then AFTER; once it's over AFTER leads, then
        // DURING, with SET UP last in both.
        private void ArrangeHubForPhase(bool started, bool raceRunning)
        {
            var sections = !started
                ? new[] { _setUp, _during, _after }
                : raceRunning
                    ? new[] { _during, _after, _setUp }
                    : new[] { _after, _during, _setUp };

            // One WhatsApp tile shows: the one in the leading section.
            var inSetUp = System.Array.IndexOf(new[] { _setUp, _during, _after }, sections[0]);
            for (var i = 0; i < _whatsApp.Count; i++)
            {
                _whatsApp[i].IsVisible = i == inSetUp;
            }

            for (var i = 0; i < sections.Length; i++)
            {
                // Only the first section is told it leads.
                sections[i].Relayout(i == 0);
            }

            // Pull them out of the stack, then put them back in phase order.
            // Each section owns a header plus its rows.
            foreach (var section in new[] { _setUp, _during, _after })
            {
                foreach (var v in section.Views)
                {
                    BodyStack.Children.Remove(v);
                }
            }
            foreach (var section in sections)
            {
                foreach (var v in section.Views)
                {
                    BodyStack.Children.Add(v);
                }
            }
        }

        private async void OnWatchSetupClicked(object sender, EventArgs e)
        {
            var crewList = FileManager.LoadRaceCrew();
            await Navigation.PushAsync(new WatchSetupPage(crewList));
        }

        private async void OnGoToScheduleClicked(object sender, EventArgs e)
        {
            await Shell.Current.GoToAsync("//schedule");
        }

        private async void OnGoToHandicapClicked(object sender, EventArgs e)
        {
            await Shell.Current.GoToAsync("//handicap");
        }

        private async void OnGoToRaceEntryClicked(object sender, EventArgs e)
        {
            await Shell.Current.GoToAsync("//raceentry");
        }

        private async void OnRaceCrewClicked(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new CrewPickerPage());
        }

        // The race's crew chat, tapped from any phase; with no link saved yet,
        // Race crew is where it's entered.
        private async void OnWhatsAppGroupClicked(object sender, EventArgs e)
        {
            var link = WatchSystemConfig.LoadFromPreferences().WhatsAppGroupLink;
            if (string.IsNullOrWhiteSpace(link))
            {
                // With no link saved, Race crew opens so one can be entered.
                await Navigation.PushAsync(new CrewPickerPage());
                return;
            }
            // Only an absolute URI is launched; a relative or malformed link gets an alert
            // instead.
            if (!Uri.TryCreate(link, UriKind.Absolute, out var uri))
            {
                await Dialogs.ShowAlert(this, "Bad link", "The saved WhatsApp group link is invalid — check it on Race crew.", "OK");
                return;
            }
            try
            {
                await Launcher.Default.OpenAsync(uri);
            }
            catch (Exception ex)
            {
                // A launch failure is shown to the user rather than logged.
                await Dialogs.ShowAlert(this, "Couldn't open", ex.Message, "OK");
            }
        }

        /// <summary>High and low water times for the race window.</summary>
        private async void OnTidesClicked(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new TidesPage());
        }

        /// <summary>The local almanac — gates, sills and non-obvious local notes for this venue.</summary>
        private async void OnAlmanacClicked(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new AlmanacPage());
        }

        // Snagging list — boat jobs and defects.
        private async void OnSnagListClicked(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new SnagListPage());
        }

        private async void OnRaceJobsClicked(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new RaceJobsPage());
        }

        private async void OnDeliveryClicked(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new DeliverySetupPage());
        }

        private async void OnSharePhotosClicked(object sender, EventArgs e)
        {
            await PhotoShare.ShareAsync(this);
        }

        private async void OnWatchChartClicked(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new WatchChartPage());
        }

        private async void OnHelmClicked(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new HelmTrackerPage());
        }

        private async void OnRaceDetailsClicked(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new RaceDetailsPage());
        }

        private async void OnRaceResultClicked(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new RaceResultPage());
        }

        // The status card's primary button: end the race, start the next
        // regatta race, or set up a new one.
        private void OnStatusPrimaryClicked(object sender, EventArgs e)
        {
            // Any other value, including StartNew, opens the race calendar.
            switch (_primaryAction)
            {
                case PrimaryAction.EndRace:
                    EndRace();
                    break;
                case PrimaryAction.StartNextRegattaRace:
                    StartNextRegattaRace();
                    break;
                default:
                    StartNewRace();
                    break;
            }
        }

        private async void StartNewRace()
        {
            // Setting up a race isn't a checked-crew action; goes straight to calendar.
            await Shell.Current.GoToAsync("//racecalendar");
        }

        private async void EndRace()
        {
            // Ending, starting the next race and closing all need the admin gate first; a refusal
            // leaves everything unchanged.
            if (!await AdminGate.EnsureAllowedAsync(this))
            {
                return;
            }
            var choice = await FinishTiming.AskAsync(this);
            if (choice == FinishTiming.EndChoice.Cancel)
            {
                return;
            }
            // The race is ended and synced before the timing page opens, so finish timing works on
            // an ended race.
            RaceLifecycle.EndRaceNow();
            Refresh();
            // The sync is fire-and-forget so the dialog or timing page isn't held up.
            _ = WatchSyncBridge.PushFromDiskAsync();
            if (choice == FinishTiming.EndChoice.EndAndTime)
            {
                await FinishTiming.OpenAsync(this);
            }
            else
            {
                await Dialogs.ShowAlert(this, "Race ended", "Notifications cancelled. Home will show 'Race complete'.", "OK");
            }
        }

        // The next race of a regatta day, with its gun now or a few minutes away.
        private async void StartNextRegattaRace()
        {
            if (!await AdminGate.EnsureAllowedAsync(this))
            {
                return;
            }
            var config = WatchSystemConfig.LoadFromPreferences();
            // A race number below 1 is treated as 1, so the next race is always at least 2.
            var next = Math.Max(1, config.RegattaRaceNumber) + 1;
            var choice = await Dialogs.ShowSheet(this, $"Start race {next}?", "Cancel", null,
                "Now", "In 5 minutes", "In 10 minutes");
            // A dismissed sheet returns empty or null and is treated as Cancel.
            if (string.IsNullOrWhiteSpace(choice) || choice == "Cancel")
            {
                return;
            }
            var minutes = choice switch
            {
                "In 5 minutes" => 5,
                "In 10 minutes" => 10,
                _ => 0,
            };
            // The gun time comes from BoatClock, not the device clock directly.
            RaceLifecycle.StartNextRegattaRace(BoatClock.Now().AddMinutes(minutes));
            Refresh();
            _ = WatchSyncBridge.PushFromDiskAsync();
            await Dialogs.ShowAlert(this, $"Race {next} started",
                minutes == 0 ? "The gun is now. The last race is saved in the calendar." : $"The gun is in {minutes} minutes. The last race is saved in the calendar.", "OK");
        }

        // Saves the race to the calendar's history and reverts to the blank state.
        private async void OnCloseRaceClicked(object sender, EventArgs e)
        {
            if (!await AdminGate.EnsureAllowedAsync(this))
            {
                return;
            }
            // Regatta Day runs several races; closing it ends the day, not just
            // the race on screen.
            if (CourseTypes.IsRegatta(WatchSystemConfig.LoadFromPreferences().CourseType))
            {
                if (!await Dialogs.ShowAlert(this, "No more races?", "Ends the race if it is still going, saves it to the calendar's PAST history, then clears the schedule, race crew, race entry list and pending notifications. Boat settings, crew master list, boat directory, watch system and tide source are kept.", "No more races", "Cancel"))
                {
                    return;
                }
                RaceLifecycle.CloseRegatta();
                Refresh();
                _ = WatchSyncBridge.PushFromDiskAsync();
                await Dialogs.ShowAlert(this, "Regatta closed", "Saved to the Race Calendar's PAST history. Set up the next race when you're ready.", "OK");
                // Return so the single-race close doesn't run too.
                return;
            }
            if (!await Dialogs.ShowAlert(this, "Close this race?", $"Saves it to the calendar's PAST history, then clears the schedule, race crew, helm log, race entry list and pending notifications. No new race is started. Boat settings, crew master list, boat directory, watch system, reminder defaults and tide source are kept.", "Close race", "Cancel"))
            {
                return;
            }
            RaceLifecycle.CloseCurrentRace();
            Refresh();
            _ = WatchSyncBridge.PushFromDiskAsync();
            await Dialogs.ShowAlert(this, "Race closed", "Saved to the Race Calendar's PAST history. Set up the next race when you're ready.", "OK");
        }
    }
}
