using System.Globalization;
using System.Text;
using System.Text.Json;

namespace SyneVan;

/// <summary>
/// Copies a club's race notice, its printed entry list and its rating list from the
/// club-data site into a SyneVan race.
///
/// The parsing is pure. Every field is read defensively — a wrong type is ignored rather than
/// thrown — so a caller is never handed an exception for a bad answer. Nothing here writes to
/// storage or reaches for the network.
/// </summary>
internal static class ClubRaces
{
    /// <summary>One club in a search result.</summary>
    internal sealed record Hit(string Code, string Name, string Area);

    /// <summary>A search page. More means the site held finds back.</summary>
    internal sealed record SearchResult(List<Hit> Clubs, bool More);

    /// <summary>One band of a published rating list, inclusive at both ends.</summary>
    internal sealed record Band(string Name, double MinRating, double MaxRating);

    /// <summary>A club's published rating list.</summary>
    internal sealed record RatingList(string Id, string Name, List<Band> Bands);

    /// <summary>One class's gun for a race.</summary>
    internal sealed record ClassGun(string Class, string StartTime);

    /// <summary>
    /// One listed race. Carries no entry list: those arrive one race at a time.
    /// </summary>
    internal sealed record RaceInfo(
        string Id,
        string Name,
        string CourseType,
        string Date,
        string StartTime,
        string RaceEndDate,
        int RacesPerDay,
        int DurationHours,
        double DistanceNm,
        string FromPort,
        string ToPort,
        string EntryUrl,
        string RatingListId,
        List<ClassGun> ClassStarts,
        int EntryCount);

    /// <summary>One entry-list row as the club printed it.</summary>
    internal sealed record Entry(
        string Name,
        string SailNumber,
        string Class,
        string Type,
        double Rating,
        string BoatType);

    /// <summary>A club's details, its rating lists and its races.</summary>
    internal sealed record Club(
        string Code,
        string Name,
        string Area,
        string Address,
        string Website,
        string TimeZone,
        List<RatingList> RatingLists,
        List<RaceInfo> Races);

    /// <summary>A race with its entry list, pulled for copying.</summary>
    internal sealed record FullRace(RaceInfo Race, List<Entry> Entries, RatingList? RatingList);

    /// <summary>
    /// Reads a club search page. Null if the answer is not a search answer at all, so the
    /// caller can say so rather than show an empty list as if it were an answer.
    /// </summary>
    internal static SearchResult? ParseSearch(string json)
    {
        if (!TryRoot(json, out var doc))
            return null;
        using (doc)
        {
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return null;

            var clubs = new List<Hit>();
            foreach (var c in Items(root, "clubs"))
            {
                var code = Code(c, "code");
                // A code with any character outside letters, digits and hyphen is empty here, so
                // that club is dropped too.
                var name = Text(c, "name", 80);
                // Answers that do not name the club at all are dropped rather than shown empty.
                if (code.Length > 0 && name.Length > 0)
                    clubs.Add(new Hit(code, name, Text(c, "area", 80)));
            }
            // Only a literal true counts. A string "true" or the number 1 means no more.
            bool more = root.TryGetProperty("more", out var m) && m.ValueKind == JsonValueKind.True;
            return new SearchResult(clubs, more);
        }
    }

    /// <summary>
    /// Reads a club's details and what it has running. Null if the answer is not a club at all.
    /// </summary>
    internal static Club? ParseClub(string json)
    {
        if (!TryRoot(json, out var doc))
            return null;
        using (doc)
        {
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return null;

            string code = Code(root, "code");
            string name = Text(root, "name", 80);
            // A club without a valid code cannot be refreshed or matched later, so the whole
            // answer is refused.
            if (code.Length == 0 || name.Length == 0)
                return null;

            var lists = new List<RatingList>();
            foreach (var l in Items(root, "ratingLists"))
            {
                var list = ReadList(l);
                if (list is not null)
                    lists.Add(list);
            }

            var races = new List<RaceInfo>();
            foreach (var r in Items(root, "races"))
            {
                var race = ReadRace(r);
                if (race is not null)
                    races.Add(race);
            }

            return new Club(
                code,
                name,
                Text(root, "area", 80),
                Text(root, "address", 200),
                Link(root, "website"),
                Text(root, "timeZone", 60),
                lists,
                races);
        }
    }

    /// <summary>
    /// Reads one race and its entry list. Null if the answer is not a race at all.
    /// Rows without a name are dropped; rows without a sail number are kept.
    /// </summary>
    internal static FullRace? ParseRace(string json)
    {
        if (!TryRoot(json, out var doc))
            return null;
        using (doc)
        {
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return null;

            var race = ReadRace(root);
            if (race is null)
                return null;

            var entries = new List<Entry>();
            foreach (var e in Items(root, "entries"))
            {
                var name = Text(e, "name", 60);
                if (name.Length == 0)
                    continue;
                entries.Add(new Entry(
                    name,
                    Text(e, "sailNumber", 20),
                    Text(e, "class", 40),
                    Text(e, "type", 12).ToUpperInvariant(),
                    Number(e, "rating"),
                    Text(e, "boatType", 40)));
            }

            RatingList? list = null;
            // A rating list that is not an object is ignored. The race is still copied without
            // bands.
            if (root.TryGetProperty("ratingList", out var l) && l.ValueKind == JsonValueKind.Object)
                list = ReadList(l);

            return new FullRace(race, entries, list);
        }
    }

