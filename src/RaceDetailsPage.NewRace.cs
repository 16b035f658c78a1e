using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Maui.Controls;

namespace SyneVan;

public partial class RaceDetailsPage : ContentPage
{
    // Start a brand-new race from this form, in one step: clear the current race,
    // apply these details, and carry over what the chosen upcoming race already holds
    // (group link, club details, crew, fleet, availability answers).
    async void OnStartNewRaceClicked(object sender, EventArgs e)
    {
        if (!await AdminGate.EnsureAllowedAsync(this)) return;
        bool ok = await Dialogs.ShowAlert(this,
            "Start a new race?",
            "Clears the current schedule, race crew, race entry list and pending notifications, then applies these details as the new race. Boat settings, crew master list, boat directory, watch system, reminder defaults and tide source are kept.",
            "Start new", "Cancel");
        if (!ok) return;

        // The old race is cleared first and the returned config is then filled, so the form and
        // carried-over values overwrite the cleared state rather than the other way round.
        WatchSystemConfig config = RaceLifecycle.ClearCurrentRace();
        ApplyFormToConfig(config);

        // Guid.Empty stands in only so the lambdas below can capture a plain Guid; every use is
        // guarded by HasValue.
        Guid promotingId = promotingUpcomingId ?? Guid.Empty;
        if (promotingUpcomingId.HasValue)
        {
            List<UpcomingRace> upcoming = FileManager.LoadUpcomingRaces();
            UpcomingRace match = upcoming.FirstOrDefault(r => r.Id == promotingId);
            if (match != null && !string.IsNullOrWhiteSpace(match.WhatsAppGroupLink))
                config.WhatsAppGroupLink = match.WhatsAppGroupLink;
            if (match != null && match.IsFromClub)
            {
                config.ClubCode = match.ClubCode;
                config.ClubName = match.ClubName;
                config.ClubRaceId = match.ClubRaceId;
                // A copy is taken so later edits to the race's seen-entries list do not share one
                // list with the upcoming race being removed.
                config.ClubEntriesSeen = match.ClubEntriesSeen == null
                    ? null
                    : new List<string>(match.ClubEntriesSeen);
            }

            if (match != null && match.SelectedCrewIds.Count > 0)
            {
                List<CrewMember> chosen = FileManager.LoadAllKnownCrew().Where(c => match.SelectedCrewIds.Contains(c.Id)).ToList();
                // An empty match against the crew master list leaves the cleared race crew as it
                // is rather than saving nothing over it.
                if (chosen.Count > 0) FileManager.SaveRaceCrew(chosen);
            }

            // Fleet: each competitor is in this race if it was selected, and marked as a
            // main boat if it is one of the home rivals.
            if (match != null && match.SelectedFleetIds.Count > 0)
            {
                var allCompetitors = FileManager.LoadCompetitors();
                foreach (var c in allCompetitors)
                {
                    // Every competitor is rewritten, so boats not selected are taken out of this
                    // race even if the previous race had them in.
                    c.InThisRace = match.SelectedFleetIds.Contains(c.Id);
                    c.IsMain = match.HomeRivalIds.Contains(c.Id);
                }
                FileManager.SaveCompetitors(allCompetitors);
            }

            // Availability answers already recorded for this upcoming race carry straight
            // over to the race that was just started from it, under the new race's own id.
            try
            {
                List<CrewAvailability> availability = FileManager.LoadAvailability();
                // Availability runs after config.RaceId exists; a failure here is logged and does
                // not stop the race from starting.
                if (Availability.CarryAcross(availability, promotingId, config.RaceId) > 0)
                    FileManager.SaveAvailability(availability);
            }
            catch (Exception ex) { CrashLog.Record("Start race: carrying availability answers", ex); }

            // The upcoming race is removed only after everything has been carried across from it.
            upcoming.RemoveAll(r => r.Id == promotingId);
            FileManager.SaveUpcomingRaces(upcoming);
        }

        // Saved before classing, watch sync and geocoding, since those and the background lookup
        // read the stored config.
        WatchSystemConfig.SaveToPreferences(config);

        // Classes: once the crew and fleet are in place, put every boat into its rating
        // class from the current class set.
        ClassBandSet set = RaceRatingList.Resolve(_ratingSets, config.RatingListId);
        ClassBandApply.Result classing = ClassBandApply.ApplyToRace(set.Bands);
        string classingNote = classing.Changed > 0
            ? $" {classing.Changed} {(classing.Changed == 1 ? "boat" : "boats")} put in classes using \"{RaceRatingList.NameOf(set)}\"."
            : "";

        // Fire-and-forget: the watch sync is not awaited, so the confirmation shows without
        // waiting for it.
        _ = WatchSyncBridge.PushFromDiskAsync();
        TriggerRaceStartGeocodeIfNeeded(config);

        await Dialogs.ShowAlert(this,
            "New race started",
            "Race details saved. Set up the watch system and crew next." + classingNote,
            "OK");
        await Shell.Current.GoToAsync("//race");
    }

    static int ParseInt(string text, int fallback) => int.TryParse(text, out var v) ? v : fallback;
    static double ParseDouble(string text, double fallback) => double.TryParse(text, out var v) ? v : fallback;

    // If LastPort is set and the start-point coords were resolved for a different port
    // (or never resolved), kick off a geocode in the background. Non-blocking.
    static void TriggerRaceStartGeocodeIfNeeded(WatchSystemConfig config)
    {
        string query = config.LastPort?.Trim() ?? "";
        if (string.IsNullOrEmpty(query)) return;
        // Coordinates already resolved for this port, compared without regard to case, are reused;
        // only a new or never-resolved port triggers a lookup.
        if (string.Equals(query, config.RaceStartLocationPort, StringComparison.OrdinalIgnoreCase)) return;
        _ = ResolveRaceStartLocationAsync(query);
    }

    static async System.Threading.Tasks.Task ResolveRaceStartLocationAsync(string port)
    {
        // Bias the geocoder toward the boat's own position if set, otherwise toward the
        // tide-region centre, so a short venue name resolves near the right area.
        WatchSystemConfig cfg = WatchSystemConfig.LoadFromPreferences();
        (double Lat, double Lon)? bias = null;
        // A position of exactly 0,0 counts as unset, so the tide-region centre is tried next; with
        // both unset no bias is passed.
        if (cfg.LatitudeDeg != 0 || cfg.LongitudeDeg != 0) bias = (cfg.LatitudeDeg, cfg.LongitudeDeg);
        else
        {
            var regionCenter = WatchSystemConfig.RegionCenter(cfg.TideRegion);
            if (regionCenter.Latitude != 0 || regionCenter.Longitude != 0) bias = regionCenter;
        }

        (double Lat, double Lon)? coords = await PlaceGeocoder.ResolveAsync(port, bias);
        if (!coords.HasValue) return;

        // Re-load + update to avoid clobbering parallel edits.
        WatchSystemConfig fresh = WatchSystemConfig.LoadFromPreferences();
        // The user may have changed the port while the lookup ran; storing these coordinates under
        // a newer port would mark the wrong place as resolved, so the result is dropped.
        if (!string.Equals(fresh.LastPort?.Trim() ?? "", port, StringComparison.OrdinalIgnoreCase)) return;
        fresh.RaceStartLatitudeDeg = coords.Value.Lat;
        fresh.RaceStartLongitudeDeg = coords.Value.Lon;
        fresh.RaceStartLocationPort = port;
        WatchSystemConfig.SaveToPreferences(fresh);
    }
}
