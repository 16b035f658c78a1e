using System.Text.Json;
using Microsoft.Maui.Storage;
namespace SyneVan;
/// <summary>A named list of preparation jobs you can load in one tap (e.g. "Ready
/// for the Irish Sea").</summary>
public class JobTemplate
{
    /// <summary>
    /// Guards the one-time load of the bundled file, so concurrent first callers read and parse it
    /// only once.
    /// </summary>
    private static readonly object _bundledPersonalGate = new();
    private static List<JobTemplate>? _bundledPersonal;
    private static readonly List<string> AllRacesJobTexts = new()
    {
        "Check weather and tides",
        "Check fuel",
        "Crew roles",
        "Sail choice",
        "Rig settings",
        "Class flag",
        "Bilge",
        "Reef lines",
        "Batten tension",
        "Dehumidifier",
        "Power cable",
        "Sail cover",
    };
    private static readonly List<string> OffshoreJobTexts = new()
    {
        "Life raft",
        "Jack stays",
        "Brief crew on watch system",
        "Pre race declarations",
    };
    private static readonly List<string> GalleyJobTexts = new()
    {
        "Water", "Meals", "Snacks", "Bowls, cups, cutlery", "Tea, coffee, milk, sugar",
        "Saucepans", "Check gas bottles", "Oven glove", "Stove lighters", "Kettle",
        "Washing up liquid", "Hand sanitiser", "Loo roll", "Bin bags", "Wet wipes",
    };
    private static readonly List<string> SafetyEquipmentJobTexts = new()
    {
        "Fit and check lifejackets for the crew aboard",
        "Check flares are in date",
        "Check fire extinguishers",
        "Brief crew on man-overboard drill",
        "Check first aid kit is stocked",
        "EPIRB",
    };

    // The original baked-in default content. Kept purely so the one-time seed
    // migration can recognise *untouched* copies of it on an existing phone — a
    // copy a racer has edited no longer matches and is left alone.
    private static readonly List<string> LegacyGeneralJobTexts = new()
    {
        "Check weather forecast", "Brief crew on plan and watch system",
        "Check fuel and water levels", "Stow loose gear below and on deck", "Check engine oil and belts",
    };
    private static readonly List<string> LegacyOffshoreJobTexts = new()
    {
        "Check life raft is in date and secured", "Test EPIRB / personal locator beacons",
        "Rig jacklines and check clip-on points", "Prepare grab bag",
        "Log passage plan and ETAs ashore", "Check bilge pumps, manual and electric",
    };
    private static readonly List<string> LegacySafetyJobTexts = new()
    {
        "Fit and check lifejackets for the crew aboard", "Check flares are in date",
        "Check fire extinguishers", "Brief crew on man-overboard drill", "Check first aid kit is stocked",
    };

    /// <summary>
    /// A fresh Guid per instance, so copies made by PersonalDefaults and Defaults never share an Id
    /// with the cached bundled list.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public List<string> JobTexts { get; set; } = new();

