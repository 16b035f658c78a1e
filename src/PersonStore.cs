using System.Text.Json;

namespace SyneVan;

/// <summary>
/// The person's own record, kept across boats: the details on their own crew row (name, contact
/// details, next of kin, passport, CV, reminders and watch settings). It is taken from the row
/// as a boat is left and put back onto their row on the boat they move to, so their details
/// follow them from boat to boat. It lives in the person's rows of the local database, which
/// belong to the person rather than to any boat.
/// </summary>
internal static class PersonStore
{
    private const string Kind = "personrecord";

    /// <summary>The person's details as last taken from their own crew row.</summary>
    internal sealed class PersonRecord
    {
        public Guid CrewId { get; set; }
        public DateTime CapturedAt { get; set; }
        public string Name { get; set; } = "";
        public string Surname { get; set; } = "";
        public string Phone { get; set; } = "";
        public string Email { get; set; } = "";
        public string EmergencyContactName { get; set; } = "";
        public string EmergencyContactRelationship { get; set; } = "";
        public string EmergencyContactPhone { get; set; } = "";
        public DateTime DateOfBirth { get; set; }
        public string Nationality { get; set; } = "";
        public string PassportNumber { get; set; } = "";
        public DateTime PassportExpiry { get; set; }
        public DateTime? PassportDetailsAt { get; set; }
        public string PlaceOfBirth { get; set; } = "";
        public string Bio { get; set; } = "";
        public List<string> Qualifications { get; set; } = new();
        public List<ManualRace> ManualRaces { get; set; } = new();
        public List<Guid> HiddenArchiveRaceIds { get; set; } = new();
        public List<ReminderRule> Reminders { get; set; } = new();
        public int WakeUpLeadMinutes { get; set; } = CrewMember.DefaultWakeUpLeadMinutes;
        public string WatchType { get; set; } = "";

        internal static PersonRecord From(CrewMember m) => new()
        {
            CrewId = m.Id,
            CapturedAt = DateTime.Now,
            Name = m.Name ?? "",
            Surname = m.Surname ?? "",
            Phone = m.Phone ?? "",
            Email = m.Email ?? "",
            EmergencyContactName = m.EmergencyContactName ?? "",
            EmergencyContactRelationship = m.EmergencyContactRelationship ?? "",
            EmergencyContactPhone = m.EmergencyContactPhone ?? "",
            DateOfBirth = m.DateOfBirth,
            Nationality = m.Nationality ?? "",
            PassportNumber = m.PassportNumber ?? "",
            PassportExpiry = m.PassportExpiry,
            PassportDetailsAt = m.PassportDetailsAt,
            PlaceOfBirth = m.PlaceOfBirth ?? "",
            Bio = m.Bio ?? "",
            Qualifications = (m.Qualifications ?? new()).ToList(),
            ManualRaces = (m.ManualRaces ?? new()).ToList(),
            HiddenArchiveRaceIds = (m.HiddenArchiveRaceIds ?? new()).ToList(),
            Reminders = (m.Reminders ?? new()).ToList(),
            WakeUpLeadMinutes = m.WakeUpLeadMinutes,
            WatchType = m.WatchType ?? "",
        };

        /// <summary>Fills whatever is blank on <paramref name="m"/> from this record; never overwrites what is there. True when anything was filled.</summary>
        internal bool FillBlanksInto(CrewMember m)
        {
            bool changed = false;
            string Text(string? mine, string kept)
            {
                if (!string.IsNullOrWhiteSpace(mine) || string.IsNullOrWhiteSpace(kept)) return mine ?? "";
                changed = true;
                return kept;
            }
            List<T> Items<T>(List<T>? mine, List<T> kept)
            {
                if (mine is { Count: > 0 } || kept.Count == 0) return mine ?? new();
                changed = true;
                return kept.ToList();
            }

            m.Name = Text(m.Name, Name);
            m.Surname = Text(m.Surname, Surname);
            m.Phone = Text(m.Phone, Phone);
            m.Email = Text(m.Email, Email);
            m.EmergencyContactName = Text(m.EmergencyContactName, EmergencyContactName);
            m.EmergencyContactRelationship = Text(m.EmergencyContactRelationship, EmergencyContactRelationship);
            m.EmergencyContactPhone = Text(m.EmergencyContactPhone, EmergencyContactPhone);
            m.Nationality = Text(m.Nationality, Nationality);
            m.PlaceOfBirth = Text(m.PlaceOfBirth, PlaceOfBirth);
            m.Bio = Text(m.Bio, Bio);
            m.WatchType = Text(m.WatchType, WatchType);
            if (m.DateOfBirth == default && DateOfBirth != default) { m.DateOfBirth = DateOfBirth; changed = true; }
            // The passport's number, expiry and when they were stamped travel together.
            if (string.IsNullOrWhiteSpace(m.PassportNumber) && !string.IsNullOrWhiteSpace(PassportNumber))
            {
                m.PassportNumber = PassportNumber;
                if (m.PassportExpiry == default) m.PassportExpiry = PassportExpiry;
                m.PassportDetailsAt ??= PassportDetailsAt;
                changed = true;
            }
            else if (m.PassportExpiry == default && PassportExpiry != default) { m.PassportExpiry = PassportExpiry; changed = true; }
            m.Qualifications = Items(m.Qualifications, Qualifications);
            m.ManualRaces = Items(m.ManualRaces, ManualRaces);
            m.HiddenArchiveRaceIds = Items(m.HiddenArchiveRaceIds, HiddenArchiveRaceIds);
            m.Reminders = Items(m.Reminders, Reminders);
            if (m.WakeUpLeadMinutes == CrewMember.DefaultWakeUpLeadMinutes && WakeUpLeadMinutes != CrewMember.DefaultWakeUpLeadMinutes)
            {
                m.WakeUpLeadMinutes = WakeUpLeadMinutes;
                changed = true;
            }
            return changed;
        }
    }

