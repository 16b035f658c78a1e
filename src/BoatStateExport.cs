using System.Text.Json;
using System.Text.Json.Nodes;

namespace SyneVan;

// Saves and restores the boat's app-owned data — its crew directory, watch/race config,
// logs, snags, almanac, race archive and upcoming races, jobs, maintenance and the boat
// profile — as one JSON file, to carry to another phone.
//
// BuildJson(stripPersonal: true) builds the same document with the personal fields emptied
// (passport details, phone, email and emergency contact) and no suggested contacts or invite secret.
public static class BoatStateExport
{
    /// <summary>
    /// Indented output is used only for the files and crew copies; BuildMergeDocument serializes
    /// without these options.
    /// </summary>
    private static readonly JsonSerializerOptions WriteOptions = new() { WriteIndented = true };

    // One entry per list in BoatStateDto: the property name and the local store prefix
    // its deleted ids are kept under.
    private static readonly (string Prop, string Prefix)[] MergeKinds =
    {
        ("AllCrew", "allcrew"),
        ("RaceCrew", "racecrew"),
        ("HelmLog", "helmlog"),
        ("SeasickLog", "seasick"),
        ("Competitors", "competitors"),
        ("CustomSystems", "customsystems"),
        ("Snags", "snags"),
        ("Almanac", "almanac"),
        ("ClassBandSets", "classbandsets"),
        ("RaceArchive", "races"),
        ("UpcomingRaces", "upcomingraces"),
        ("RaceJobs", "racejobs"),
        ("JobTemplates", "jobtemplates"),
        ("Maintenance", "maintenance"),
        ("AlmanacTypes", "almanactypes"),
        ("Availability", "availability"),
        ("ExtraLinks", "boatlinks"),
        ("SuggestedContacts", "suggestedcontacts"),
    };

    // Raised after a state was applied successfully.
    internal static event Action? Applied;

    // The whole boat-state document as JSON, optionally with the personal fields stripped.
    public static string BuildJson(bool stripPersonal = false)
        => JsonSerializer.Serialize(BuildDto(stripPersonal), WriteOptions);

    // The copy handed to crew phones: personal fields stripped, no invite secret, and the
    // outstanding details request carried along.
    internal static string BuildCrewCopyJson(string detailsRequestedAt)
    {
        // Built with stripPersonal, so InviteSecret and SuggestedContacts are already empty before
        // the request time is added.
        var dto = BuildDto(stripPersonal: true);
        // A null argument becomes "", which means no outstanding request.
        dto.DetailsRequestedAt = detailsRequestedAt ?? "";
        return JsonSerializer.Serialize(dto, WriteOptions);
    }

    /// <summary>
    /// Each call reloads from storage, so the stripping below changes only these fresh copies and
    /// never the saved rows.
    /// </summary>
    static BoatStateDto BuildDto(bool stripPersonal)
    {
        // Device-owned crew fields never travel; personal ones only when not stripping.
        var allCrew = StripDeviceOwned(FileManager.LoadAllKnownCrew());
        var raceCrew = StripDeviceOwned(FileManager.LoadRaceCrew());
        // Device-owned fields are cleared first, so a stripped copy loses both sets of fields.
        if (stripPersonal) { StripPersonal(allCrew); StripPersonal(raceCrew); }

        // A device with no boat yet exports Guid.Empty, and restoring that file skips the boat
        // check.
        var boatId = AppSettings.BoatId ?? Guid.Empty;

        return new BoatStateDto
        {
            FetchedAt       = DateTime.Now,
            ListsComplete   = true,
            BoatId          = boatId,
            // The secret stays with the boat's own copies so a restored phone can still use
            // the link the people were given — never in stripped copies.
            InviteSecret    = stripPersonal ? "" : BoatInvite.HeldSecretFor(boatId),
            BoatProfile     = CaptureBoatProfile(),
            Config          = WatchSystemConfig.LoadFromPreferences(),
            AllCrew         = allCrew,
            RaceCrew        = raceCrew,
            Schedule        = FileManager.LoadSchedule(),
            HelmLog         = FileManager.LoadHelmLogAll(),
            SeasickLog      = FileManager.LoadSeasickLog(),
            Competitors     = FileManager.LoadCompetitors(),
            CustomSystems   = FileManager.LoadCustomSystems(),
            Snags           = FileManager.LoadSnagsAll(),
            Almanac         = FileManager.LoadAlmanac(),
            ClassBands      = FileManager.LoadClassBands(),
            ClassBandSets   = FileManager.LoadClassBandSets(),
            RaceArchive     = FileManager.LoadRaceArchive(),
            UpcomingRaces   = FileManager.LoadUpcomingRaces(),
            RaceJobs        = FileManager.LoadRaceJobsAll(),
            JobTemplates    = FileManager.LoadJobTemplates(),
            Maintenance     = FileManager.LoadMaintenance(),
            AlmanacTypes    = FileManager.LoadAlmanacTypes(),
            Availability    = FileManager.LoadAvailability(),
            ExtraLinks      = FileManager.LoadBoatExtraLinks(),
            SuggestedContacts = stripPersonal
                ? new List<SuggestedContact>()
                : FileManager.LoadSuggestedContacts(),
        };
    }