    /// <summary>True when every job of this list is present in the given listed set
    /// (an empty template is never "loaded" — there is nothing to look for).</summary>
    public bool IsLoadedOnto(IEnumerable<string> listed)
    {
        // An empty template would otherwise pass every check below and count as loaded onto any
        // list.
        if (JobTexts.Count == 0) return false;
        // Matching ignores case and surrounding spaces, and null texts count as empty, so " bilge"
        // listed satisfies "Bilge".
        var count = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var t in listed)
        {
            var key = (t ?? "").Trim();
            count[key] = count.TryGetValue(key, out var n) ? n + 1 : 1;
        }
        // Duplicates are counted, e.g. a template holding "Water" twice needs "Water" listed at
        // least twice.
        foreach (var group in JobTexts.GroupBy(x => (x ?? "").Trim(), StringComparer.OrdinalIgnoreCase))
        {
            // A job the template holds more than once must be listed as often.
            if (!count.TryGetValue(group.Key, out var have) || have < group.Count()) return false;
        }
        return true;
    }

    /// <summary>Starter content for Preparation planning templates.</summary>
    public static List<JobTemplate> Defaults()
    {
        return new List<JobTemplate>
        {
            new() { Name = "All Races", JobTexts = new List<string>(AllRacesJobTexts) },
            new() { Name = "Offshore", JobTexts = new List<string>(OffshoreJobTexts) },
            new() { Name = "Safety Equipment", JobTexts = new List<string>(SafetyEquipmentJobTexts) },
            new() { Name = "Galley", JobTexts = new List<string>(GalleyJobTexts) },
        };
    }

    /// <summary>The personal-tab starter list — deep copies of the bundled
    /// <c>PreparationTemplates.json</c>, so edits never reach the cached copy.</summary>
    public static List<JobTemplate> PersonalDefaults()
    {
        // Copies the job lists so edits to a returned template cannot change the cached bundled
        // one.
        return LoadBundledPersonal().Select(t => new JobTemplate { Name = t.Name, JobTexts = new List<string>(t.JobTexts) }).ToList();
    }
    private static List<JobTemplate> LoadBundledPersonal()
    {
        lock (_bundledPersonalGate)
        {
            // Only a successful load is cached; after a failure the next call tries the file
            // again.
            if (_bundledPersonal != null) return _bundledPersonal;
            try
            {
                // Task.Run lets the synchronous caller wait on the async package read off the
                // calling context, so the wait does not deadlock on the UI thread.
                var json = Task.Run(async () =>
                {
                    using var stream = await FileSystem.OpenAppPackageFileAsync("PreparationTemplates.json");
                    using var reader = new StreamReader(stream);
                    return await reader.ReadToEndAsync();
                }).GetAwaiter().GetResult();
                var list = JsonSerializer.Deserialize<List<JobTemplate>>(json) ?? new();
                // A JSON entry without JobTexts deserialises to null, and later code assumes a
                // non-null list.
                foreach (var t in list) t.JobTexts ??= new();
                _bundledPersonal = list;
                return list;
            }
            catch (Exception ex)
            {
                // A missing or malformed file is logged and gives an empty starter list instead of
                // throwing.
                CrashLog.Record("Preparation starter list", ex);
                return new();
            }
        }
    }

    /// <summary>Retires the baked-in template content that already landed on this
    /// phone: an untouched "General" becomes "All Races", an untouched "Offshore"
    /// gets the new jobs, an untouched "Safety" becomes "Safety Equipment" with
    /// "EPIRB" added, and "Galley" is added when missing. Anything a racer edited
    /// survives untouched. Returns whether anything changed, so the caller can
    /// write the templates back exactly once.</summary>
    public static bool MigrateSeedContent(List<JobTemplate> templates)
    {
        var changed = false;

        // Only an exact, order-sensitive match of the legacy jobs is migrated; any edit, reorder
        // or added job leaves the template alone. Name matching ignores case.
        var general = templates.FirstOrDefault(t => string.Equals(t.Name, "General", StringComparison.OrdinalIgnoreCase) && t.JobTexts.SequenceEqual(LegacyGeneralJobTexts));
        if (general != null) { general.Name = "All Races"; general.JobTexts = new List<string>(AllRacesJobTexts); changed = true; }

        var offshore = templates.FirstOrDefault(t => string.Equals(t.Name, "Offshore", StringComparison.OrdinalIgnoreCase) && t.JobTexts.SequenceEqual(LegacyOffshoreJobTexts));
        if (offshore != null) { offshore.JobTexts = new List<string>(OffshoreJobTexts); changed = true; }

        var safety = templates.FirstOrDefault(t => string.Equals(t.Name, "Safety", StringComparison.OrdinalIgnoreCase) && t.JobTexts.SequenceEqual(LegacySafetyJobTexts));
        // Safety keeps its existing list and only gains "EPIRB", which reproduces
        // SafetyEquipmentJobTexts exactly.
        if (safety != null) { safety.Name = "Safety Equipment"; safety.JobTexts.Add("EPIRB"); changed = true; }

        // Galley is added whenever no template of that name exists, so a deleted Galley comes back
        // on each run.
        if (!templates.Any(t => string.Equals(t.Name, "Galley", StringComparison.OrdinalIgnoreCase)))
        {
            templates.Add(new JobTemplate { Name = "Galley", JobTexts = new List<string>(GalleyJobTexts) });
            changed = true;
        }

        // Running again after a save changes nothing for the renamed templates, since their names
        // no longer match the legacy ones.
        return changed;
    }
}
