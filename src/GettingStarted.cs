using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Maui.ApplicationModel;

namespace SyneVan;

/// <summary>
/// The start-here list on the home screen.
///
/// It does not keep its own tally. Every number on it is read from the place the skipper
/// already went to make it: the crew list, the settings, the contacts file, and so on. That
/// is the point of the exercise. A checklist you tick yourself is a second job, and it goes
/// stale the moment something changes on another screen.
/// </summary>
internal static class GettingStarted
{
    /// <summary>
    /// Shown, in order, until all of them are done.
    ///
    /// The order matters, and it is the order the crew record is built in. You cannot invite
    /// anybody until they are on the list, so contacts comes after your own boat rather than
    /// where you might expect it. The list also serves the other crew, and the same
    /// reasoning is why Race comes after contacts: the skipper inviting the crew needs a race
    /// for them to be joining. The crew's own settings (Crew, watches and fleet) come after it.
    /// </summary>
    internal sealed record Step(
        StepId Id,
        string Title,
        string Detail,
        bool Applies,
        bool Done,
        // A step that cannot be done yet is not offered as the next one.
        bool Waiting = false);

    internal enum StepId
    {
        Personal,
        Boat,
        Contacts,
        Race,
        Crew,
        Watches,
        Fleet,
        Ladder,
        Smartwatch
    }

    /// <summary>Never throws. If something cannot be read, that step simply shows as not done.</summary>
    internal static Snapshot Evaluate()
    {
        Snapshot current;
        try { current = Read(); }
        catch (Exception ex)
        {
            CrashLog.Record("Getting started", ex);
            // A failed read shows every step as not done and never marks the list finished.
            return NothingDone();
        }

        // Finished for good, so the card need not come back for a returning user and need not stand between them and the screen they were after.
        try
        {
            // Once set, the flag is never cleared here, so the card stays away even if a later
            // reading shows less done.
            if (current.Complete && !AppSettings.GettingStartedFinished)
                AppSettings.GettingStartedFinished = true;
        }
        catch (Exception ex) { CrashLog.Record("Getting started", ex); }

        return current;
    }

    /// <summary>Whether the home page should show the card at all.</summary>
    internal static bool ButtonWanted(Snapshot snapshot)
        => !AppSettings.GettingStartedHidden
        && !AppSettings.GettingStartedFinished
        && !snapshot.Complete;

    /// <summary>Whether this screen of the set has been looked at before.</summary>
    private static bool Visited(StepId id)
        => (AppSettings.GettingStartedVisited ?? "").Split(',').Contains(id.ToString());

    internal static void NoteVisited(StepId id)
    {
        try
        {
            // Returning early keeps a step name from being added twice, so repeat visits leave the
            // string unchanged.
            if (Visited(id)) return;
            string existing = AppSettings.GettingStartedVisited ?? "";
            AppSettings.GettingStartedVisited =
                existing.Length == 0 ? id.ToString() : existing + "," + id.ToString();
        }
        catch (Exception ex) { CrashLog.Record("Getting started", ex); }
    }

    internal static void NoteLadderSeen()
    {
        // Written only when not yet set, so repeat calls cost a read and no write.
        try { if (!AppSettings.GettingStartedLadderSeen) AppSettings.GettingStartedLadderSeen = true; }
        catch (Exception ex) { CrashLog.Record("Getting started", ex); }
    }

    internal static void NoteWatchGuideSeen()
    {
        try { if (!AppSettings.GettingStartedWatchGuideSeen) AppSettings.GettingStartedWatchGuideSeen = true; }
        catch (Exception ex) { CrashLog.Record("Getting started", ex); }
    }

