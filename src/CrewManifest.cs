namespace SyneVan;

/// <summary>
/// The boat's crew manifest.
///
/// The vessel details, the voyage, then one entry per person with the passport
/// details a border agency asks for, built into a PDF.
/// </summary>
public static class CrewManifest
{
    // The race crew, each replaced by their full record from the directory where
    // one exists, sorted by surname (or name when there is no surname).
    private static List<CrewMember> ManifestCrew()
    {
        // ToDictionary throws on duplicate ids in the directory.
        var directory = FileManager.LoadAllKnownCrew().ToDictionary(c => c.Id);
        // Race-crew entries missing from the directory still print, with whatever fields they
        // carry.
        return FileManager.LoadRaceCrew()
            .Select(rc => directory.TryGetValue(rc.Id, out var full) ? full : rc)
            .OrderBy(c => string.IsNullOrWhiteSpace(c.Surname) ? c.Name : c.Surname, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// The boat's manifest roster — the exact crew the manifest prints.
    /// </summary>
    internal static IReadOnlyList<CrewMember> ManifestMembers() => ManifestCrew();

    /// <summary>The vessel's details on the manifest.</summary>
    public static IReadOnlyList<Row> Vessel() =>
    [
        new("Name", AppSettings.BoatName),
        new("Flag", AppSettings.BoatFlag),
        new("Sail number", AppSettings.SailNumber),
        new("MMSI", AppSettings.Mmsi),
        new("Class", AppSettings.BoatClass),
        new("Type", AppSettings.BoatType),
        new($"Length ({AppSettings.LengthUnitLabel})",
            AppSettings.BoatLengthMeters > 0
                ? AppSettings.MetresToDisplay(AppSettings.BoatLengthMeters).ToString("0.##")
                : ""),
        new("Home port", AppSettings.HomePort),
    ];

    public static IReadOnlyList<Row> Voyage()
    {
        var cfg = WatchSystemConfig.LoadFromPreferences();
        return
        [
            new("From", cfg.LastPort),
            new("To", cfg.NextPort),
            new("Race / passage", cfg.RaceName),
            new("Departure", cfg.RaceDate == default ? "" : cfg.EffectiveRaceStart.ToString("dd MMM yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture)),
        ];
    }

    /// <summary>
    /// One entry per person, in manifest order. The heading numbers and names
    /// them — "3. Surname, Name".
    /// </summary>
    public static IReadOnlyList<Person> People()
    {
        var crew = ManifestCrew();
        var people = new List<Person>(crew.Count);
        for (var i = 0; i < crew.Count; i++)
        {
            var c = crew[i];
            // With no surname the heading is just the name, with no dangling comma.
            var name = string.IsNullOrWhiteSpace(c.Surname) ? c.Name : $"{c.Surname}, {c.Name}";
            people.Add(new Person(
                Heading: $"{i + 1}. {name}",
                Rows:
                [
                    new("Date of birth", FormatDate(c.DateOfBirth)),
                    new("Place of birth", c.PlaceOfBirth),
                    new("Nationality", c.Nationality),
                    new("Passport no.", c.PassportNumber),
                    new("Passport expiry", FormatDate(c.PassportExpiry)),
                    new("Phone", c.Phone),
                    new("Emergency contact", FormatIce(c)),
                ]));
        }
        return people;
    }

    internal static CrewManifestPdf.Result BuildPdf() => CrewManifestPdf.Build(
        AppSettings.BoatName,
        Vessel().Select(r => (r.Label, r.Value)).ToList(),
        Voyage().Select(r => (r.Label, r.Value)).ToList(),
        People().Select(p => (p.Heading, (IReadOnlyList<(string Label, string Value)>)p.Rows.Select(r => (r.Label, r.Value)).ToList())).ToList(),
        DateTime.Now);

    /// <summary>
    /// Writes the PDF to the cache directory under a dated name and returns its path.
    /// </summary>
    internal static string WritePdfToCache(byte[] pdf)
    {
        // Remove earlier copies first, so only the newest build stays on disk.
        DeleteSharedCopies();
        var stem = FileNameStem(AppSettings.BoatName);
        var name = "crew-manifest-"
            + (stem.Length > 0 ? stem + "-" : "")
            + DateTime.Now.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture)
            + ".pdf";
        var path = Path.Combine(FileSystem.CacheDirectory, name);
        // Same boat and day overwrite one file; the earlier delete clears other days' and boats'
        // copies.
        File.WriteAllBytes(path, pdf);
        return path;
    }

    /// <summary>
    /// Deletes previously written manifest PDFs from the cache directory.
    /// Best effort — a locked or already-purged file is simply skipped.
    /// </summary>
    internal static void DeleteSharedCopies()
    {
        try
        {
            // The pattern matches the names WritePdfToCache writes, so other cache files are left
            // alone.
            foreach (var f in Directory.GetFiles(FileSystem.CacheDirectory, "crew-manifest-*.pdf"))
            {
                try { File.Delete(f); } catch { }
            }
        }
        catch { }
    }

    // The boat's name is free text: keep letters and digits in lower case and
    // collapse anything else to a single dash.
    private static string FileNameStem(string? boatName)
    {
        var sb = new System.Text.StringBuilder();
        var s = (boatName ?? "").Trim();
        for (var i = 0; i < s.Length; i++)
        {
            var c = s[i];
            if (char.IsLetterOrDigit(c))
                sb.Append(char.ToLowerInvariant(c));
            else if (sb.Length > 0 && sb[^1] != '-')
                sb.Append('-');
        }
        // A name with no letters or digits gives an empty stem, and the file name then omits it.
        return sb.ToString().Trim('-');
    }

    private static string FormatIce(CrewMember c)
    {
        var who = c.EmergencyContactName?.Trim() ?? "";
        if (!string.IsNullOrWhiteSpace(c.EmergencyContactRelationship))
            who = string.IsNullOrWhiteSpace(who) ? c.EmergencyContactRelationship.Trim() : $"{who} ({c.EmergencyContactRelationship.Trim()})";
        var phone = c.EmergencyContactPhone?.Trim() ?? "";
        // With neither name nor relationship only the phone prints, possibly empty.
        if (string.IsNullOrWhiteSpace(who)) return phone;
        return string.IsNullOrWhiteSpace(phone) ? who : $"{who} · {phone}";
    }

    // "15 Jul 1980": unambiguous for people reading it, whatever their locale.
    private static string FormatDate(DateTime dt) =>
        dt == default ? "" : dt.ToString("dd MMM yyyy", System.Globalization.CultureInfo.InvariantCulture);

    internal static List<(string Label, string Value)> ToPairs(IReadOnlyList<Row> rows) =>
        rows.Select(r => (r.Label, r.Value)).ToList();

    public readonly record struct Row(string Label, string Value);

    public sealed record Person(string Heading, IReadOnlyList<Row> Rows);
}
