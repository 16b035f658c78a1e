namespace SyneVan;

/// <summary>
/// The club's own artwork for the social links, looked up by name rather than
/// hard-wired to one file.
///
/// Swap a <c>.png</c> under <c>Resources/Images/brandlogos/</c> (keeping the same
/// base name) and everything that carries that icon picks up the new artwork on
/// the next build, with no code change. Give the replacement a different extension
/// or an alias name and point it at the same glyph in <see cref="Aliases"/>.
///
/// A glyph with no artwork in the package simply returns <c>null</c> from
/// <see cref="Source(MenuIcon)"/>.
/// </summary>
public static class BrandLogos
{
    /// <summary>The folder under <c>Resources/Images</c> the artwork files are expected in.</summary>
    public const string Folder = "brandlogos";

    // The logo each social glyph resolves to, keyed by file name without its extension.
    public const string WhatsApp = "whatsapp";
    public const string Instagram = "instagram";
    public const string Facebook = "facebook";
    public const string XMark = "x";
    public const string YouTube = "youtube";
    public const string GooglePlay = "googleplay";
    public const string AppStore = "appstore";

    /// <summary>
    /// Only files with these extensions are discovered. MimeOf labels them.
    /// </summary>
    private static readonly string[] Extensions = { ".png", ".webp", ".jpg", ".jpeg" };

    // A glyph can be known by more than one file name: a logistics record may have stored
    // "twitter" long before the catalogue settled on "x", and "googleplay" / "google-play" are the same
    // brand however they are spelled. Listing the aliases here means a file kept under either name
    // still resolves, without renaming anyone else's artwork.
    private static readonly Dictionary<string, string[]> Aliases = new(StringComparer.OrdinalIgnoreCase)
    {
        [XMark] = new[] { "x", "twitter", "x-twitter" },
        [GooglePlay] = new[] { "googleplay", "google-play", "google_play", "playstore", "play" },
        [AppStore] = new[] { "appstore", "app-store", "app_store", "apple" },
        [WhatsApp] = new[] { "whatsapp", "whats-app" },
    };

    // What each resolved name maps to in the package (or null when there is no artwork for it),
    // so a page rendering the same button repeatedly does not go back to disk every time.
    private static readonly object Gate = new();
    private static readonly Dictionary<string, string?> Resolved = new(StringComparer.OrdinalIgnoreCase);

    private static IReadOnlyList<string>? _all;

    /// <summary>
    /// Resolves a logo's base name to the file in the app package holding it, trying the exact
    /// name first and then any alias, whatever its extension.
    /// </summary>
    public static string? FileFor(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;

        // One lock guards both caches and the one-off discovery, so concurrent callers do not both
        // scan the folder.
        lock (Gate)
        {
            if (Resolved.TryGetValue(name, out string? hit)) return hit;

            // The folder is scanned once per process. Files that appear later are not seen.
            IReadOnlyList<string> all = _all ??= Discover();
            // Aliases are tried in the order listed. A name with no alias entry is tried as
            // itself.
            string[] candidates = Aliases.TryGetValue(name, out string[]? alt) ? alt : new[] { name };

            string? found = null;
            foreach (string candidate in candidates)
            {
                found = all.FirstOrDefault(f => string.Equals(
                    Path.GetFileNameWithoutExtension(f), candidate, StringComparison.OrdinalIgnoreCase));
                if (found != null) break;
            }

            // A miss is cached as null too, so a missing logo is not searched for again.
            Resolved[name] = found;
            return found;
        }
    }

    /// <summary>The logo resolving for this glyph, or <c>null</c> for a glyph with no artwork. </summary>
    public static string? NameFor(MenuIcon icon) => icon switch
    {
        MenuIcon.Chat => WhatsApp,
        MenuIcon.Instagram => Instagram,
        MenuIcon.Facebook => Facebook,
        MenuIcon.X => XMark,
        MenuIcon.YouTube => YouTube,
        _ => null,
    };

    /// <summary>Whether there is artwork for this social glyph at all.</summary>
    public static bool Has(MenuIcon icon) => FileFor(NameFor(icon) ?? "") != null;

    /// <summary>The package path of one logo's file.</summary>
    public static string PackagePath(string fileName) => $"{Folder}/{fileName}";

    /// <summary>
    /// One logo as an image, read through a stream straight out of the app package,
    /// or <c>null</c> when there is no artwork for it.
    /// </summary>
    public static ImageSource? Source(string name)
    {
        string? file = FileFor(name);
        if (file == null) return null;
        string path = PackagePath(file);
        // The package file is opened each time the image loads, not here.
        return ImageSource.FromStream(_ => FileSystem.OpenAppPackageFileAsync(path));
    }

    public static ImageSource? Source(MenuIcon icon)
        => NameFor(icon) is { } name ? Source(name) : null;

    // The logos in their encoded form, bytes read once.
    private static readonly Dictionary<string, string?> DataUris = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// One logo as a <c>data:</c> URI, or <c>null</c> when there is no artwork for it or it cannot be read.
    /// The answer is kept, so the package is opened once per logo.
    /// </summary>
    public static string? DataUri(string name)
    {
        // The lock is released while the package is read, so a slow read does not block other
        // lookups. Two callers may both read, and they store the same answer.
        lock (Gate)
        {
            if (DataUris.TryGetValue(name, out string? hit)) return hit;
        }

        string? uri = null;
        try
        {
            string? file = FileFor(name);
            if (file != null)
            {
                using Stream? s = FileSystem.OpenAppPackageFileAsync(PackagePath(file)).GetAwaiter().GetResult();
                using var ms = new MemoryStream();
                s.CopyTo(ms);
                byte[] bytes = ms.ToArray();
                // An empty file counts as no artwork.
                if (bytes.Length > 0) uri = $"data:{MimeOf(file)};base64,{Convert.ToBase64String(bytes)}";
            }
        }
        catch
        {
            // Any read failure is cached as null and not retried.
            uri = null;
        }

        lock (Gate) DataUris[name] = uri;
        return uri;
    }

    /// <summary>
    /// Any other extension is labelled PNG.
    /// </summary>
    private static string MimeOf(string fileName) => Path.GetExtension(fileName).ToLowerInvariant() switch
    {
        ".webp" => "image/webp",
        ".jpg" or ".jpeg" => "image/jpeg",
        _ => "image/png",
    };

    /// <summary>
    /// Every readable image directly under the folder beside the app.
    /// </summary>
    private static IReadOnlyList<string> Discover()
    {
        var files = new List<string>();

        if (files.Count == 0)
        {
            try
            {
                string local = Path.Combine(AppContext.BaseDirectory, Folder);
                if (Directory.Exists(local))
                {
                    foreach (string p in Directory.GetFiles(local))
                    {
                        string f = Path.GetFileName(p);
                        if (!string.IsNullOrWhiteSpace(f)) files.Add(f);
                    }
                }
            }
            catch
            {
            }
        }

        // The list is sorted case-insensitively, so a base name held under two extensions resolves
        // to the first one alphabetically: "x.jpg" before "x.png".
        return files
            .Where(f => !string.IsNullOrWhiteSpace(f))
            .Where(f => Extensions.Contains(Path.GetExtension(f), StringComparer.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}