    /// <summary>Reads every step from where its data is kept.</summary>
    private static Snapshot Read()
    {
        // --- About you -------------------------------------------------
        // Tied to your own entry in the crew record rather than "anything on it". A friend
        // invited onto the boat sails on it, but their number is not yours, and letting their
        // line tick this step off would be a small lie about whose app this is. No record of
        // yourself yet counts as nothing entered, which on purpose keeps saying so until
        // something has been filled in.
        var crew = FileManager.LoadAllKnownCrew();
        Guid? myId = AppSettings.MyCrewId;
        // With no MyCrewId, or one not found among the known crew, me is null and all three
        // details are listed as missing.
        CrewMember? me = myId is Guid id ? crew.FirstOrDefault(c => c.Id == id) : null;
        var missing = new List<string>();
        if (me == null || string.IsNullOrWhiteSpace(me.Name)) missing.Add("name");
        if (me == null || string.IsNullOrWhiteSpace(me.Phone)) missing.Add("telephone");
        if (me == null || string.IsNullOrWhiteSpace(me.Email)) missing.Add("email");
        bool personalDone = missing.Count == 0;
        string personalDetail = personalDone
            ? "Name, telephone and email added"
            : me == null ? "Your name, telephone and email"
            : "Still needed: " + string.Join(", ", missing);

        // Who is using this. A crew member finishes their job elsewhere: being in somebody's crew is
        // the confirmation, so these steps read from the settings and the crew record instead, and the
        // wording speaks to them ("have a look") rather than telling a skipper to do something they
        // cannot do here.
        bool skipperJob = !CrewReadOnly.IsReadOnly;

        // For a crew member, having looked at a setup screen counts as doing it.
        bool CrewSetupVisited(StepId stepId) => !skipperJob && Visited(stepId);

        // --- Your boat -------------------------------------------------
        // Says how the rating was given, so a boat racing under PHRF gets ticked off as well as one racing
        // under IRC.
        string boatName = AppSettings.BoatName;
        bool named = !string.IsNullOrWhiteSpace(boatName);
        double boatRating = AppSettings.OurBoatRating;
        // A rating of zero or below counts as not rated, so the skipper's boat step stays open
        // until a positive handicap is entered.
        bool rated = boatRating > 0;
        // A crew member only needs the name, because they cannot set the boat's rating from here.
        bool boatDone = named && (rated || !skipperJob);
        string ratingText = AppSettings.OurBoatRatingType == HandicapType.PHRF
            ? $"PHRF {boatRating:0.#}"
            : $"IRC {boatRating:0.000}";
        string boatDetail = boatDone
            ? rated && skipperJob ? boatName + " · " + ratingText : boatName
            : named ? "Now add its IRC handicap" : "Name it and add an IRC handicap";

        // --- Your contacts ---------------------------------------------
        // A single count tells you there are contacts, and nothing about whether anyone else
        // is in the crew. Counting the crew other than yourself says both.
        int contactCount = FileManager.LoadContacts().Count;
        // Counts every crew record but your own; with no MyCrewId set, nobody matches null, so
        // every entry counts as invited.
        int invited = crew.Count(c => c.Id != myId);
        bool canInvite = Capabilities.CanIssueBoatInvite;
        // Done means what it says. Saving a contact is half of it, so until somebody else is
        // in the crew the step goes on saying so: one that ticks itself off the moment a
        // contact is typed in stops the list telling them what to do next.
        bool contactsDone = contactCount > 0 && (!canInvite || invited > 0);
        string contactsDetail = contactCount == 0 ? "Make contacts and invite them"
                              : contactsDone     ? (canInvite
                                                    ? $"{(contactCount == 1 ? "1 contact" : $"{contactCount} contacts")}, {invited} in the crew"
                                                    : (contactCount == 1 ? "1 contact added" : $"{contactCount} contacts added"))
                              : "Now invite one to the crew";

        // --- Your race -------------------------------------------------
        // A race has nothing to hang off until its boat and its people exist.
        var watch = WatchSystemConfig.LoadFromPreferences();
        int raceCrew = FileManager.LoadRaceCrew().Count;
        bool scheduleReady = FileManager.LoadSchedule().Count > 0;
        // Complete means the same thing here that its tick means on the race card: a race on,
        // with its crew and its watches.
        bool patternSet = watch.HasCurrentRace(raceCrew, scheduleReady);
        // A race already named counts, so a race set up elsewhere does not have to go through
        // the form as well. A crew member sets the watches they keep, not the race, so for
        // them having had a look counts.
        bool raceDone = !string.IsNullOrWhiteSpace(watch.RaceName) || CrewSetupVisited(StepId.Race);
        // Planned races are only loaded when they can change the wording, which is for a skipper
        // whose race is not yet named.
        int upcoming = raceDone || !skipperJob ? 0 : FileManager.LoadUpcomingRaces().Count;
        string raceDetail = !string.IsNullOrWhiteSpace(watch.RaceName) ? watch.RaceName
                          : raceDone                                   ? "You've had a look"
                          : !skipperJob                                ? "Have a look at the race"
                          : upcoming == 1                              ? "Now start your planned race"
                          : upcoming > 1                               ? "Now start one of your planned races"
                          :                                              "Name it, then start the race";

        // Boats on the fleet list count as the step being done, as does a crew member having
        // looked in on the list at all.
        bool crewDone = raceCrew > 0 || CrewSetupVisited(StepId.Crew);
        // A ready rotation needs both a current race and a non-empty schedule; for a crew member,
        // a visit to the screen also counts.
        bool watchesDone = (patternSet && scheduleReady) || CrewSetupVisited(StepId.Watches);
        int competitors = FileManager.LoadCompetitors().Where(c => c.InThisRace).Count();
        bool fleetDone = competitors > 0 || CrewSetupVisited(StepId.Fleet);

        // Whether the gun has gone.
        bool raceBeen = watch.GunAt is DateTime g && BoatClock.Now(watch) >= g;

        bool ladderSeen = AppSettings.GettingStartedLadderSeen || CrewSetupVisited(StepId.Ladder);
        bool shortlistSeen = AppSettings.GettingStartedWatchGuideSeen;
        // Only the exact text "None" counts as saying you wear no watch; an empty WatchType leaves
        // the step open.
        bool noWatch = me?.WatchType == "None";
        bool watchSeen = AppSettings.LastWatchReportAt != null;
        bool smartwatchDone = shortlistSeen || noWatch || watchSeen;

        // Watches apply only where the course has them kept.
        bool watchKeeping = CourseTypes.RequiresWatchKeeping(watch.CourseType);


        var steps = new[]
        {
            new Step(StepId.Personal, "Your details",   personalDetail, true, personalDone),
            new Step(StepId.Boat,     "Your boat",      boatDetail,     true, boatDone),
            new Step(StepId.Contacts, "Contacts and crew", contactsDetail, true, contactsDone),
            // Behind contacts because inviting the crew is only sensible once the race itself
            // is known, and before crew and watches because those only make sense for a race
            // that exists.
            new Step(StepId.Race,     "Set up or join a race", raceDetail, true, raceDone),
            // The crew itself. Watches and fleets hang off it, so it comes before those, but
            // after the race, because the crew list has to belong to one or nothing is attached.
            new Step(StepId.Crew,     "Choose the crew",
                     raceCrew > 0 ? (raceCrew == 1 ? "1 crew picked" : $"{raceCrew} crew picked")
                                  : crewDone ? "You've had a look"
                                  : !skipperJob ? "Have a look at who is sailing" : "Pick who is sailing", true, crewDone),
            new Step(StepId.Watches,  "Generate the watches",
                     patternSet && scheduleReady ? "Watch rotation is ready"
                                                  : watchesDone ? "You've had a look"
                                                  : !skipperJob ? "Have a look at the watches" : "Pick a pattern and generate", watchKeeping, watchesDone),
            new Step(StepId.Fleet,    "Add boats to the fleet",
                     competitors > 0 ? (competitors == 1 ? "1 boat in the race" : $"{competitors} boats in the race")
                                      : fleetDone ? "You've had a look"
                                      : !skipperJob ? "Have a look at the fleet" : "Add boats, or try the practice fleet", true, fleetDone),

            // Becomes the everyday way in once racing has started.
            new Step(StepId.Ladder,   "Look at the ladder",
                     ladderSeen ? "You've seen who's ahead"
                                 : raceBeen ? "See who's ahead on corrected time"
                                 : !skipperJob ? "Have a look at the ladder" : "The handicap ladder, once racing", true, ladderSeen, skipperJob && !ladderSeen && !raceBeen),

            new Step(StepId.Smartwatch, "Consider a smartwatch",
                     // Whichever happened. Opening the list, saying you wear none, or a watch
                     // already connected all settle the step.
                     shortlistSeen
                   ? "You've looked at the shortlist"
                   : noWatch
                   ? "You've said you don't wear one"
                   : watchSeen
                   ? "A watch is already connected"
                   : "See the Garmin watches for sailing",
                true, smartwatchDone),
        };

        return new Snapshot(Remembered(steps));
    }