    // The full document as a JSON object for merging, without the invite secret.
    internal static JsonObject BuildMergeDocument()
    {
        // Built unstripped so personal fields take part in the merge. The secret is cleared right
        // after.
        var dto = BuildDto(false);
        dto.InviteSecret = "";
        return (JsonObject)JsonSerializer.SerializeToNode(dto)!;
    }

    // The ids deleted locally, per list property, for lists that have any.
    internal static Dictionary<string, HashSet<string>> DeletedIdsForMerge()
    {
        // Ordinal keys have to match the BoatStateDto property names exactly, as listed in
        // MergeKinds.
        var result = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        // Schedule, Config and ClassBands have no entry in MergeKinds, so no deleted ids are
        // reported for them.
        foreach (var (prop, prefix) in MergeKinds)
        {
            // A prefix with no stored ids, or an empty set, leaves its property out of the result
            // entirely.
            if (LocalStore.TryReadDeletedIds(prefix, out var ids) && ids.Count > 0)
                result[prop] = ids;
        }
        return result;
    }

    // Applies an already merged state. null = applied; otherwise the refusal message.
    internal static string? ApplyMerged(BoatStateDto dto)
    {
        // There is no allowDifferentBoat here: a merged state from another boat is always refused
        // while a boat is held.
        var error = ApplyMergedCore(dto);
        if (error == null) NoteApplied();
        return error;
    }

    static void NoteApplied()
    {
        try
        {
            // Listeners run only after the state is fully saved, and only when the apply
            // succeeded.
            Applied?.Invoke();
        }
        catch
        {
            // A listener's failure must not undo a successful apply.
        }
    }