    static RaceInfo? ReadRace(JsonElement item)
    {
        if (item.ValueKind != JsonValueKind.Object)
            return null;
        string id = Code(item, "id"), name = Text(item, "name", 80);
        if (id.Length == 0 || name.Length == 0)
            return null;

        var guns = new List<ClassGun>();
        foreach (var g in Items(item, "classStarts"))
        {
            string cls = Text(g, "class", 40), at = Text(g, "startTime", 5);
            // A gun needs both a class and a time. The time is cut at 5 characters, so a longer
            // string is clipped, not rejected.
            if (cls.Length > 0 && at.Length > 0)
                guns.Add(new ClassGun(cls, at));
        }

        return new RaceInfo(
            id,
            name,
            Text(item, "courseType", 60),
            Text(item, "date", 10),
            Text(item, "startTime", 5),
            Text(item, "raceEndDate", 10),
            Math.Clamp(Whole(item, "racesPerDay"), 0, 20),
            Math.Clamp(Whole(item, "durationHours"), 0, 720),
            Math.Clamp(Number(item, "raceDistanceNm"), 0d, 20000d),
            Text(item, "fromPort", 60),
            Text(item, "toPort", 60),
            // A link is only ever kept over https.
            Link(item, "raceEntryUrl"),
            Code(item, "ratingListId"),
            guns,
            Math.Max(0, Whole(item, "entryCount")));
    }

    static RatingList? ReadList(JsonElement item)
    {
        if (item.ValueKind != JsonValueKind.Object)
            return null;
        var bands = new List<Band>();
        foreach (var b in Items(item, "bands"))
        {
            var name = Text(b, "name", 40);
            if (name.Length == 0)
                continue;
            bands.Add(new Band(name,
                Math.Max(0, Number(b, "minRating")),
                Math.Max(0, Number(b, "maxRating"))));
        }
        // A list may come back with an empty id or no bands. Apply skips a list with no bands.
        return new RatingList(Code(item, "id"), Text(item, "name", 60), bands);
    }

    // ---- short readers ------

    // An answer that is not JSON is no answer, never an exception.
    static bool TryRoot(string json, out JsonDocument? doc)
    {
        try
        {
            doc = JsonDocument.Parse(json);
            return true;
        }
        catch (JsonException)
        {
            doc = null;
            return false;
        }
    }

    // Items of a named array, or none when the property is missing or not an array.
    static IEnumerable<JsonElement> Items(JsonElement o, string name)
    {
        if (!o.TryGetProperty(name, out var arr) || arr.ValueKind != JsonValueKind.Array)
            return [];
        // The list is built while the document is still alive, which happens before the caller's
        // using block ends.
        return arr.EnumerateArray().ToList();
    }

    // Length-capped and cleaned, so one oversized answer cannot write something unbounded
    // and a name cannot hide invisible text.
    static string Text(JsonElement o, string name, int max)
    {
        if (o.ValueKind != JsonValueKind.Object
            || !o.TryGetProperty(name, out var v) || v.ValueKind != JsonValueKind.String)
            return "";
        return Clean(v.GetString(), max);
    }

    // Not an exception and not NaN: a NaN or an infinity in the file would make the
    // class-rating calculation return nonsense.
    static double Number(JsonElement o, string name)
    {
        // An out-of-range number fails TryGetDouble and is treated like a missing one, returning
        // 0.
        if (o.ValueKind != JsonValueKind.Object
            || !o.TryGetProperty(name, out var v) || v.ValueKind != JsonValueKind.Number
            || !v.TryGetDouble(out var d) || double.IsNaN(d) || double.IsInfinity(d))
            return 0;
        return d;
    }

    static int Whole(JsonElement o, string name)
    {
        double d = Number(o, name);
        // NaN and infinity are already 0 by this point. The cast truncates toward zero, so 2.9
        // gives 2 and -2.9 gives -2.
        return d > int.MaxValue ? int.MaxValue : d < int.MinValue ? int.MinValue : (int)d;
    }

    // Codes travel around the app and back to the server, so they hold to the shape the club
    // site mints: letters, digits and hyphens only. Anything else is dropped rather than
    // sanitised, because a code is an identifier and a changed one is a different club.
    static string Code(JsonElement o, string name)
    {
        string s = Text(o, name, 40);
        foreach (char c in s)
            if (c >= 128 || !(char.IsAsciiLetterOrDigit(c) || c == '-'))
                return "";
        return s;
    }

    // Only an absolute https address is kept, so "Open in a browser" always opens https.
    static string Link(JsonElement o, string name)
    {
        string s = Text(o, name, 300);
        // The prefix check and the parsed scheme both must agree. A string that parses with a
        // different scheme is dropped.
        return s.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            && Uri.TryCreate(s, UriKind.Absolute, out var u)
            && u.Scheme == Uri.UriSchemeHttps
            ? s : "";
    }