    /// <summary>The person's record, or null when none has been kept yet (or the database can't be read).</summary>
    internal static PersonRecord? Load()
    {
        try
        {
            if (!LocalStore.TryReadPersonSingle(Kind, out var json) || string.IsNullOrWhiteSpace(json)) return null;
            return JsonSerializer.Deserialize<PersonRecord>(json);
        }
        catch (Exception ex)
        {
            CrashLog.Record("Person record (reading)", ex);
            return null;
        }
    }

    /// <summary>Takes the person's record from their own row among <paramref name="crew"/> (the boat open now). Without a row of their own here, the record kept is left as it was.</summary>
    internal static void Capture(List<CrewMember> crew)
    {
        try
        {
            if (AppSettings.MyCrewId is not Guid me || crew?.FirstOrDefault(c => c.Id == me) is not { } row) return;
            LocalStore.TryWritePersonSingle(Kind, JsonSerializer.Serialize(PersonRecord.From(row)));
        }
        catch (Exception ex) { CrashLog.Record("Person record (keeping)", ex); }
    }

    /// <summary>
    /// Puts the person's record back onto their own row on the boat open now, filling only what
    /// is blank there. With <paramref name="force"/>, a boat where this phone has no row of its
    /// own (a new boat, or a row that has gone) gets one made from the record, and this phone is
    /// pointed at it.
    /// </summary>
    internal static void RestoreOntoCurrentBoat(bool force = false)
    {
        try
        {
            var record = Load();
            if (record == null) return;

            lock (BoatServer.WriteGate)
            {
                var crew = FileManager.LoadAllKnownCrew();
                var row = AppSettings.MyCrewId is Guid me ? crew.FirstOrDefault(c => c.Id == me) : null;
                bool changed = false;
                if (row == null)
                {
                    if (!force || string.IsNullOrWhiteSpace(record.Name)) return;
                    // The crew id this phone already goes by on this boat is kept; otherwise the
                    // record's own id, unless this boat already has that id for somebody else.
                    var id = AppSettings.MyCrewId
                             ?? (crew.Any(c => c.Id == record.CrewId) || record.CrewId == Guid.Empty ? Guid.NewGuid() : record.CrewId);
                    row = new CrewMember { Id = id, PersonId = AppSettings.PersonId, PersonClaimedAt = DateTime.Now };
                    crew.Add(row);
                    AppSettings.MyCrewId = id;
                    changed = true;
                }
                changed |= record.FillBlanksInto(row);
                if (changed) FileManager.SaveAllKnownCrew(crew);
            }
        }
        catch (Exception ex) { CrashLog.Record("Person record (putting back)", ex); }
    }

    /// <summary>One line on the record kept across boats, for the Backup page.</summary>
    internal static string Describe()
    {
        var r = Load();
        if (r == null)
            return "No personal profile is kept on this phone yet. It's taken from your own crew details the first time you switch boats.";

        var held = new List<string>();
        if (!string.IsNullOrWhiteSpace(r.Phone)) held.Add("phone");
        if (!string.IsNullOrWhiteSpace(r.Email)) held.Add("email");
        if (!string.IsNullOrWhiteSpace(r.EmergencyContactName)) held.Add("next of kin");
        if (!string.IsNullOrWhiteSpace(r.PassportNumber)) held.Add("passport");
        if (r.Qualifications.Count > 0) held.Add($"{r.Qualifications.Count} qualification{(r.Qualifications.Count == 1 ? "" : "s")}");
        if (r.ManualRaces.Count > 0) held.Add($"{r.ManualRaces.Count} race{(r.ManualRaces.Count == 1 ? "" : "s")} on your CV");
        if (r.Reminders.Count > 0) held.Add("reminders");

        var name = (r.Name + " " + r.Surname).Trim();
        return "Personal profile: " + (name.Length > 0 ? name : "no name yet")
             + (held.Count > 0 ? " — " + string.Join(", ", held) : "")
             + $". Kept on this phone across boats, last taken {r.CapturedAt:d MMM yyyy}.";
    }
}
