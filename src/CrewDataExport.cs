using System.Text.Json;

namespace SyneVan;

/// <summary>
/// Writes and reads the single-file backup of one crew member's profile plus this device's
/// settings. Plan only decides where the data goes, and Apply writes it.
/// </summary>
public static class CrewDataExport
{
    static readonly JsonSerializerOptions WriteOptions = new() { WriteIndented = true };

    public static string? BuildJson(out string? error)
    {
        var myId = AppSettings.MyCrewId;
        if (myId == null)
        {
            error = "Set your profile first on the Crew page before exporting your data.";
            return null;
        }
        // The exported crew id comes from this row. Plan later refuses the file if that id is
        // empty.
        var me = FileManager.LoadAllKnownCrew().FirstOrDefault(c => c.Id == myId);
        if (me == null)
        {
            error = "Your profile points at a crew member that no longer exists.";
            return null;
        }
        error = null;

        // The master profile fills any blanks first — don't export a blank.
        PersonStore.Load()?.FillBlanksInto(me);

        var dto = new CrewDataDto
        {
            ExportedAt            = DateTime.Now,
            CrewId                = me.Id,
            Name                  = me.Name,
            Surname               = me.Surname,
            PersonId              = AppSettings.PersonId,
            PersonName            = string.IsNullOrWhiteSpace(AppSettings.PersonName) ? $"{me.Name} {me.Surname}".Trim() : AppSettings.PersonName,
            FirstUsedAt           = AppSettings.FirstUsedAt,
            FirstUsedVersion      = AppSettings.FirstUsedVersion,
            WorldTidesApiKey      = AppSettings.WorldTidesApiKey,
            TideRegion            = AppSettings.TideRegion,
            TidesStationId        = AppSettings.TidesStationId,
            TidesLatitudeDeg      = AppSettings.TidesLatitudeDeg,
            TidesLongitudeDeg     = AppSettings.TidesLongitudeDeg,
            TidesLocationName     = AppSettings.TidesLocationName,
            ShowTidesOnChart      = AppSettings.ShowTidesOnChart,
            Tides                 = FileManager.LoadTides(),
            // Walkthrough progress — synced, since it follows the person rather than the install.
            GettingStartedFinished    = AppSettings.GettingStartedFinished,
            GettingStartedHidden      = AppSettings.GettingStartedHidden,
            GettingStartedLadderSeen  = AppSettings.GettingStartedLadderSeen,
            GettingStartedWatchGuideSeen = AppSettings.GettingStartedWatchGuideSeen,
            GettingStartedVisited     = AppSettings.GettingStartedVisited ?? "",
            GettingStartedDone        = AppSettings.GettingStartedDone       ?? "",
            BackupFolderName      = AppSettings.BackupFolderName,
            NotificationsEnabled  = AppSettings.NotificationsEnabled,
            PhoneAlarmsEnabled    = AppSettings.PhoneAlarmsEnabled,
            Bio                   = me.Bio,
            ManualRaces           = me.ManualRaces,
            HiddenArchiveRaceIds  = me.HiddenArchiveRaceIds,
            Qualifications        = me.Qualifications,
            DateOfBirth           = me.DateOfBirth,
            Nationality           = me.Nationality,
            PassportNumber        = me.PassportNumber,
            PassportExpiry        = me.PassportExpiry,
            PlaceOfBirth          = me.PlaceOfBirth,
            Phone                 = me.Phone,
            Email                 = me.Email,
            EmergencyContactName         = me.EmergencyContactName,
            EmergencyContactRelationship = me.EmergencyContactRelationship,
            EmergencyContactPhone        = me.EmergencyContactPhone,
            Reminders             = me.Reminders,
            WakeUpLeadMinutes     = me.WakeUpLeadMinutes,
            WatchType             = me.WatchType,
            Availability          = FileManager.LoadAvailability().Where(a => a.CrewId == me.Id).ToList(),
            Contacts              = FileManager.LoadContacts(),

            // The crew sheet and where it stands, carried so moving to a new phone doesn't
            // empty the at-a-glance sheet.
            Preparation           = FileManager.LoadPreparation(),
            // Presets are the user's own, built in their Library.
            PreparationTemplates  = FileManager.LoadPreparationTemplates(),

            // The logbook, and the user's own copies of systems they added by hand.
            Diary                 = FileManager.LoadDiary(),
            MySystems             = FileManager.LoadMyCustomSystems(),
        };

        // The output is indented JSON, and Plan reads it back with default options.
        return JsonSerializer.Serialize(dto, WriteOptions);
    }