    /// <summary>
    /// A string let in from a club's page: stripped of invisible formatting characters,
    /// control characters turned into spaces, runs of space collapsed and the edges trimmed;
    /// then cut at max, not rejected. Empty if it was only invisible things.
    /// </summary>
    internal static string Clean(string? text, int max)
    {
        if (string.IsNullOrEmpty(text))
            return "";
        var sb = new StringBuilder(text.Length);
        foreach (char c in text)
        {
            // Soft hyphen, zero-width and bidi formatting, word joiner and the BOM:
            // invisible, and able to disguise what a text is.
            if (c is '\u00AD' or >= '\u200B' and <= '\u200F' or >= '\u202A' and <= '\u202E'
                or >= '\u2060' and <= '\u2064' or '\uFEFF')
                continue;
            // Tabs, newlines and other control characters become a single space, then collapse
            // with any neighbouring space.
            bool blank = c == ' ' || char.IsControl(c);
            // Because a space is never appended after a space, "a \t\n b" becomes "a b".
            if (blank && sb.Length > 0 && sb[^1] == ' ')
                continue;
            sb.Append(blank ? ' ' : c);
        }
        string s = sb.ToString().Trim();
        if (s.Length > max)
        {
            // The cut falls after trimming, so max counts visible characters. For example, a
            // 90-character name capped at 80 keeps its first 80.
            s = s[..max];
            // Never leave half a surrogate pair where the cut fell.
            if (char.IsHighSurrogate(s[^1]))
                s = s[..^1];
            // The cut may end on a space, which is trimmed so the result never ends in one.
            s = s.TrimEnd();
        }
        return s;
    }

    /// <summary>
    /// What is worth sending the server for the words already typed: cleaned as everywhere
    /// else, clipped to what the search takes, and null under two characters.
    /// </summary>
    internal static string? SearchWords(string typed)
    {
        string s = Clean(typed, 60);
        // Counted after cleaning, so two spaces or invisible characters do not reach the server.
        return s.Length >= 2 ? s : null;
    }

    /// <summary>
    /// A race's day as the site writes it. Invariant, since the text is never the device's to reshape.
    /// </summary>
    internal static bool TryDate(string? text, out DateTime date) =>
        DateTime.TryParseExact(text ?? "", "yyyy-MM-dd",
            CultureInfo.InvariantCulture, DateTimeStyles.None, out date);

    /// <summary>
    /// A race's start as the site writes it: 24-hour, wall clock without a zone.
    /// </summary>
    internal static bool TryTime(string? text, out TimeSpan time)
    {
        time = default;
        if (!DateTime.TryParseExact(text ?? "", "HH:mm",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed))
            return false;
        time = parsed.TimeOfDay;
        return true;
    }

    /// <summary>Whether a listed race has the two things copying needs: a day and a start time.</summary>
    internal static bool CanCopy(RaceInfo race) => TryDate(race.Date, out _) && TryTime(race.StartTime, out _);

    /// <summary>The last day a race covers: its end date for a regatta, else its start date. Null without one.</summary>
    internal static DateTime? LastDay(RaceInfo race) =>
        TryDate(race.Date, out var d) ? (TryDate(race.RaceEndDate, out var e) && e >= d ? e : d) : null;

    /// <summary>
    /// The races worth offering from one club: what is still to come, soonest first; what is
    /// passed, most recent first. Ones already joined are excluded, and only races with a day
    /// and a start are listed.
    /// </summary>
    internal static List<RaceInfo> ListRaces(Club club, DateTime today, bool earlier, ISet<string>? joined = null)
    {
        IEnumerable<RaceInfo> races = club.Races.Where(CanCopy);
        if (joined is { Count: > 0 })
            races = races.Where(r => !joined.Contains(r.Id));
        // LastDay cannot be null here, because CanCopy has already required a readable date.
        return earlier
            ? [.. races.Where(r => LastDay(r)!.Value < today.Date)
                .OrderByDescending(r => LastDay(r)!.Value)
                .ThenBy(r => r.StartTime)
                .ThenBy(r => r.Name, StringComparer.OrdinalIgnoreCase)]
            : [.. races.Where(r => LastDay(r)!.Value >= today.Date)
                .OrderBy(r => r.Date, StringComparer.Ordinal)
                .ThenBy(r => r.StartTime, StringComparer.Ordinal)
                .ThenBy(r => r.Name, StringComparer.OrdinalIgnoreCase)];
    }

    /// <summary>
    /// Every source-race id already joined from this club: planned races made from a club's
    /// race, and the running race when it is one.
    /// </summary>
    internal static HashSet<string> JoinedIds(
        string? clubCode, IEnumerable<UpcomingRace> planned, string? runningClubCode, string runningRaceId)
    {
        var ids = new HashSet<string>(StringComparer.Ordinal);
        // A race from another club with the same race id is not excluded, because ids are matched
        // only within one club code.
        foreach (var race in planned)
            if (race.IsFromClub && race.ClubCode == clubCode)
                ids.Add(race.ClubRaceId);
        if (runningRaceId.Length > 0 && runningClubCode == clubCode)
            ids.Add(runningRaceId);
        return ids;
    }

    /// <summary>
    /// A note that the club's times are in another zone, or the empty string when they are not.
    /// The times are copied as the club wrote them. A zone this phone does not know is skipped
    /// rather than guessed over.
    /// </summary>
    internal static string TimeZoneNote(string? zoneName, DateTime day)
    {
        if (string.IsNullOrWhiteSpace(zoneName))
            return "";
        try
        {
            var there = TimeZoneInfo.FindSystemTimeZoneById(zoneName.Trim());
            // Offsets are compared on the race's day, so a zone that differs only across a
            // daylight-saving change is noted only when the day falls in it.
            return there.GetUtcOffset(day) == TimeZoneInfo.Local.GetUtcOffset(day)
                ? ""
                : $"The club's times are in {zoneName.Trim()} time, which is not your phone's. " +
                  "They are copied just as the club wrote them.";
        }
        catch (Exception)
        {
            return "";
        }
    }

