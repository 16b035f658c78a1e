using System;
using System.IO;
using Microsoft.Maui.Storage;

namespace SyneVan;

/// <summary>Cleans the app's own share copies out of the cache directory. Every pattern matches only files the app wrote.</summary>
internal static class ShareCopies
{
    private const string StatePattern = "synevan-state-*.json";
    private const string DataPattern = "synevan-crew-*.json";
    private const string ManifestPattern = "crew-manifest-*.pdf";

    /// <summary>Deletes every state and crew-data copy. Manifests stay.</summary>
    internal static void DeleteBoatAndDataFiles() => Delete(TimeSpan.Zero, StatePattern, DataPattern);

    /// <summary>Deletes every state, crew-data and manifest copy.</summary>
    internal static void DeleteAll() => Delete(TimeSpan.Zero, StatePattern, DataPattern, ManifestPattern);

    /// <summary>
    /// Deletes only copies last written before now minus age; a zero age deletes every matching
    /// copy regardless of time.
    /// </summary>
    internal static void DeleteOlderThan(TimeSpan age) => Delete(age, StatePattern, DataPattern, ManifestPattern);

    private static void Delete(TimeSpan age, params string[] patterns)
    {
        try
        {
            // Any failure reaching the cache directory is swallowed, so cleanup never throws into
            // the caller.
            var dir = FileSystem.CacheDirectory;
            if (!Directory.Exists(dir)) return;
            var cutoff = DateTime.UtcNow - age;
            foreach (var pattern in patterns)
                foreach (var file in Directory.GetFiles(dir, pattern))
                    try { if (age == TimeSpan.Zero || File.GetLastWriteTimeUtc(file) < cutoff) File.Delete(file); }
                    catch (Exception) { }
        }
        catch (Exception) { }
    }
}