    static string? ApplyMergedCore(BoatStateDto dto)
    {
        if (dto.BoatId != Guid.Empty)
        {
            var held = AppSettings.BoatId;
            // A device holding no boat accepts any id. This path never adopts the incoming BoatId.
            if (held.HasValue && held.Value != dto.BoatId)
                return "That phone is holding a different boat from this one, so nothing was changed.";
        }

        // Here a null Config leaves preferences untouched, unlike ApplyCore.
        if (dto.Config != null) WatchSystemConfig.SaveToPreferences(dto.Config, true);

        // A merged state replaces every list outright.
        FileManager.SaveAllKnownCrew(WithThisPhonesOwnFields(dto.AllCrew, FileManager.LoadAllKnownCrew()));
        // Crew rows are replaced, but this phone's own fields are restored first from its current
        // rows.
        FileManager.SaveRaceCrew(WithThisPhonesOwnFields(dto.RaceCrew, FileManager.LoadRaceCrew()));
        // A null list saves as empty, so the merged document decides what remains.
        FileManager.SaveSchedule(dto.Schedule ?? new List<WatchShift>());
        FileManager.StoreHelmLogAll(dto.HelmLog ?? new List<HelmStint>());
        FileManager.SaveSeasickLog(dto.SeasickLog ?? new List<SeasickSpell>());
        FileManager.SaveCompetitors(dto.Competitors ?? new List<Competitor>());
        FileManager.StoreBoatCustomSystems(dto.CustomSystems ?? new List<WatchSystemDefinition>());
        FileManager.StoreSnagsAll(dto.Snags ?? new List<SnagItem>());
        FileManager.SaveAlmanac(dto.Almanac ?? new List<AlmanacEntry>());
        // Empty class-band sets and job templates never wipe the local ones, even in a merge.
        if (dto.ClassBandSets is { Count: > 0 }) FileManager.SaveClassBandSets(dto.ClassBandSets);
        FileManager.SaveRaceArchive(dto.RaceArchive ?? new List<RaceArchiveEntry>());
        FileManager.SaveUpcomingRaces(dto.UpcomingRaces ?? new List<UpcomingRace>());
        FileManager.StoreRaceJobsAll(dto.RaceJobs ?? new List<RaceJob>());
        if (dto.JobTemplates is { Count: > 0 }) FileManager.SaveJobTemplates(dto.JobTemplates);
        FileManager.SaveMaintenance(dto.Maintenance ?? new List<MaintenanceItem>());
        FileManager.SaveAlmanacTypes(dto.AlmanacTypes ?? new List<string>());
        FileManager.SaveAvailability(dto.Availability ?? new List<CrewAvailability>());
        FileManager.SaveBoatExtraLinks(dto.ExtraLinks ?? new List<BoatExtraLink>());
        FileManager.SaveSuggestedContacts(dto.SuggestedContacts ?? new List<SuggestedContact>());
        ApplyBoatProfile(dto.BoatProfile);
        return null;
    }

    // Puts this phone's own device-held fields back onto the merged crew; crew this phone
    // doesn't know get no passport details.
    static List<CrewMember> WithThisPhonesOwnFields(List<CrewMember> merged, List<CrewMember> here)
    {
        // TryAdd keeps the first local row when ids repeat, so a duplicate id cannot throw here.
        var byId = new Dictionary<Guid, CrewMember>();
        foreach (var member in here)
            byId.TryAdd(member.Id, member);

        // The merged rows are changed in place and returned; a null list gives an empty directory.
        var result = merged ?? new List<CrewMember>();
        foreach (var member in result)
        {
            if (!byId.TryGetValue(member.Id, out var local))
            {
                // A row this phone has never held cannot keep passport details that came from
                // elsewhere.
                PassportDetails.Clear(member);
            }
            else
            {
                // Unlike ApplyCrewDirectory, the local values win even when they are empty,
                // because these fields are device-owned.
                member.ContactId = local.ContactId;
                member.Bio = local.Bio;
                member.ManualRaces = local.ManualRaces;
                member.Qualifications = local.Qualifications;
                PassportDetails.CopyFrom(member, local);
            }
        }
        return result;
    }

    public static string? ApplyJson(string json)
        => ApplyJson(json, false, out _);

    public static string? ApplyJson(string json, bool allowDifferentBoat, out bool differentBoat)
        => ApplyJson(json, allowDifferentBoat, out differentBoat, out _);