    /// <summary>How an imported file relates to the people already on this phone.</summary>
    public enum ImportLanding
    {
        /// <summary>Lands on your existing profile.</summary>
        OntoMe,

        /// <summary>Lands on the existing row that carries the file's own id.</summary>
        AdoptFileRow,

        /// <summary>Same name as a row already on this phone → the same person arriving by a
        /// new route.</summary>
        AdoptNameMatch,

        /// <summary>A genuinely different person → a whole separate profile.</summary>
        NewRow
    }

    // Who the file is FOR, and which of your rows it should land on. Works out where the data goes
    // BEFORE anything is written, so the caller can say who the file is for and ask once.
    public sealed class ImportPlan
    {
        // The DTO the file deserialised to — the thing Apply() writes.
        public CrewDataDto Dto { get; init; } = new();
        /// <summary>
        /// NewRow means TargetId is not yet on this phone. Apply creates it.
        /// </summary>
        public ImportLanding Landing { get; init; }

        // Row id the file's data lands on once the caller has decided.
        public Guid TargetId { get; init; }

        // Whose details the file carries, and whose profile this phone holds.
        public string FileName { get; init; } = "";
        /// <summary>
        /// MyName stays empty when no profile is set, which is every landing other than OntoMe and
        /// the profile-set AdoptFileRow.
        /// </summary>
        public string MyName   { get; init; } = "";

        // The one case worth asking about on its own: the file names someone other than YOU.
        public bool NamesDiffer { get; init; }
    }

    /// <summary>
    /// Decides where the file's data lands — without touching anything. With a profile set,
    /// the data lands on it unless the file's own row is the same person holding authority;
    /// without one, the match order is by id, then by name, and only a miss on BOTH creates
    /// a new row. Returns null with <paramref name="error"/> when the file won't parse or
    /// is empty.
    /// </summary>
    public static ImportPlan? Plan(string json, out string? error)
    {
        CrewDataDto? dto;
        try { dto = JsonSerializer.Deserialize<CrewDataDto>(json); }
        catch (JsonException e)
        {
            error = "Couldn't parse the crew-data file: " + e.Message;
            return null;
        }
        // A file that deserialises to the JSON literal null, or whose crew id is the empty Guid,
        // is treated as empty. Every later landing needs a real id to aim at.
        if (dto == null || dto.CrewId == Guid.Empty)
        {
            error = "The file was empty.";
            return null;
        }

        error = null;

        var all  = FileManager.LoadAllKnownCrew();
        // A saved crew id that no longer matches any row leaves me null. The import then falls
        // through to the id and name matching below, as though no profile were set.
        var me   = AppSettings.MyCrewId is { } myId ? all.FirstOrDefault(c => c.Id == myId) : null;
        var byId = all.FirstOrDefault(c => c.Id == dto.CrewId);

        var file = new CrewMember { Name = dto.Name, Surname = dto.Surname };
        var fileName = file.DisplayName;

        if (me != null)
        {
            // Adopt the file's own row when it is a different row for the same person, and that
            // row holds authority while yours doesn't.
            if (byId != null && byId.Id != me.Id && SamePerson(byId, file) && SamePerson(me, file) && HoldsAuthority(byId) && !HoldsAuthority(me))
                return new ImportPlan { Dto = dto, Landing = ImportLanding.AdoptFileRow, TargetId = byId.Id, FileName = fileName, MyName = me.DisplayName };

            return new ImportPlan
            {
                Dto = dto,
                Landing = ImportLanding.OntoMe,
                TargetId = me.Id,
                FileName = fileName,
                MyName   = me.DisplayName,

                // The file is NAMED and it's not you. The one case worth asking about, on its own.
                NamesDiffer = fileName.Length > 0 && !SamePerson(me, file),
            };
        }

        // With no profile set, a row carrying the file's own id wins before any name match. An id
        // match is exact, while names can collide.
        if (byId != null)
            return new ImportPlan { Dto = dto, Landing = ImportLanding.AdoptFileRow, TargetId = byId.Id, FileName = fileName };

        var byName = CrewIdentity.MatchByName(file, all);
        if (byName != null)
            return new ImportPlan { Dto = dto, Landing = ImportLanding.AdoptNameMatch, TargetId = byName.Id, FileName = fileName };

        // The new row keeps the file's crew id rather than a fresh one, so a later import of the
        // same file finds it by id.
        return new ImportPlan { Dto = dto, Landing = ImportLanding.NewRow, TargetId = dto.CrewId, FileName = fileName };
    }