    /// <summary>
    /// The row in a club's entry list that is ours, or null: each row's name put in proper
    /// case and compared with our boat's name and sail.
    /// </summary>
    internal static Entry? FindOurEntry(IEnumerable<Entry> entries, string? ourName, string? ourSail)
    {
        // Names are put in proper case first, so an entry list printed in capitals still matches
        // our boat.
        Func<string, string, bool> isOurs = EntryListMerge.IsOurBoat(ourName, ourSail);
        return entries.FirstOrDefault(e =>
            isOurs(BoatNameFormat.ToProper(e.Name), e.SailNumber));
    }

    /// <summary>
    /// Which of the race's guns our class is in: the class printed against our row in the entry
    /// list first, then the band our rating falls in on the club's rating list when it is on the
    /// same scale, then the boat's own class. Empty when none of them names a gun.
    /// </summary>
    internal static string GuessOurClass(FullRace full, string? ourName, string? ourSail,
        double ourRating, string? ourBoatClass)
    {
        var guns = full.Race.ClassStarts;
        if (guns.Count == 0)
            return "";

        string? Find(string? className) => string.IsNullOrWhiteSpace(className)
            ? null
            : guns.FirstOrDefault(g => string.Equals(g.Class, className.Trim(), StringComparison.OrdinalIgnoreCase))?.Class;

        var ours = FindOurEntry(full.Entries, ourName, ourSail);
        // A class on our row that names no gun falls through to the rating bands.
        var byEntry = Find(ours?.Class);
        if (byEntry is not null)
            return byEntry;

        // A rating of zero means none is known, so banding is not tried.
        if (full.RatingList is not null && ourRating > 0 && SameScale(ourRating, full.RatingList))
        {
            // The band's name must also be a gun's class name to be used.
            var byRating = Find(ClassBanding.BandFor(ourRating, ToBands(full.RatingList))?.Name);
            if (byRating is not null)
                return byRating;
        }

        // No entry list to tell us, or none naming us: ask the boat what she is.
        return Find(ourBoatClass) ?? "";
    }

    /// <summary>
    /// Whether our rating and the list's bands are on the same scale: ratings of 2 or less are
    /// ratios, larger ones are seconds. Putting a number against bands of the other scale would
    /// start us in the wrong class.
    /// </summary>
    static bool SameScale(double rating, ClubRaces.RatingList list) =>
        (rating <= 2) == list.Bands.All(b => b.MinRating <= 2 && b.MaxRating <= 2);

    /// <summary>A published list's bands, ready to band: defaulted mast heights matched by name, so a class this site has one for keeps it.</summary>
    internal static List<ClassBand> ToBands(ClubRaces.RatingList list)
    {
        var defaults = ClassBand.Defaults();
        return list.Bands.Select(b => new ClassBand
        {
            Name = b.Name,
            MinRating = b.MinRating,
            MaxRating = b.MaxRating,
            DefaultMastHeightM = defaults.FirstOrDefault(d =>
                string.Equals(d.Name, b.Name, StringComparison.OrdinalIgnoreCase))?.DefaultMastHeightM ?? 0,
        }).ToList();
    }

    /// <summary>Whether a set this phone holds already says what the club's list says, band for band.</summary>
    internal static bool SameBands(IReadOnlyList<ClassBand> have, IReadOnlyList<Band> club)
    {
        // Bands are compared position by position, so the same bands in another order count as
        // different.
        if (have.Count != club.Count)
            return false;
        for (int i = 0; i < have.Count; i++)
        {
            if (!string.Equals(have[i].Name?.Trim() ?? "", club[i].Name, StringComparison.OrdinalIgnoreCase)) return false;
            // Ratings differing by less than 0.0005 count as equal. So 1.0421 and 1.042 match,
            // while 1.043 does not.
            if (Math.Abs(have[i].MinRating - club[i].MinRating) >= 0.0005) return false;
            if (Math.Abs(have[i].MaxRating - club[i].MaxRating) >= 0.0005) return false;
        }
        return true;
    }

    /// <summary>
    /// The set a copied race is banded by: the one this phone already has that says the same as
    /// the club's list, else a new set beside the others. The new set takes the list's name,
    /// suffixed with the club's name when a set by that name already exists with different bands.
    /// </summary>
    static (ClassBandSet Set, bool Added, bool Renamed) ResolveSet(
        List<ClassBandSet> sets, ClubRaces.RatingList list, string? clubName)
    {
        string name = string.IsNullOrWhiteSpace(list.Name) ? "Class ratings" : list.Name.Trim();
        string suffixed = name + " (" + (string.IsNullOrWhiteSpace(clubName) ? "club" : clubName.Trim()) + ")";

        // A set by the list's name, or one made for this club earlier, with the same bands.
        var mine = sets.FirstOrDefault(s =>
        {
            string n = (s.Name ?? "").Trim();
            // StartsWith on the suffixed name also matches numbered copies such as "Ratings (Club)
            // 2" made by an earlier copy.
            return (string.Equals(n, name, StringComparison.OrdinalIgnoreCase)
                    || n.StartsWith(suffixed, StringComparison.OrdinalIgnoreCase))
                && SameBands(s.Bands, list.Bands);
        });
        if (mine is not null)
            return (mine, false, false);

        // A different set that answers to the same name: the club's goes beside it, never over it.
        var taken = new HashSet<string>(sets.Select(s => (s.Name ?? "").Trim()), StringComparer.OrdinalIgnoreCase);
        string final = name;
        bool renamed = false;
        if (taken.Contains(final))
        {
            renamed = true;
            final = suffixed;
            // Numbering starts at 2 after the plain suffix is taken. For example, "Ratings
            // (Harbour)" is followed by "Ratings (Harbour) 2" and then "Ratings (Harbour) 3".
            for (int n = 2; taken.Contains(final); n++)
                final = $"{suffixed} {n}";
        }
        var created = new ClassBandSet { Name = final, Bands = ToBands(list) };
        // The new set is added to the caller's list, so a later ResolveSet in the same list finds
        // it by name.
        sets.Add(created);
        return (created, true, renamed);
    }