    // Restores a boat-state file. null = applied; otherwise the message to show.
    public static string? ApplyJson(string json, bool allowDifferentBoat, out bool differentBoat,
        out bool restoredInviteKey)
    {
        differentBoat = false;
        restoredInviteKey = false;
        try
        {
            // Deserializing throws JsonException on malformed text; the catch below turns that
            // into the message shown.
            var dto = JsonSerializer.Deserialize<BoatStateDto>(json);
            // The literal JSON "null" gives a null object and is reported as an empty file.
            if (dto == null) return "The file was empty.";

            if (!allowDifferentBoat)
            {
                var refusal = CheckBoatId(dto);
                if (refusal != null)
                {
                    // Set only when the boat check refused, so the caller can offer the
                    // different-boat option.
                    differentBoat = true;
                    return refusal;
                }
            }

            // allowDifferentBoat is true because the check has already run above, or the caller
            // skipped it on purpose.
            var error = Apply(dto, true, false);
            if (error == null)
                restoredInviteKey = BoatInvite.AdoptSecret(dto.BoatId, dto.InviteSecret);
            return error;
        }
        catch (JsonException ex)
        {
            return "Couldn't parse the boat-state file: " + ex.Message;
        }
        catch (Exception ex)
        {
            // Other failures during the apply are shown as plain messages instead of escaping to
            // the caller.
            return ex.Message;
        }
    }

    // Reads which boat a file belongs to without applying it.
    public static bool TryPeekBoat(string json, out Guid boatId, out string boatName)
    {
        boatId = Guid.Empty;
        boatName = "";
        try
        {
            var dto = JsonSerializer.Deserialize<BoatStateDto>(json);
            if (dto == null) return false;
            // A file without identity still returns true, with boatId left as Guid.Empty.
            boatId = dto.BoatId;
            boatName = dto.BoatProfile?.BoatName ?? "";
            return true;
        }
        catch
        {
            return false;
        }
    }

    // The ids of every crewman a file holds; empty when it can't be read.
    public static HashSet<Guid> PeekCrewIds(string json)
    {
        var ids = new HashSet<Guid>();
        try
        {
            var dto = JsonSerializer.Deserialize<BoatStateDto>(json);
            if (dto == null) return ids;
            // A crew member listed in both lists counts once, because the set removes the
            // duplicate.
            foreach (var member in dto.AllCrew) ids.Add(member.Id);
            foreach (var member in dto.RaceCrew) ids.Add(member.Id);
        }
        catch
        {
            // An unreadable file simply has no crew to report.
        }
        return ids;
    }

    // null = applied; otherwise the refusal message.
    public static string? Apply(BoatStateDto dto, bool allowDifferentBoat = false,
        bool keepRaceStateIfAhead = false)
    {
        var error = ApplyCore(dto, allowDifferentBoat, keepRaceStateIfAhead);
        if (error == null) NoteApplied();
        return error;
    }

