/*
 * Shows the race watch schedule grouped by day and lets an admin add, remove or swap crew on
 * upcoming shifts, generate a fresh race schedule, or lengthen the race. OnAppearing passes the
 * current-race gate, draws the saved schedule, scrolls to the shift in progress and applies
 * read-only mode. Shift edits and generation follow the same path: load the schedule from
 * FileManager, change the shift list, save it, rebuild reminder events and reschedule
 * notifications, start a backup and a sync push, then redraw the list. Settings are reloaded from
 * preferences each time they are needed, not held in a field.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SyneVan
{
    public partial class SchedulePage : ContentPage
    {
        public SchedulePage()
        {
            InitializeComponent();

            // GenerateButton passes null where every other button passes "BrandOffWhite"; the
            // controls only exist once InitializeComponent has run.
            IconDecor.Decorate(GenerateButton, MenuIcon.Calendar, null, 16);
            IconDecor.Decorate(ViewChartButton, MenuIcon.Chart, "BrandOffWhite", 16);
            IconDecor.Decorate(ChangeSystemButton, MenuIcon.Swap, "BrandOffWhite", 16);
            IconDecor.Decorate(ScheduledAlertsButton, MenuIcon.Bell, "BrandOffWhite", 16);
            IconDecor.Decorate(SeasickButton, MenuIcon.Seasick, "BrandOffWhite", 16);
            IconDecor.Decorate(ExtendRaceButton, MenuIcon.ClockPlus, "BrandOffWhite", 16);
            IconDecor.Decorate(GenerateDeliveryButton, MenuIcon.Calendar, "BrandOffWhite", 16);
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();
            // When the gate fails the method returns at once, so the list, labels and read-only
            // state keep whatever they showed before.
            if (!await CurrentRaceGate.EnsureAsync(this)) return;

            // This copy of the settings feeds only the two labels; BuildSchedule loads its own.
            WatchSystemConfig cfg = WatchSystemConfig.LoadFromPreferences();
            BuildSchedule(FileManager.LoadSchedule(), scrollToNow: true);

            RaceLengthLabel.Text = $"Race length: {cfg.DurationHours}h";
            // ApplyReadOnly runs after this, so this visibility assignment cannot undo what it
            // does to DeliveryCard.
            DeliveryCard.IsVisible = CourseTypes.OffersDelivery(cfg.CourseType);

            ApplyReadOnly();
        }

        /// <summary>
        /// Read-only crew can see the schedule but not rewrite it: the banner
        /// explains why and the generating and editing controls are hidden.
        /// </summary>
        void ApplyReadOnly()
        {
            bool ro = CrewReadOnly.IsReadOnly;
            // The banner text is cleared when not read-only, so stale text never lingers behind a
            // hidden banner.
            ReadOnlyBanner.Text = ro ? CrewReadOnly.Explanation : "";
            ReadOnlyBanner.IsVisible = ro;

            // The controls are handed to HideFrom on every appearance, in either mode.
            CrewReadOnly.HideFrom(GenerateButton, ChangeSystemButton,
                                  ExtendRaceCard, DeliveryCard);
        }

        /// <summary>
        /// Lays the schedule out one day at a time, with a header row for each new
        /// date.
        /// </summary>
        void BuildSchedule(List<WatchShift> schedule, bool scrollToNow = false)
        {
            DateTime now = BoatClock.Now();
            // The schedule is reordered before grouping and naming, so rows list crew in come-on
            // order and the name map is built from that same list.
            schedule = WatchScheduler.OrderCrewByComeOn(schedule);
            Dictionary<Guid, string> names = CrewNames.ForSchedule(schedule);

            DayParts parts = new DayParts(WatchSystemConfig.LoadFromPreferences());

            // Grouping is by start date, so a shift crossing midnight stays under the day it
            // began. IsNow and IsPast use a half-open interval: for a 08:00–12:00 shift, 08:00 is
            // now and 12:00 is already past.
            List<DayGroup> groups = schedule
                .GroupBy(s => s.StartTime.Date)
                .Select(g => new DayGroup(
                    g.Key.ToString("dddd d MMM").ToUpperInvariant(),
                    g.Select(s => new ShiftRow
                    {
                        StartTime = s.StartTime,
                        EndTime   = s.EndTime,
                        TimeRange = TimeFormat.Short(s.StartTime) + "–" + TimeFormat.Short(s.EndTime),
                        CrewNames = FormatCrew(s.AssignedCrew, names, s.StandbyCrew),
                        IsNow     = s.StartTime <= now && now < s.EndTime,
                        IsPast    = s.EndTime <= now,
                        Part      = parts.For(s.StartTime, s.EndTime),
                    })))
                .ToList();

            ScheduleCollection.ItemsSource = groups;

            // Open centred on the shift that is running right now or, if
            // nothing is running, the next one to start.
            if (scrollToNow)
                ScrollToNow(groups);

            // The swap hint appears only when there is at least one shift.
            SwapHintRow.IsVisible = schedule.Count > 0;
        }

        void ScrollToNow(List<DayGroup> groups)
        {
            // Flattening keeps display order, so "first" below means earliest on screen.
            List<ShiftRow> rows = groups.SelectMany(g => g).ToList();
            if (rows.Count == 0) return;

            // Running now; failing that, the one after it; failing that, the last.
            ShiftRow target = rows.FirstOrDefault(r => r.IsNow)
                              ?? rows.FirstOrDefault(r => !r.IsPast)
                              ?? rows[rows.Count - 1];

            // ScrollTo needs the group as well as the item in a grouped list.
            DayGroup day = groups.First(g => g.Contains(target));
            ScheduleCollection.ScrollTo(target, day, ScrollToPosition.Center, animate: false);
        }

        async void OnShiftTapped(object sender, TappedEventArgs e)
        {
            // Taps from anything other than a Border bound to a ShiftRow are ignored.
            if ((sender as Border)?.BindingContext is not ShiftRow row) return;
            if (!await AdminGate.EnsureAllowedAsync(this)) return;

            List<WatchShift> schedule = FileManager.LoadSchedule();
            // Rows keep only times, so the shift is found again by start time in a freshly loaded
            // schedule; if none matches, the tap does nothing.
            WatchShift shift = schedule.FirstOrDefault(s => s.StartTime == row.StartTime);
            if (shift == null) return;

            // A shift that has started is the historical record; only upcoming
            // shifts can be edited.
            if (shift.StartTime < BoatClock.Now())
            {
                await Dialogs.ShowAlert(this, "Past shift",
                    "This shift has already started — leave it as the historical record. " +
                    "Edit upcoming shifts instead.", "OK");
                return;
            }

            CrewMember leaving = null;
            int leavingIdx = -1;
            // With nobody on the shift there is no one to swap out, so the first sheet is skipped.
            bool addOnly = shift.AssignedCrew.Count == 0;

            if (!addOnly)
            {
                // Labelled as the schedule names them, so two crew sharing a first name read apart.
                Dictionary<Guid, string> shown = CrewNames.ForSchedule(schedule);
                // The placeholder sits at index 0, so a pick's index minus one maps to its
                // position in AssignedCrew. This relies on UniqueLabels giving one label per
                // member in the same order; the range check below discards any pick that falls
                // outside.
                string[] leavingOptions = new[] { "— No-one (just add) —" }
                    .Concat(CrewNames.UniqueLabels(shift.AssignedCrew.Select(c => CrewNames.Display(c, shown))))
                    .ToArray();
                string leavingPick = await Dialogs.ShowSheet(this, $"Swap out from {row.TimeRange}", "Cancel", null, leavingOptions);
                // An empty result or Cancel ends the edit with nothing changed or saved.
                if (string.IsNullOrEmpty(leavingPick) || leavingPick == "Cancel") return;
                addOnly = leavingPick == "— No-one (just add) —";
                if (!addOnly)
                {
                    leavingIdx = Array.IndexOf(leavingOptions, leavingPick) - 1;
                    if (leavingIdx < 0 || leavingIdx >= shift.AssignedCrew.Count) return;
                    leaving = shift.AssignedCrew[leavingIdx];
                }
            }

            // Candidates come from the race crew file: available, in a watch, and not already on
            // this shift.
            HashSet<Guid> onShiftIds = shift.AssignedCrew.Select(c => c.Id).ToHashSet();
            List<CrewMember> candidates = FileManager.LoadRaceCrew()
                .Where(c => c.IsAvailable && c.InWatch && !onShiftIds.Contains(c.Id))
                .ToList();

            if (addOnly && candidates.Count == 0)
            {
                await Dialogs.ShowAlert(this, "Nobody to add",
                    "Every available watch-keeper is already on this shift.", "OK");
                return;
            }

            // A "remove" choice only makes sense when someone is leaving, so it is offered only in
            // swap mode.
            IEnumerable<string> removeOption = addOnly
                ? Enumerable.Empty<string>()
                : new[] { "— No-one (remove) —" };
            Dictionary<Guid, string> candidateNames = CrewNames.Disambiguate(candidates);
            string[] incomingOptions = removeOption.Concat(CrewNames.UniqueLabels(candidates.Select(c => CrewNames.Display(c, candidateNames)))).ToArray();

            string prompt = addOnly
                ? $"Add who to {row.TimeRange}?"
                : $"Swap {leaving.Name} for…";
            string incomingPick = await Dialogs.ShowSheet(this, prompt, "Cancel", null, incomingOptions);
            if (string.IsNullOrEmpty(incomingPick) || incomingPick == "Cancel") return;

            bool removeNoOne = incomingPick == "— No-one (remove) —";
            CrewMember incoming = null;
            if (!removeNoOne)
            {
                // In add-only mode there is no leading placeholder, so no offset is subtracted.
                int idx = Array.IndexOf(incomingOptions, incomingPick) - (addOnly ? 0 : 1);
                if (idx < 0 || idx >= candidates.Count) return;
                incoming = candidates[idx];
            }

            // Covers this shift and every later one; the swap-rest path and the repeat search both
            // draw from it.
            List<WatchShift> affected = schedule.Where(s => s.StartTime >= shift.StartTime).ToList();

            // Only shifts a whole watch cycle apart can meaningfully "repeat" the
            // same change.
            WatchSystemConfig config = WatchSystemConfig.LoadFromPreferences();
            WatchSystemDefinition chosen = await WatchSystems.FindAsync(config.SelectedSystemCode);
            // The cycle is on plus off hours, at least one hour. With 4 on and 8 off it is 12h, so
            // shifts starting 12h, 24h, … after this one count as repeats. With no system found
            // cycleTicks is 0 and only this shift is used.
            long cycleTicks = chosen == null ? 0 : TimeSpan.FromHours(Math.Max(1, chosen.OnHours + chosen.OffHours)).Ticks;
            List<WatchShift> repeatShifts = cycleTicks <= 0
                ? new List<WatchShift> { shift }
                : affected.Where(s => (s.StartTime - shift.StartTime).Ticks % cycleTicks == 0).ToList();

            // Stays false unless the user picks "Rest of the race", which limits the change to the
            // tapped shift.
            bool rest = false;
            if (addOnly)
            {
                // Only worth asking when it actually lands on more than one repeat.
                if (repeatShifts.Count > 1)
                {
                    string am = await Dialogs.ShowSheet(this, $"Add {incoming.Name}", "Cancel", null,
                        new[] { "Rest of the race", "This shift only" });
                    if (string.IsNullOrEmpty(am) || am == "Cancel") return;
                    rest = am == "Rest of the race";
                }
            }
            else if (removeNoOne)
            {
                // Removal asks only when the leaving member sits in more than one repeat shift.
                int leavingRepeats = repeatShifts.Count(s => s.AssignedCrew.Any(c => c.Id == leaving.Id));
                if (leavingRepeats > 1)
                {
                    string rm = await Dialogs.ShowSheet(this, $"Remove {leaving.Name}", "Cancel", null,
                        new[] { "Rest of the race", "This shift only" });
                    if (string.IsNullOrEmpty(rm) || rm == "Cancel") return;
                    rest = rm == "Rest of the race";
                }
            }
            else
            {
                // A swap counts the leaving member across all later shifts, not only the repeats,
                // because the rest-of-race swap below walks every affected shift.
                int repeatsWhere = affected.Count(s => s.AssignedCrew.Any(c => c.Id == leaving.Id));
                if (repeatsWhere > 1)
                {
                    string many = await Dialogs.ShowSheet(this, $"Swap {leaving.Name} → {incoming.Name}", "Cancel", null,
                        new[] { "Rest of the race", "This shift only" });
                    if (string.IsNullOrEmpty(many) || many == "Cancel") return;
                    rest = many == "Rest of the race";
                }
            }

            // Members are looked up in the freshly loaded roster so the copies carry current
            // details; if someone is no longer listed, the picked object is used instead.
            List<CrewMember> roster = FileManager.LoadRaceCrew();

            if (addOnly)
            {
                CrewMember incomingMember = roster.FirstOrDefault(c => c.Id == incoming.Id) ?? incoming;
                foreach (WatchShift s in (rest ? repeatShifts : new List<WatchShift> { shift }))
                {
                    // Repeat shifts that already hold the person are skipped, so no one is listed
                    // twice.
                    if (s.AssignedCrew.All(c => c.Id != incomingMember.Id))
                        s.AssignedCrew.Add(CopyOf(incomingMember));
                }
            }
            else if (removeNoOne)
            {
                CrewMember leavingMember = roster.FirstOrDefault(c => c.Id == leaving.Id) ?? leaving;
                foreach (WatchShift s in (rest ? repeatShifts : new List<WatchShift> { shift }))
                    s.AssignedCrew.RemoveAll(c => c.Id == leavingMember.Id);
            }
            else
            {
                CrewMember leavingMember = roster.FirstOrDefault(c => c.Id == leaving.Id) ?? leaving;
                CrewMember incomingMember = roster.FirstOrDefault(c => c.Id == incoming.Id) ?? incoming;

                if (rest)
                {
                    // This is a two-way exchange over every later shift. If X is on shift A and Y
                    // on shift B, swapping X for Y leaves Y on A and X on B, so both keep the same
                    // number of watches.
                    foreach (WatchShift s in affected)
                        for (int i = 0; i < s.AssignedCrew.Count; i++)
                        {
                            if (s.AssignedCrew[i].Id == leavingMember.Id)
                                s.AssignedCrew[i] = CopyOf(incomingMember);
                            else if (s.AssignedCrew[i].Id == incomingMember.Id)
                                s.AssignedCrew[i] = CopyOf(leavingMember);
                        }
                }
                else
                {
                    // Only the slot picked in the first sheet changes; the incoming member cannot
                    // already be on this shift because candidates exclude them.
                    shift.AssignedCrew[leavingIdx] = CopyOf(incomingMember);
                }
            }

            // The schedule is saved before reminders are rebuilt, so notifications are scheduled
            // from the same list now on disk.
            FileManager.SaveSchedule(schedule);

            // Rebuild all reminders now.
            List<CrewMember> crewAll = FileManager.LoadRaceCrew();
            // Reminders cover the effective watch start through start plus race length, the same
            // window used on generation.
            DateTime start = config.EffectiveWatchStart;
            DateTime end = start.AddHours(config.DurationHours);
            List<WatchEvent> events = WatchQueue.ExpandReminders(config.Reminders, start, end, config.EffectiveLatitude, config.EffectiveLongitude, config.GunAt);
            events.AddRange(WatchQueue.ExpandCrewReminders(crewAll, start, end, config.EffectiveLatitude, config.EffectiveLongitude, gunAt: config.GunAt));
            await WatchNotifications.RescheduleAsync(schedule, events, config);

            // These two calls are not awaited, so the list redraw does not wait for them.
            AutoBackup.WriteAsync();
            WatchSyncBridge.PushFromDiskAsync();
            // Redrawn without scrollToNow, so the list is not re-centred after an edit.
            BuildSchedule(schedule);
        }

        /// <summary>
        /// Roles gets a new list, so changing one copy's roles leaves the roster entry and other
        /// shifts untouched.
        /// </summary>
        static CrewMember CopyOf(CrewMember c) => new CrewMember
        {
            Id = c.Id,
            Name = c.Name,
            Surname = c.Surname,
            IsAvailable = c.IsAvailable,
            InWatch = c.InWatch,
            Roles = new List<string>(c.Roles),
        };

        /// <summary>
        /// An empty watch shows a dash even when standby crew exist, giving "— (standby names)".
        /// </summary>
        static string FormatCrew(List<CrewMember> crew, Dictionary<Guid, string> names,
                                 List<CrewMember> standby = null)
        {
            // Standby crew follow the watch, in brackets.
            string on = crew.Count == 0 ? "—" : CrewNames.Join(crew, names);
            if (standby != null && standby.Count > 0)
                on += $" ({CrewNames.Join(standby, names)})";
            return on;
        }

        async void OnGenerateClicked(object sender, EventArgs e)
        {
            // Generation overwrites the whole schedule, so it sits behind the admin gate.
            if (!await AdminGate.EnsureAllowedAsync(this)) return;

            List<CrewMember> crew = FileManager.LoadRaceCrew();
            // An empty race crew stops here, before any settings are read.
            if (crew.Count == 0)
            {
                await Dialogs.ShowAlert(this, "No crew", "Select race crew first.", "OK");
                return;
            }

            WatchSystemConfig earlyConfig = WatchSystemConfig.LoadFromPreferences();
            WatchSystemDefinition chosen = await WatchSystems.FindAsync(earlyConfig.SelectedSystemCode);
            // With no watch system found, the user is sent to Watch Setup and nothing is generated
            // or saved.
            if (chosen == null)
            {
                await Dialogs.ShowAlert(this, "No watch system",
                    "Pick a watch system before generating a schedule. " +
                    "Taking you to Watch Setup to choose one.", "OK");
                await Navigation.PushAsync(new WatchSetupPage(crew));
                return;
            }

            // The rotation is built around the specialists — watch leaders,
            // helmsmen, bowpeople — so they are picked before generating.
            if (WatchScheduler.AsksForSpecialists(crew.Count) &&
                WatchScheduler.NoSpecialistsPicked(earlyConfig.RaceSpecialistIds))
            {
                await Dialogs.ShowAlert(this, "No specialists picked yet",
                    "The rotation is built around the specialists — watch leaders, helms, bow — " +
                    "so that no watch is left without one. Pick them here first, then generate.", "OK");
                await Navigation.PushAsync(new WatchSetupPage(crew, false, true));
                return;
            }

            DateTime start = earlyConfig.EffectiveWatchStart;
            // Rules are resolved against available watch-keepers only; here just their Warnings
            // are used, in the closing summary.
            int availableWatchCrew = crew.Count(c => c.IsAvailable && c.InWatch);
            RuleResolution rules = WatchScheduler.ResolveRules(chosen, earlyConfig, availableWatchCrew);

            List<ResolvedChangeover> changeovers = await WatchScheduler.ResolveChangeoversAsync(earlyConfig);

            // The new schedule replaces the saved one, so any earlier hand edits are lost.
            List<WatchShift> schedule = WatchScheduler.BuildForRace(crew, earlyConfig, chosen, changeovers);
            FileManager.SaveSchedule(schedule);

            // A race is never a delivery: clear any delivery flag and chart
            // column order left from a previous delivery schedule.
            if (earlyConfig.ChartColumnOrder.Count > 0 || earlyConfig.IsDeliverySchedule)
            {
                earlyConfig.ChartColumnOrder = new List<Guid>();
                earlyConfig.IsDeliverySchedule = false;
                WatchSystemConfig.SaveToPreferences(earlyConfig, true);
            }
            // The reminders are rebuilt from the crew list loaded at the start of this handler.
            DateTime end = start.AddHours(earlyConfig.DurationHours);
            List<WatchEvent> events = WatchQueue.ExpandReminders(earlyConfig.Reminders, start, end, earlyConfig.EffectiveLatitude, earlyConfig.EffectiveLongitude, earlyConfig.GunAt);
            events.AddRange(WatchQueue.ExpandCrewReminders(crew, start, end, earlyConfig.EffectiveLatitude, earlyConfig.EffectiveLongitude, gunAt: earlyConfig.GunAt));
            await WatchNotifications.RescheduleAsync(schedule, events, earlyConfig);

            AutoBackup.WriteAsync();
            WatchSyncBridge.PushFromDiskAsync();
            BuildSchedule(schedule);
            // The summary counts enabled reminder kinds and adds any rule or specialist-coverage
            // warnings, separated by blank lines.
            int enabledReminders = earlyConfig.Reminders.Count(r => r.Enabled);
            string reminderNote = enabledReminders > 0
                ? $" + {enabledReminders} reminder kinds" : "";
            List<string> notes = rules.Warnings
                .Concat(WatchScheduler.SpecialistCoverageWarnings(earlyConfig.RaceSpecialistIds))
                .ToList();
            string details = notes.Count > 0
                ? "\n\n" + string.Join("\n\n", notes) : "";
            await Dialogs.ShowAlert(this, "Schedule generated",
                $"{schedule.Count} shifts created. Handover alerts armed{reminderNote}.{details}", "OK");
        }

        async void OnGenerateDeliveryClicked(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new DeliverySetupPage());
        }

        /// <summary>
        /// Extends the current race without regenerating the existing schedule.
        /// </summary>
        async void OnExtendRaceClicked(object sender, EventArgs e)
        {
            if (!await AdminGate.EnsureAllowedAsync(this)) return;

            // Blank, non-numeric, zero or negative input all end up at or below 0 and are rejected
            // by the check below.
            int extraHrs = ParseInt(ExtendHoursEntry.Text, 0);
            if (extraHrs <= 0)
            {
                await Dialogs.ShowAlert(this, "Add hours", "Enter how many more hours to add.", "OK");
                return;
            }

            WatchSystemConfig cfg = WatchSystemConfig.LoadFromPreferences();
            cfg.DurationHours += extraHrs;
            // Only the stored length changes; existing shifts and notifications stay as they are
            // until Generate is tapped.
            WatchSystemConfig.SaveToPreferences(cfg, true);

            ExtendHoursEntry.Text = "";
            RaceLengthLabel.Text = $"Race length: {cfg.DurationHours}h";

            await Dialogs.ShowAlert(this, "Race extended",
                $"Race length is now {cfg.DurationHours}h. " +
                "Tap Generate to rebuild the schedule with the extra time.", "OK");
        }

        static int ParseInt(string text, int fallback)
        {
            // int.TryParse reads the text using the current culture and returns the fallback on
            // failure.
            return int.TryParse(text, out int n) ? n : fallback;
        }

        async void OnViewChartClicked(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new WatchChartPage());
        }

        async void OnScheduledAlertsClicked(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new ScheduledAlertsPage());
        }

        async void OnSeasickClicked(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new SeasickLogPage());
        }

        async void OnChangeSystemClicked(object sender, EventArgs e)
        {
            // Watch Setup receives the race crew as freshly loaded from disk.
            await Navigation.PushAsync(new WatchSetupPage(FileManager.LoadRaceCrew()));
        }

        /// <summary>
        /// Opens the crew picker.
        /// </summary>
        async void OnGoToCrewClicked(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new CrewPickerPage());
        }

        async void OnGoToRaceClicked(object sender, EventArgs e)
        {
            // The "//" prefix makes this an absolute Shell route, which replaces the current
            // navigation stack.
            await Shell.Current.GoToAsync("//race");
        }
    }
}