    /// <summary>
    /// Carries a club race into a planned race: its identity for refreshing, its rating list as
    /// a set this phone already holds or one new beside the others, the class whose gun is ours,
    /// the boats from the entry list, and the details the notice printed about the race itself.
    /// </summary>
    internal static Plan Apply(
        Club club, FullRace full, Choices choices,
        List<UpcomingRace> planned, List<ClassBandSet> sets, List<Competitor> competitors,
        string? ourName, string? ourSail)
    {
        var info = full.Race;
        if (!TryDate(info.Date, out var day) || !TryTime(info.StartTime, out var start))
            throw new ArgumentException("The club's race has no day and start time to copy.", nameof(full));

        var plan = new Plan { ClubEntries = full.Entries.Count };

        // Class start times: the gun table, with our class's own gun taken out as ours.
        var classStarts = new List<ClassStart>();
        // Only the first gun per class is kept, case-blind, and a gun whose time will not parse is
        // dropped.
        foreach (var g in info.ClassStarts)
            if (TryTime(g.StartTime, out var at) && !classStarts.Any(x =>
                   string.Equals(x.Class, g.Class, StringComparison.OrdinalIgnoreCase)))
                classStarts.Add(new ClassStart { Class = g.Class, StartTime = at });

        var ourStart = start;
        string ourClass = "";
        // An OurClass that names no gun leaves ourClass empty. The race then starts at the
        // notice's start and keeps every gun.
        if (!string.IsNullOrWhiteSpace(choices.OurClass))
        {
            var g = classStarts.FirstOrDefault(x => string.Equals(
                x.Class, choices.OurClass.Trim(), StringComparison.OrdinalIgnoreCase));
            if (g is not null)
            {
                ourClass = g.Class;
                ourStart = g.StartTime!.Value;
            }
        }
        // With no class of ours, every gun counts as another class's.
        var others = classStarts.Where(g =>
            ourClass.Length == 0 || !string.Equals(g.Class, ourClass, StringComparison.OrdinalIgnoreCase)).ToList();

        // Refresh finds our race by its source and leaves the planned race's own id alone.
        var existing = planned.FirstOrDefault(p =>
            p.IsFromClub && p.ClubCode == club.Code && p.ClubRaceId == info.Id);
        var race = existing ?? new UpcomingRace();
        plan.Refreshed = existing is not null;

        race.Name = info.Name;
        race.Date = day;
        race.StartTime = ourStart;
        race.CourseType = CourseTypes.Normalise(info.CourseType);
        race.RaceDistanceNm = info.DistanceNm;
        race.FromPort = info.FromPort;
        race.ToPort = info.ToPort;
        race.RaceEntryUrl = info.EntryUrl;
        race.ClassStarts = others;
        race.ClubCode = club.Code;
        race.ClubName = club.Name;
        race.ClubRaceId = info.Id;

        if (CourseTypes.IsRegatta(race.CourseType))
        {
            // A regatta runs to its end date; its hours follow from the days it covers.
            race.RaceEndDate = TryDate(info.RaceEndDate, out var end) && end >= day ? end : default;
            race.RacesPerDay = info.RacesPerDay;
            if (race.RaceEndDate != default)
                if (CourseTypes.RegattaDurationHours(day, ourStart, race.RaceEndDate) is int span)
                    race.DurationHours = span;
        }
        else
        {
            race.RaceEndDate = default;
            race.RacesPerDay = 0;
            // A duration of zero in the notice keeps whatever the planned race already had.
            if (info.DurationHours > 0)
                race.DurationHours = info.DurationHours;
        }

        // A list with no bands is not turned into a set, and the race keeps its earlier
        // RatingListId.
        if (full.RatingList is { Bands.Count: > 0 } list)
        {
            var (set, added, renamed) = ResolveSet(sets, list, club.Name);
            race.RatingListId = set.Id;
            plan.Set = set;
            plan.SetAdded = added;
            plan.SetRenamed = renamed;
        }

        // The boats. Ours is found on the row, not asked.
        plan.OurEntry = FindOurEntry(full.Entries, ourName, ourSail);
        if (choices.AddBoats && full.Entries.Count > 0)
        {
            var boats = EntryListMerge.Merge(competitors,
                full.Entries.Select(ToRow), EntryListMerge.IsOurBoat(ourName, ourSail), false, false);
            plan.Boats = boats;
            // The race's fleet is this entry list; rivals no longer on it are dropped.
            race.SelectedFleetIds = [.. boats.Ids];
            // Home rivals are trimmed to the new fleet ids. A rival not on this entry list is
            // dropped from the race.
            race.HomeRivalIds = [.. race.HomeRivalIds.Where(boats.Ids.Contains)];
        }

        // The keys of the rows copied, so a later refresh can tell new entries and withdrawals apart.
        race.ClubEntriesSeen = choices.AddBoats
            ? [.. full.Entries.Select(e => EntryKey(e.Name, e.SailNumber)).Distinct()]
            : null;

        // What the club printed about the race now, so a later number that differs from this
        // one is an edit to carry over rather than a change the user made.
        race.ClubDetailsSeen = SerializeSnapshot(DetailsSnapshot(info));

        if (existing is null)
            planned.Add(race);
        plan.Race = race;
        plan.OurClass = ourClass;
        plan.OurStart = ourStart;
        plan.OtherStarts = others.Count;
        return plan;
    }