    static string? ApplyCore(BoatStateDto dto, bool allowDifferentBoat, bool keepRaceStateIfAhead)
    {
        if (!allowDifferentBoat)
        {
            // The same check also runs in ApplyJson, so this catches callers that call Apply
            // directly.
            var direction = CheckBoatId(dto);
            if (direction != null) return direction;
        }

        // Keep this device's race state when it is ahead of the incoming copy.
        if (keepRaceStateIfAhead && dto.Config is not null)
        {
            var local = WatchSystemConfig.LoadFromPreferences();
            // On true, raceIdLine is set, which is why it is dereferenced with "!" below.
            if (RaceStateAhead.LocalIsAhead(local, dto.Config, out var raceIdLine))
            {
                RaceStateAhead.KeepLocal(local, dto.Config);
                RaceStateAhead.NoteKept(raceIdLine!);
            }
            else
            {
                RaceStateAhead.TakeNote();
            }
        }
        // The race id is compared BEFORE the config save, which would otherwise make
        // "the local race id" mean the state's own.
        var keptRace = keepRaceStateIfAhead && dto.Config is not null
                       && dto.Config.RaceId == WatchSystemConfig.LoadFromPreferences().RaceId;
        // Saved after the RaceId comparison, because the comparison has to see the local race id
        // from before this save.
        WatchSystemConfig.SaveToPreferences(dto.Config, noteChange: true);

        // The incoming crew are merged into the local directory.
        ApplyCrewDirectory(dto);

        FileManager.SaveRaceCrew(WithThisPhonesOwnFields(dto.RaceCrew, FileManager.LoadRaceCrew()));
        FileManager.SaveSchedule(dto.Schedule);
        FileManager.StoreHelmLogAll(
            keptRace ? ChecklistMerge.Newest(dto.HelmLog, FileManager.LoadHelmLogAll()) : dto.HelmLog);
        FileManager.SaveSeasickLog(dto.SeasickLog);
        // An empty list in the copy keeps the device's own.
        if (dto.Competitors.Count > 0) FileManager.SaveCompetitors(dto.Competitors);
        // A boat that never built a custom system keeps the device's.
        if (dto.CustomSystems.Count > 0) FileManager.StoreBoatCustomSystems(dto.CustomSystems);
        // When keeping race state, snags are always merged, so an empty incoming list still keeps
        // the local items.
        if (keepRaceStateIfAhead) FileManager.StoreSnagsAll(ChecklistMerge.Newest(dto.Snags, FileManager.LoadSnagsAll()));
        else if (dto.Snags.Count > 0) FileManager.StoreSnagsAll(dto.Snags);
        if (dto.Almanac.Count > 0) FileManager.SaveAlmanac(dto.Almanac);
        if (dto.ClassBandSets.Count > 0) FileManager.SaveClassBandSets(dto.ClassBandSets);
        else if (dto.ClassBands.Count > 0) FileManager.SaveClassBands(dto.ClassBands);
        if (dto.RaceArchive.Count > 0) FileManager.SaveRaceArchive(dto.RaceArchive);
        // A complete copy may also carry an emptied list of upcoming races.
        if (dto.UpcomingRaces.Count > 0 || (keepRaceStateIfAhead && dto.ListsComplete))
            FileManager.SaveUpcomingRaces(dto.UpcomingRaces);
        // Merge, so device-held jobs this copy didn't list survive.
        if (keepRaceStateIfAhead) FileManager.StoreRaceJobsAll(ChecklistMerge.Newest(dto.RaceJobs, FileManager.LoadRaceJobsAll()));
        else if (dto.RaceJobs.Count > 0) FileManager.StoreRaceJobsAll(dto.RaceJobs);
        if (dto.JobTemplates.Count > 0) FileManager.SaveJobTemplates(dto.JobTemplates);
        if (dto.Maintenance.Count > 0) FileManager.SaveMaintenance(dto.Maintenance);
        if (dto.AlmanacTypes.Count > 0) FileManager.SaveAlmanacTypes(dto.AlmanacTypes);
        if (dto.Availability.Count > 0) FileManager.SaveAvailability(dto.Availability);
        if (dto.ExtraLinks.Count > 0) FileManager.SaveBoatExtraLinks(dto.ExtraLinks);
        if (dto.SuggestedContacts.Count > 0) FileManager.SaveSuggestedContacts(dto.SuggestedContacts);
        ApplyBoatProfile(dto.BoatProfile);
        // A file without boat identity adopts nothing; otherwise the device takes this boat's id.
        if (dto.BoatId != Guid.Empty) AppSettings.BoatId = dto.BoatId;
        AppSettings.LastSyncedAt = DateTime.Now;
        return null;
    }

    // null when the state may be applied here: it carries no boat id, this device holds no
    // boat yet, or it is the same boat.
    static string? CheckBoatId(BoatStateDto dto)
    {
        // A file without identity is accepted on any device.
        if (dto.BoatId == Guid.Empty) return null;

        var held = AppSettings.BoatId;
        if (!held.HasValue || held.Value == dto.BoatId) return null;

        var message = $"This boat state is for {Describe(dto.BoatProfile?.BoatName)}, but this device is set up for "
            + $"{Describe(AppSettings.BoatName)}. "
            + "Applying it would replace this boat's crew, schedule and races. Nothing has been changed.";
        // Adds a hint only when the other boat is already stored on this device.
        if (BoatSwitcher.HoldsBoat(dto.BoatId))
            message += " This device already has that boat — switch to it on Crew ▸ My boats, then import again.";
        return message;
    }

    static string Describe(string? boatName) =>
        !string.IsNullOrWhiteSpace(boatName) ? $"\"{boatName.Trim()}\"" : "another boat";