    /// <summary>
    /// What has been done before, even once its own evidence has gone.
    ///
    /// A step once done is recorded, and stays ticked as "Done already" when its own reading
    /// no longer shows it: the evidence can only ever hold one thing at a time, and losing the
    /// tick would tell somebody who had done all of it they had done nothing.
    /// </summary>
    private static Step[] Remembered(Step[] steps)
    {
        try
        {
            var recorded = (AppSettings.GettingStartedDone ?? "")
                .Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
            bool changed = false;

            var result = new Step[steps.Length];
            for (int i = 0; i < steps.Length; i++)
            {
                var step = steps[i];
                string name = step.Id.ToString();

                // A step that does not apply is neither recorded nor restored, so it adds nothing
                // to Total or DoneCount.
                if (!step.Applies)                                          result[i] = step;
                else if (step.Done) { if (!recorded.Contains(name)) { recorded.Add(name); changed = true; } result[i] = step; }
                else if (recorded.Contains(name))                           result[i] = step with { Done = true, Waiting = false, Detail = "Done already" };
                else                                                        result[i] = step;
            }

            // Only written when a new name was added, so an ordinary read of the card does not
            // rewrite the setting.
            if (changed) AppSettings.GettingStartedDone = string.Join(",", recorded);
            return result;
        }
        catch (Exception ex) { CrashLog.Record("Getting started", ex); return steps; }
    }

