namespace SyneVan;

/// <summary>
/// Picks which known crew member this device belongs to, or creates the
/// first one on a device that knows nobody yet.
/// </summary>
public static class ProfilePicker
{
    /// <summary>
    /// The first-run welcome prompt.
    /// </summary>
    internal const string WelcomeTitle = "Welcome to SyneVan";
    internal const string WelcomeBody = "Please add your name to get started.";
    internal const string WelcomeContinue = "Continue";
    internal const string WelcomePlaceholder = "Your name";

    /// <summary>
    /// The profile created on the first-run splash, for the next screen to
    /// take once.
    /// </summary>
    internal static CrewMember? CreatedOnSplash { get; set; }

    /// <summary>
    /// Reads and clears, so the created profile is handed over at most once.
    /// </summary>
    internal static CrewMember? TakeCreatedOnSplash()
    {
        var created = CreatedOnSplash;
        CreatedOnSplash = null;
        return created;
    }

    /// <summary>
    /// Whether the device has no profile and knows no crew at all.
    /// </summary>
    internal static bool NeedsFirstName()
        => !AppSettings.MyCrewId.HasValue && FileManager.LoadAllKnownCrew().Count == 0;

    public static async Task<CrewMember?> PickAsync(Page host)
    {
        // Everyone this device has met; picking someone restores their role
        // on the current boat.
        var allCrew = FileManager.LoadAllKnownCrew().OrderBy(c => c.DisplayName, StringComparer.OrdinalIgnoreCase).ToList();
        // With nobody known, the picker turns into the first-run prompt.
        if (allCrew.Count == 0)
            return await CreateFirstCrewMemberAsync(host);

        var options = CrewNames.UniqueLabels(allCrew.Select(c => c.DisplayName)).ToArray();
        // "Clear profile" is only worth showing when there's a profile to clear.
        string? clearText = AppSettings.MyCrewId.HasValue ? "Clear profile" : null;
        var choice = await Dialogs.ShowSheet(host, "I am…", "Cancel", clearText, options);
        // A dismissed sheet gives null or empty, and is treated as Cancel.
        if (string.IsNullOrEmpty(choice) || choice == "Cancel")
            return null;

        // When clearText is null this never matches a real name, because the choice is not empty.
        if (choice == clearText)
        {
            AppSettings.MyCrewId = null;
        }
        else
        {
            // Names are shown in the same order as allCrew, so the index maps back; a repeated
            // display name is numbered, so it maps back to the person picked.
            int index = Array.IndexOf(options, choice);
            if (index >= 0)
            {
                AppSettings.MyCrewId = allCrew[index].Id;
                PersonStore.RestoreOntoCurrentBoat();
            }
        }
        // Picking or clearing always returns null; only a newly created first member is ever
        // returned.
        return null;
    }

    /// <summary>
    /// First run: ask for a name and build the first person from it.
    /// </summary>
    static async Task<CrewMember?> CreateFirstCrewMemberAsync(Page host)
    {
        string? name = await Dialogs.ShowPrompt(host, WelcomeTitle, WelcomeBody,
            WelcomeContinue, placeholder: WelcomePlaceholder);
        name = (name ?? "").Trim();
        if (name.Length == 0) return null;

        return AddFirstCrewMember(name);
    }

    /// <summary>
    /// Creates the device's first crew profile and makes it mine, and the
    /// boat's owner when the boat has none yet.
    /// </summary>
    internal static CrewMember AddFirstCrewMember(string name)
    {
        name = name.Trim();
        // Splits at the first space: "Ana de Souza" gives Name "Ana" and Surname "de Souza".
        int split = name.IndexOf(' ');
        var member = new CrewMember
        {
            Name = split < 0 ? name : name[..split],
            Surname = split < 0 ? "" : name[(split + 1)..].Trim(),
        };
        AppSettings.MyCrewId = member.Id;
        // An existing boat owner is never replaced.
        if (AppSettings.BoatOwnerCrewId == null)
            AppSettings.BoatOwnerCrewId = member.Id;
        // Replaces the known-crew list with just this member; it is only reached when that list is
        // empty.
        FileManager.SaveAllKnownCrew(new List<CrewMember> { member });
        return member;
    }
}