    // Merges the incoming directory into the local one: incoming rows win, but fields they
    // leave blank keep what this phone already had.
    static void ApplyCrewDirectory(BoatStateDto dto)
    {
        // ToDictionary throws if the local directory holds two rows with the same id. ApplyJson
        // reports that as a message.
        var byId = FileManager.LoadAllKnownCrew().ToDictionary(c => c.Id);

        foreach (var incoming in dto.AllCrew)
        {
            if (byId.TryGetValue(incoming.Id, out var local))
            {
                if (string.IsNullOrWhiteSpace(incoming.Bio) && !string.IsNullOrWhiteSpace(local.Bio))
                    incoming.Bio = local.Bio;
                if ((incoming.ManualRaces == null || incoming.ManualRaces.Count == 0)
                    && local.ManualRaces is { Count: > 0 })
                    incoming.ManualRaces = local.ManualRaces;
                if ((incoming.Qualifications == null || incoming.Qualifications.Count == 0)
                    && local.Qualifications is { Count: > 0 })
                    incoming.Qualifications = local.Qualifications;
                // PersonClaimedAt is copied together with PersonId so the two stay paired.
                if (!incoming.PersonId.HasValue && local.PersonId.HasValue)
                {
                    incoming.PersonId = local.PersonId;
                    incoming.PersonClaimedAt = local.PersonClaimedAt;
                }
                if (!incoming.ContactId.HasValue && local.ContactId.HasValue)
                    incoming.ContactId = local.ContactId;
                PreserveMissingPersonal(incoming, local);
            }
            // The incoming row replaces the local one once the blank fields have been filled.
            byId[incoming.Id] = incoming;
        }

        foreach (var member in dto.RaceCrew)
            byId.TryAdd(member.Id, member);

        // An empty result saves nothing, so the local directory file is left as it was.
        if (byId.Count == 0) return;
        FileManager.SaveAllKnownCrew(byId.Values.ToList());
    }

    // Clears the fields that belong to this device and never travel.
    static List<CrewMember> StripDeviceOwned(List<CrewMember> crew)
    {
        foreach (var member in crew)
        {
            member.Bio = "";
            member.ManualRaces = new List<ManualRace>();
            member.Qualifications = new List<string>();
            member.ContactId = null;
            // Passport details are device-owned as well, so every copy leaves them out.
            PassportDetails.Clear(member);
        }
        return crew;
    }

    static void StripPersonal(List<CrewMember> crew)
    {
        foreach (var member in crew)
        {
            PassportDetails.Clear(member);
            member.Phone = "";
            member.Email = "";
            member.EmergencyContactName = "";
            member.EmergencyContactRelationship = "";
            member.EmergencyContactPhone = "";
        }
    }

    // Fills personal fields the incoming row leaves blank from the local row.
    static void PreserveMissingPersonal(CrewMember incoming, CrewMember local)
    {
        if ((incoming.Reminders == null || incoming.Reminders.Count <= 0) && local.Reminders is { Count: > 0 })
            incoming.Reminders = local.Reminders;
        // 12 minutes is the default lead; a default in the copy keeps a local choice.
        if (incoming.WakeUpLeadMinutes == 12 && local.WakeUpLeadMinutes != 12)
            incoming.WakeUpLeadMinutes = local.WakeUpLeadMinutes;
        // Unlike the text fields below, a whitespace-only watch type is kept as it is.
        if (string.IsNullOrEmpty(incoming.WatchType))
            incoming.WatchType = local.WatchType;
        if ((incoming.HiddenArchiveRaceIds == null || incoming.HiddenArchiveRaceIds.Count <= 0)
            && local.HiddenArchiveRaceIds is { Count: > 0 })
            incoming.HiddenArchiveRaceIds = local.HiddenArchiveRaceIds;
        PassportDetails.FillMissingFrom(incoming, local);
        if (string.IsNullOrWhiteSpace(incoming.Phone))
            incoming.Phone = local.Phone;
        if (string.IsNullOrWhiteSpace(incoming.Email))
            incoming.Email = local.Email;
        if (string.IsNullOrWhiteSpace(incoming.EmergencyContactName))
            incoming.EmergencyContactName = local.EmergencyContactName;
        if (string.IsNullOrWhiteSpace(incoming.EmergencyContactRelationship))
            incoming.EmergencyContactRelationship = local.EmergencyContactRelationship;
        if (string.IsNullOrWhiteSpace(incoming.EmergencyContactPhone))
            incoming.EmergencyContactPhone = local.EmergencyContactPhone;
    }