    /// <summary>
    /// The race details the club printed, keyed by field; blank fields are left out and each
    /// class gun is keyed by its class in lower case.
    /// </summary>
    internal static Dictionary<string, string> DetailsSnapshot(RaceInfo info)
    {
        var d = new Dictionary<string, string>();

        void Put(string key, string? value)
        {
            if (!string.IsNullOrWhiteSpace(value))
                d[key] = value.Trim();
        }

        Put("name", info.Name);
        Put("date", info.Date);
        Put("start", info.StartTime);
        Put("end", info.RaceEndDate);
        // Zero values are left out like blank text, so a field the club stops printing and one it
        // sets to zero compare the same.
        if (info.RacesPerDay > 0)
            Put("rpd", info.RacesPerDay.ToString(CultureInfo.InvariantCulture));
        if (info.DurationHours > 0)
            Put("dur", info.DurationHours.ToString(CultureInfo.InvariantCulture));
        if (info.DistanceNm > 0)
            Put("dist", info.DistanceNm.ToString("0.###", CultureInfo.InvariantCulture));
        Put("from", info.FromPort);
        Put("to", info.ToPort);
        Put("url", info.EntryUrl);
        foreach (var g in info.ClassStarts)
            if (!string.IsNullOrWhiteSpace(g.Class))
                Put("gun:" + g.Class.Trim().ToLowerInvariant(), g.StartTime);
        return d;
    }

    internal static string SerializeSnapshot(Dictionary<string, string> snapshot) =>
        JsonSerializer.Serialize(snapshot);