    /// <summary>
    /// The fallback when nothing could be read: the same steps and titles as Read, none done, with
    /// the ladder waiting as it would be for a skipper before racing.
    /// </summary>
    private static Snapshot NothingDone() => new(new[]
    {
        new Step(StepId.Personal, "Your details",        "Your name, telephone and email",      true, false),
        new Step(StepId.Boat,     "Your boat",           "Name it and add an IRC handicap",      true, false),
        new Step(StepId.Contacts, "Contacts and crew",   "Make contacts and invite them",        true, false),
        new Step(StepId.Race,     "Set up or join a race", "Name it, then start the race",       true, false),
        new Step(StepId.Crew,     "Choose the crew",     "Pick who is sailing",                  true, false),
        new Step(StepId.Watches,  "Generate the watches", "Pick a pattern and generate",         true, false),
        new Step(StepId.Fleet,    "Add boats to the fleet", "Add boats, or try the practice fleet", true, false),
        new Step(StepId.Ladder,   "Look at the ladder",  "The handicap ladder, once racing",     true, false, Waiting: true),
        new Step(StepId.Smartwatch, "Consider a smartwatch", "See the Garmin watches for sailing", true, false),
    });

    internal sealed class Snapshot
    {
        public Snapshot(IReadOnlyList<Step> steps) { Steps = steps; }
        public IReadOnlyList<Step> Steps { get; }

        public int Total => Steps.Count(s => s.Applies);
        public int DoneCount => Steps.Count(s => s.Applies && s.Done);
        /// <summary>
        /// Compared with &gt;= so that a list where no step applies (0 of 0) counts as complete.
        /// </summary>
        public bool Complete => DoneCount >= Total;
        /// <summary>
        /// Null once every applicable step is done, or when the only ones left are waiting.
        /// </summary>
        public Step? Next => Steps.FirstOrDefault(s => s.Applies && !s.Done && !s.Waiting);
    }
}