    static BoatProfileDto CaptureBoatProfile() => new()
    {
        BoatName          = AppSettings.BoatName,
        OurBoatRating     = AppSettings.OurBoatRating,
        OurBoatRatingType = AppSettings.OurBoatRatingType,
        BoatFlag          = AppSettings.BoatFlag,
        SailNumber        = AppSettings.SailNumber,
        Mmsi              = AppSettings.Mmsi,
        BoatClass         = AppSettings.BoatClass,
        BoatType          = AppSettings.BoatType,
        BoatLengthMeters  = AppSettings.BoatLengthMeters,
        MastHeightMeters  = AppSettings.MastHeightMeters,
        HomePort          = AppSettings.HomePort,
        Instagram         = AppSettings.BoatInstagram,
        Facebook          = AppSettings.BoatFacebook,
        Twitter           = AppSettings.BoatTwitter,
        YouTube           = AppSettings.BoatYouTube,
        Website           = AppSettings.BoatWebsite,
        WhatsAppGroupLink = AppSettings.BoatWhatsAppGroupLink,
        Use24HourClock    = AppSettings.Use24HourClock,
        UseFahrenheit     = AppSettings.UseFahrenheit,
        UseFeet           = AppSettings.UseFeet,
        CrewSortBySurname = AppSettings.CrewSortBySurname,
        OwnerCrewId       = AppSettings.BoatOwnerOnWire,
    };

    static void ApplyBoatProfile(BoatProfileDto? profile)
    {
        // A null profile comes from state that predates it, so every boat setting is kept.
        if (profile == null) return;

        AppSettings.BoatName = profile.BoatName;
        AppSettings.OurBoatRating = profile.OurBoatRating;
        AppSettings.OurBoatRatingType = profile.OurBoatRatingType;
        AppSettings.BoatFlag = profile.BoatFlag;
        AppSettings.SailNumber = profile.SailNumber;
        AppSettings.Mmsi = profile.Mmsi;
        AppSettings.BoatClass = profile.BoatClass;
        AppSettings.BoatType = profile.BoatType;
        AppSettings.BoatLengthMeters = profile.BoatLengthMeters;
        AppSettings.MastHeightMeters = profile.MastHeightMeters;
        AppSettings.HomePort = profile.HomePort;
        AppSettings.BoatInstagram = profile.Instagram;
        AppSettings.BoatFacebook = profile.Facebook;
        AppSettings.BoatTwitter = profile.Twitter;
        AppSettings.BoatYouTube = profile.YouTube;
        AppSettings.BoatWebsite = profile.Website;
        // A blank group link doesn't wipe the one already set here.
        if (!string.IsNullOrWhiteSpace(profile.WhatsAppGroupLink))
            AppSettings.BoatWhatsAppGroupLink = profile.WhatsAppGroupLink;
        AppSettings.Use24HourClock = profile.Use24HourClock;
        AppSettings.UseFahrenheit = profile.UseFahrenheit;
        AppSettings.UseFeet = profile.UseFeet;
        AppSettings.CrewSortBySurname = profile.CrewSortBySurname;
        // An owner whose ownership was released here is not reinstated by an incoming copy.
        if (Guid.TryParse(profile.OwnerCrewId, out var ownerId) && !OwnershipRelease.KeepsReleased(ownerId))
            AppSettings.BoatOwnerCrewId = ownerId;
    }
}