    /// <summary>A stored snapshot, or null when there is none or it cannot be read.</summary>
    internal static Dictionary<string, string>? ParseSnapshot(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return null;
        try
        {
            return JsonSerializer.Deserialize<Dictionary<string, string>>(json);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Carries the club's later edits to a race's details into the planned race. A field is only
    /// changed when the club changed it since the last read and the race still holds what the
    /// club printed then, so nothing the user changed is overwritten. Returns how many fields
    /// changed; with no earlier snapshot, only records the current one.
    /// </summary>
    internal static int RefreshDetails(UpcomingRace race, RaceInfo info)
    {
        var now = DetailsSnapshot(info);
        var old = ParseSnapshot(race.ClubDetailsSeen);
        // Without an earlier snapshot no field can be told apart from a user edit, so nothing
        // changes.
        if (old is null)
        {
            race.ClubDetailsSeen = SerializeSnapshot(now);
            return 0;
        }

        bool Changed(string key, string phoneValue, out string newValue)
        {
            // A key missing from either snapshot counts as empty. So a field the club blanked
            // compares as "" against the old value.
            now.TryGetValue(key, out var fresh);
            old.TryGetValue(key, out var before);
            newValue = fresh ?? "";
            // Unchanged at the club means nothing to carry, whatever the phone now holds.
            if (string.Equals(fresh ?? "", before ?? "", StringComparison.Ordinal))
                return false;
            // A field is carried over only if the phone still holds what the club printed last
            // time, compared case-blind. A value the user edited therefore stays put even though
            // the club changed it too.
            return string.Equals(phoneValue.Trim(), before ?? "", StringComparison.OrdinalIgnoreCase);
        }

        int changed = 0;
        if (Changed("name", race.Name ?? "", out var name) && name.Length > 0)
        {
            race.Name = name;
            changed++;
        }
        // Written in the snapshot's own yyyy-MM-dd form so an unchanged day compares equal.
        if (Changed("date", race.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), out var date)
            && TryDate(date, out var day))
        {
            race.Date = day;
            changed++;
        }
        if (Changed("from", race.FromPort ?? "", out var from))
        {
            race.FromPort = from;
            changed++;
        }
        if (Changed("to", race.ToPort ?? "", out var to))
        {
            race.ToPort = to;
            changed++;
        }
        if (Changed("url", race.RaceEntryUrl ?? "", out var url))
        {
            race.RaceEntryUrl = url;
            changed++;
        }

        // Formatted with the same "0.###" invariant pattern as the snapshot, so an unchanged
        // distance compares equal. For example, 12.5 reads "12.5" on both sides.
        string distance = race.RaceDistanceNm > 0
            ? race.RaceDistanceNm.ToString("0.###", CultureInfo.InvariantCulture)
            : "";
        if (Changed("dist", distance, out var newDistance)
            && double.TryParse(newDistance, NumberStyles.Float, CultureInfo.InvariantCulture, out var nm))
        {
            race.RaceDistanceNm = nm;
            changed++;
        }

        // Our start is either the race's start or our class's gun.
        string start = race.StartTime.ToString(@"hh\:mm", CultureInfo.InvariantCulture);
        if (Changed("start", start, out var newStart) && TryTime(newStart, out var startAt))
        {
            race.StartTime = startAt;
            changed++;
        }
        else
        {
            // The race's own start was not carried, so our start may be a class gun instead. The
            // first gun not kept as another class's that changed from exactly our current start
            // moves it.
            foreach (var key in now.Keys.Where(k => k.StartsWith("gun:", StringComparison.Ordinal)
                && !race.ClassStarts.Any(g => string.Equals(
                    "gun:" + (g.Class ?? "").Trim().ToLowerInvariant(), k, StringComparison.Ordinal))))
            {
                // The comparison uses our start as the phone value, so only a gun that printed the
                // time we hold now can move it.
                if (Changed(key, start, out var ourGun) && TryTime(ourGun, out var ourGunAt))
                {
                    race.StartTime = ourGunAt;
                    changed++;
                    break;
                }
            }
        }

        // This runs after our start, and our class's gun is not among race.ClassStarts, because
        // Apply took it out.
        foreach (var g in race.ClassStarts)
        {
            if (g.StartTime.HasValue
                && Changed("gun:" + (g.Class ?? "").Trim().ToLowerInvariant(),
                    g.StartTime.Value.ToString(@"hh\:mm", CultureInfo.InvariantCulture), out var gun)
                && TryTime(gun, out var gunAt))
            {
                g.StartTime = gunAt;
                changed++;
            }
        }

        if (CourseTypes.IsRegatta(race.CourseType))
        {
            string end = race.RaceEndDate != default
                ? race.RaceEndDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                : "";
            // An end date earlier than the race day is ignored rather than stored.
            if (Changed("end", end, out var newEnd) && TryDate(newEnd, out var endDay) && endDay >= race.Date)
            {
                race.RaceEndDate = endDay;
                changed++;
            }
            string perDay = race.RacesPerDay > 0 ? race.RacesPerDay.ToString(CultureInfo.InvariantCulture) : "";
            if (Changed("rpd", perDay, out var newPerDay)
                && int.TryParse(newPerDay, NumberStyles.Integer, CultureInfo.InvariantCulture, out var races))
            {
                race.RacesPerDay = races;
                changed++;
            }
            // Duration is recomputed from the dates only when some field changed in this refresh.
            // An untouched regatta keeps any duration the user set.
            if (changed > 0 && race.RaceEndDate != default
                && CourseTypes.RegattaDurationHours(race.Date, race.StartTime, race.RaceEndDate) is int span)
                race.DurationHours = span;
        }
        else
        {
            string duration = race.DurationHours > 0 ? race.DurationHours.ToString(CultureInfo.InvariantCulture) : "";
            if (Changed("dur", duration, out var newDuration)
                && int.TryParse(newDuration, NumberStyles.Integer, CultureInfo.InvariantCulture, out var hours)
                && hours > 0)
            {
                race.DurationHours = hours;
                changed++;
            }
        }

        // The snapshot is replaced on every refresh, so the next refresh compares against what the
        // club prints now, whatever was carried.
        race.ClubDetailsSeen = SerializeSnapshot(now);
        return changed;
    }

    /// <summary>The key a club entry row is remembered by: name and sail, trimmed and case-blind.</summary>
    internal static string EntryKey(string? name, string? sail) =>
        ((name ?? "").Trim() + "|" + (sail ?? "").Trim()).ToLowerInvariant();

    /// <summary>
    /// What a club entry list now says, applied to a race that was already copied with one.
    /// Rows seen before only update boats already in the fleet; new rows are merged in and
    /// added to the fleet; boats whose rows have gone are reported as withdrawn, never our own.
    /// </summary>
    internal static EntryRefresh RefreshEntries(ClubRaces.FullRace full,
        IEnumerable<string> seen, List<Competitor> competitors, string? ourName, string? ourSail, bool flagLive)
    {
        var seenKeys = new HashSet<string>(seen);
        Func<string, string, bool> isOurs = EntryListMerge.IsOurBoat(ourName, ourSail);

        var known = new List<RaceEntryCsv.Row>();
        var added = new List<RaceEntryCsv.Row>();
        foreach (var e in full.Entries)
        {
            var key = EntryKey(e.Name, e.SailNumber);
            (seenKeys.Contains(key) ? known : added).Add(ToRow(e));
        }

        var result = new EntryRefresh();

        // Rows already seen only update boats the fleet has; any boat the merge made for
        // them is taken back out.
        var beforeFleet = competitors.Select(c => c.Id).ToHashSet();
        // Rows already seen are merged without the live flag, since they are not new to this race.
        var sailed = EntryListMerge.Merge(competitors, known, isOurs, false, true);
        // The merge of rows already seen may create boats for rows the fleet lacks. Any id not
        // present before the merge is removed, so known rows only ever update existing boats.
        competitors.RemoveAll(c => !beforeFleet.Contains(c.Id));
        result.Filled += sailed.Updated;

        var newOnes = EntryListMerge.Merge(competitors, added, isOurs, flagLive, true);
        // Our own row may appear among the added rows. It is subtracted so the count reports only
        // other boats the club added.
        result.NewEntries = added.Count - newOnes.Ours;
        result.Added = newOnes.Added;
        result.Filled += newOnes.Updated;
        foreach (var id in newOnes.Ids)
            result.NewFleetIds.Add(id);

        // A boat the club has dropped since the last read: found by name and sail, or by name
        // when either side has no sail. Our own boat is never withdrawn.
        var currentKeys = new HashSet<string>();
        foreach (var e in full.Entries)
            currentKeys.Add(EntryKey(e.Name, e.SailNumber));
        // An empty entry list now is treated as no answer rather than as every boat withdrawn. No
        // withdrawals are reported and the old keys are kept below.
        if (currentKeys.Count > 0)
            foreach (var key in seenKeys)
            {
                if (currentKeys.Contains(key))
                    continue;
                // A key is name, then the first '|', then sail. A key without a separator is taken
                // as a name with no sail.
                int sep = key.IndexOf('|');
                var name = sep < 0 ? key : key[..sep];
                var sail = sep < 0 ? "" : key[(sep + 1)..];
                // Keys are lower-cased, so isOurs must be case-blind for our own boat to be
                // skipped here.
                if (name.Length == 0 || isOurs(name, sail))
                    continue;
                // The exact name-and-sail match is tried first. Only when that fails does a
                // name-only match count, and only where one side has no sail number.
                var c = competitors.FirstOrDefault(x =>
                          string.Equals(x.Name.Trim(), name, StringComparison.OrdinalIgnoreCase)
                          && string.Equals(x.SailNumber.Trim(), sail, StringComparison.OrdinalIgnoreCase))
                      ?? competitors.FirstOrDefault(x =>
                          string.Equals(x.Name.Trim(), name, StringComparison.OrdinalIgnoreCase)
                          && (sail.Length == 0 || string.IsNullOrWhiteSpace(x.SailNumber)));
                if (c is not null)
                    result.WithdrawnIds.Add(c.Id);
            }

        // What the club prints now is what the next refresh compares against; an empty list
        // keeps the keys seen before.
        if (currentKeys.Count > 0)
            result.Seen = [.. currentKeys];
        else
            result.Seen = [.. seenKeys];
        // An empty Seen only results when there was no list before and none now.
        return result;
    }

    /// <summary>
    /// An entry-list row as an import row, its rating resolved against the rating type the club printed.
    /// </summary>
    internal static RaceEntryCsv.Row ToRow(Entry e)
    {
        var (type, rating, broken, checkedType) = RaceEntryCsv.ResolveRating(
            e.Type, e.Rating > 0 ? e.Rating.ToString("0.###", CultureInfo.InvariantCulture) : "");
        return new RaceEntryCsv.Row(e.Name, e.SailNumber, e.Class, type, rating, broken, checkedType, e.BoatType);
    }

    /// <summary>What one refresh of a club's entry list changed.</summary>
    internal sealed class EntryRefresh
    {
        /// <summary>The entry keys the club prints now, for next time.</summary>
        public List<string> Seen = [];

        /// <summary>Entries the club added since the race was last read, not counting ours.</summary>
        public int NewEntries;

        /// <summary>Boats newly added to the list, and the ids of the new entries' boats.</summary>
        public int Added;
        public HashSet<Guid> NewFleetIds { get; } = [];

        /// <summary>Updates to boats already on the list.</summary>
        public int Filled;

        /// <summary>Boats the club has withdrawn since this race was last read.</summary>
        public HashSet<Guid> WithdrawnIds { get; } = [];

        /// <summary>Whether any boat's own record changed.</summary>
        public bool DirectoryChanged => Added > 0 || Filled > 0;
    }

    /// <summary>The choices a race is copied with.</summary>
    internal sealed class Choices
    {
        /// <summary>The boat's own name for her gun, exactly as the club writes it; empty when unknown.</summary>
        public string OurClass = "";

        /// <summary>Whether the entry list's boats are added to the fleet.</summary>
        public bool AddBoats = true;
    }

    /// <summary>What copying one race did.</summary>
    internal sealed class Plan
    {
        /// <summary>The race is one already planned, refreshed rather than added.</summary>
        public bool Refreshed;

        /// <summary>The set the club's list banded the race by, whether one already held or a fresh one.</summary>
        public ClassBandSet? Set;

        /// <summary>Whether that set is new rather than one the phone already held.</summary>
        public bool SetAdded;

        /// <summary>True when the new set was given a suffixed name beside an existing one.</summary>
        public bool SetRenamed;

        /// <summary>The boats merged from the entry list, or null when none were added.</summary>
        public EntryListMerge.Result? Boats;

        /// <summary>How many boats the club printed.</summary>
        public int ClubEntries;

        /// <summary>Our boat's row in the list, if any.</summary>
        public Entry? OurEntry;

        /// <summary>The start our class got.</summary>
        public TimeSpan OurStart;

        /// <summary>How many other classes' guns the race keeps.</summary>
        public int OtherStarts;

        /// <summary>Whether any boat's own record changed.</summary>
        public bool DirectoryChanged => Boats is not null && Boats.Added + Boats.Updated > 0;

        /// <summary>The planned race that was added or refreshed.</summary>
        public UpcomingRace Race = new();

        /// <summary>Our class as the club names it; empty when it has no gun of its own.</summary>
        public string OurClass = "";
    }
}
