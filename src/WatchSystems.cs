using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Maui.Storage;

namespace SyneVan;

/// <summary>
/// Loader for the bundled watch systems (WatchSystems.json). Custom systems
/// come from FileManager.LoadVisibleCustomSystems; LoadAllAsync merges both sets,
/// with a custom entry overriding any bundled system that shares its code.
/// </summary>
public static class WatchSystems
{
    private static List<WatchSystemDefinition>? _bundledCache;

    public static async Task<List<WatchSystemDefinition>> LoadAllAsync()
    {
        var bundled = await LoadBundledAsync();
        var custom = FileManager.LoadVisibleCustomSystems();

        // Copy the list so the RemoveAll below never edits the shared bundled cache.
        var result = new List<WatchSystemDefinition>(bundled);
        foreach (var c in custom)
        {
            // Matching ignores case, so a custom "ABC" replaces a bundled "abc". A replaced system
            // moves to the end of the list. If two custom systems share a code, the later one
            // wins.
            result.RemoveAll(x => string.Equals(x.Code, c.Code, StringComparison.OrdinalIgnoreCase));
            result.Add(c);
        }
        return result;
    }

    public static async Task<WatchSystemDefinition?> FindAsync(string code)
    {
        // A null or empty code returns null without loading anything.
        if (string.IsNullOrEmpty(code)) return null;
        var hit = (await LoadAllAsync())
            .FirstOrDefault(w => string.Equals(w.Code, code, StringComparison.OrdinalIgnoreCase));
        if (hit != null) return hit;
        // Not among the visible systems: fall back to every listed custom system.
        return FileManager.LoadAllListedCustomSystems()
            .FirstOrDefault(w => string.Equals(w.Code, code, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Callers get a fresh list, so changing it leaves the cache untouched.
    /// </summary>
    public static async Task<List<WatchSystemDefinition>> LoadStandardAsync()
        => new(await LoadBundledAsync());

    /// <summary>
    /// The bundled (standard, non-custom) system codes — used to tell a customised bundled system
    /// apart from a genuinely custom one.
    /// </summary>
    public static async Task<HashSet<string>> StandardCodesAsync()
        => new((await LoadBundledAsync()).Select(b => b.Code), StringComparer.OrdinalIgnoreCase);

    private static async Task<List<WatchSystemDefinition>> LoadBundledAsync()
    {
        // Once set, the cache is reused, even when empty, so the package file is read only once.
        if (_bundledCache != null) return _bundledCache;
        try
        {
            using var stream = await FileSystem.OpenAppPackageFileAsync("WatchSystems.json");
            using var reader = new StreamReader(stream);
            var json = await reader.ReadToEndAsync();
            var bundled = JsonSerializer.Deserialize<List<WatchSystemDefinition>>(json) ?? new();
            // Flag every entry loaded from the package file as built-in.
            foreach (var b in bundled) b.IsBuiltIn = true;
            _bundledCache = bundled;
        }
        catch (FileNotFoundException)
        {
            // A missing package file gives an empty standard set rather than an error.
            _bundledCache = new();
        }
        return _bundledCache;
    }
}