    /// <summary>The one-call path: decode and apply with no picker, for when there's just one
    /// answer. Null on success, otherwise an error.</summary>
    public static string? ApplyJson(string json)
    {
        // This path applies the plan without asking, even when NamesDiffer is set.
        return Plan(json, out var error) is { } plan ? Apply(plan) : error;
    }

    // Does the person on the row use the same name as the crew being restored?
    static bool SamePerson(CrewMember a, CrewMember b)
    {
        var d = Normalise(a.DisplayName);
        var f = Normalise(b.DisplayName);
        // The full display names are compared first, then the first names alone. So "Ana Diaz" and
        // "Ana" count as the same person. An empty name on the row side never matches anything.
        if (d.Length > 0 && d == f) return true;
        var p = Normalise(a.Name);
        return p.Length > 0 && p == Normalise(b.Name);
    }

    /// <summary>
    /// Collapses runs of spaces and ignores case, so "  Ana   DIAZ " becomes "ana diaz". Tabs and
    /// other whitespace are left as they are.
    /// </summary>
    static string Normalise(string? s) =>
        string.Join(" ", (s ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries)).ToLowerInvariant();

    // Authority on the boat — the boat owner, or a boat admin.
    static bool HoldsAuthority(CrewMember c) =>
        AppSettings.BoatOwnerCrewId == c.Id || c.IsBoatAdmin;

    // Lands the file's data per an already-made plan. Null on success, otherwise the error.
    public static string? Apply(ImportPlan plan)
    {
        var dto = plan.Dto;
        try
        {
            var all = FileManager.LoadAllKnownCrew();
            var existing = all.FirstOrDefault(c => c.Id == plan.TargetId);
            if (existing == null)
            {
                // For a NewRow plan the target isn't on this phone yet, so the row is built from
                // the file's name and added. Name and Surname are only set here, which means an
                // existing row keeps its own name.
                existing = new CrewMember { Id = plan.TargetId, Name = dto.Name, Surname = dto.Surname };
                all.Add(existing);
            }
            existing.Bio                 = dto.Bio;
            existing.ManualRaces         = dto.ManualRaces;
            existing.HiddenArchiveRaceIds = dto.HiddenArchiveRaceIds;
            existing.Qualifications      = dto.Qualifications;
            existing.DateOfBirth         = dto.DateOfBirth;
            existing.Nationality         = dto.Nationality;
            existing.PassportNumber      = dto.PassportNumber;
            existing.PassportExpiry      = dto.PassportExpiry;
            existing.PlaceOfBirth        = dto.PlaceOfBirth;
            existing.Phone               = dto.Phone;
            // An empty email never wipes a good one.
            if (!string.IsNullOrWhiteSpace(dto.Email)) existing.Email = dto.Email;
            existing.EmergencyContactName         = dto.EmergencyContactName;
            existing.EmergencyContactRelationship = dto.EmergencyContactRelationship;
            existing.EmergencyContactPhone        = dto.EmergencyContactPhone;
            existing.Reminders           = dto.Reminders;
            existing.WakeUpLeadMinutes   = dto.WakeUpLeadMinutes;
            if (!string.IsNullOrEmpty(dto.WatchType)) existing.WatchType = dto.WatchType;

            // Whichever row the data landed on becomes this phone's profile, including a freshly
            // created or adopted one.
            AppSettings.MyCrewId = plan.TargetId;

            // The person and the install are different things — moving to a new phone must keep
            // the person's id. Take it from the backup. No PersonName when the file doesn't
            // carry one — keep this device's rather than inventing one.
            if (dto.PersonId != Guid.Empty && dto.PersonId != AppSettings.PersonId)
            {
                // This device's own lists are kept under its person id: carry them to the file's
                // id, or they are left behind under the old one.
                var (contacts, prep, diary, tides, systems) = (FileManager.LoadContacts(), FileManager.LoadPreparation(), FileManager.LoadDiary(), FileManager.LoadTides(), FileManager.LoadMyCustomSystems());
                AppSettings.PersonId = dto.PersonId;
                FileManager.SaveContacts(contacts); FileManager.SavePreparation(prep); FileManager.SaveDiary(diary);
                FileManager.SaveTides(tides); FileManager.MergeIntoMyCustomSystems(systems);
            }
            if (!string.IsNullOrWhiteSpace(dto.PersonName)) AppSettings.PersonName = dto.PersonName;

            // When the person first used the app — only ever moved earlier.
            AppSettings.AdoptEarlierFirstUse(dto.FirstUsedAt, dto.FirstUsedVersion);

            // The file's key, station and other optional settings only ever replace a value when
            // they carry something. Blanks in the file keep this device's values.
            if (!string.IsNullOrWhiteSpace(dto.WorldTidesApiKey)) AppSettings.WorldTidesApiKey = dto.WorldTidesApiKey;
            // The file may carry a region number this build doesn't define. Enum.IsDefined keeps
            // such a value, and None, from overwriting a working region.
            if (dto.TideRegion is { } r && r != TideRegion.NotSet && Enum.IsDefined(r))
                AppSettings.TideRegion = r;
            if (!string.IsNullOrWhiteSpace(dto.TidesStationId)) AppSettings.TidesStationId = dto.TidesStationId;
            // Latitude and longitude are only taken as a pair. A half-filled location in the file
            // leaves the current one untouched. The location name follows the pair and becomes ""
            // when the file has none.
            if (dto.TidesLatitudeDeg is { } lat && dto.TidesLongitudeDeg is { } lon)
            {
                AppSettings.TidesLatitudeDeg  = lat;
                AppSettings.TidesLongitudeDeg = lon;
                AppSettings.TidesLocationName = dto.TidesLocationName ?? "";
            }
            if (dto.ShowTidesOnChart is { } showTide) AppSettings.ShowTidesOnChart = showTide;

            // Tide data only lands on a device that doesn't already have some.
            if (dto.Tides is { Count: > 0 } && FileManager.LoadTides().Count == 0)
                FileManager.SaveTides(dto.Tides);

            // Walkthrough progress — one direction only: done in the file means done here.
            if (dto.GettingStartedFinished)   AppSettings.GettingStartedFinished   = true;
            if (dto.GettingStartedHidden)     AppSettings.GettingStartedHidden     = true;
            // The two set-once explanations — one direction only, for the same reason.
            if (dto.GettingStartedLadderSeen)   AppSettings.GettingStartedLadderSeen   = true;
            if (dto.GettingStartedWatchGuideSeen) AppSettings.GettingStartedWatchGuideSeen = true;

            // Which stages have been entered, and which are finished — the UNION of both.
            if (!string.IsNullOrWhiteSpace(dto.GettingStartedVisited))
            {
                var have  = (AppSettings.GettingStartedVisited ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
                var merged = have.Concat(dto.GettingStartedVisited.Split(',', StringSplitOptions.RemoveEmptyEntries))
                                 .Select(x => x.Trim()).Where(x => x.Length > 0).Distinct().ToList();
                // Union example: here "a,b" and file "b, c" give "a,b,c". Nothing is written when
                // the file added no new stage. Entries already on the device are compared
                // untrimmed.
                if (merged.Count != have.Count) AppSettings.GettingStartedVisited = string.Join(",", merged);
            }
            if (!string.IsNullOrWhiteSpace(dto.GettingStartedDone))
            {
                var have  = (AppSettings.GettingStartedDone ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
                var merged = have.Concat(dto.GettingStartedDone.Split(',', StringSplitOptions.RemoveEmptyEntries))
                                 .Select(x => x.Trim()).Where(x => x.Length > 0).Distinct().ToList();
                if (merged.Count != have.Count) AppSettings.GettingStartedDone = string.Join(",", merged);
            }

            // Where the user's saving folder is, only when none is set here yet.
            if (!string.IsNullOrWhiteSpace(dto.BackupFolderName) && string.IsNullOrWhiteSpace(AppSettings.BackupFolderName))
                AppSettings.BackupFolderName = dto.BackupFolderName;

            // Preferences, in both directions — a user who's settled on the quiet setting
            // should still have it after moving to a new phone.
            bool any = false;
            // A null in the file means the setting wasn't carried, so the device keeps its own. A
            // carried value can switch it on or off.
            if (dto.NotificationsEnabled is { } notify && notify != AppSettings.NotificationsEnabled)
            {
                AppSettings.NotificationsEnabled = notify;
                any = true;
            }
            if (dto.PhoneAlarmsEnabled is { } alarms && alarms != AppSettings.PhoneAlarmsEnabled)
            {
                AppSettings.PhoneAlarmsEnabled = alarms;
                any = true;
            }

            // Crew rows are saved before availability so the target row exists when its answers
            // are attached.
            FileManager.SaveAllKnownCrew(all);

            // Union, not overwrite — the file's answers are set onto the target row.
            var avail = FileManager.LoadAvailability();
            // Each answer in the file is set against the target row, whatever crew id it carried
            // in the file. Answers for races the file doesn't mention are kept.
            foreach (var a in dto.Availability)
                Availability.Set(avail, a.RaceId, plan.TargetId, a.Status);
            FileManager.SaveAvailability(avail);

            // Contacts, the sheet and presets replace what's here wholesale, but only when the
            // file has at least one entry. An empty list in the file never clears the device.
            if (dto.Contacts.Count > 0)
                FileManager.SaveContacts(dto.Contacts);

            // The sheet and the user's own presets, whenever the file has them.
            if (dto.Preparation.Count > 0)
                FileManager.SavePreparation(dto.Preparation);

            if (dto.PreparationTemplates.Count > 0)
                FileManager.SavePreparationTemplates(dto.PreparationTemplates);

            // Union by id: a later backup of the same entry REPLACES the older copy rather than
            // appending a duplicate, and entries the user wrote since are kept.
            if (dto.Diary.Count > 0)
            {
                var diary = FileManager.LoadDiary();
                foreach (var e in dto.Diary)
                {
                    // Example: the file holds entry X, and the device holds an older X plus a
                    // newer Y. The result is Y plus the file's X. Replaced entries move to the end
                    // of the list.
                    diary.RemoveAll(d => d.Id == e.Id);
                    diary.Add(e);
                }
                FileManager.SaveDiary(diary);
            }

            FileManager.MergeIntoMyCustomSystems(dto.MySystems);

            // A changed switch changes what's scheduled, re-armed once the crew rows are saved.
            if (any) _ = WatchNotifications.RearmFromDiskAsync();

            return null;
        }
        catch (Exception e)
        {
            // Any failure is returned as its message. Settings written above this point stay
            // written, and the crew rows may not be saved.
            return e.Message;
        }
    }
}
