/*
 * Turns the boat's stored website, social handles, WhatsApp group link and team extra links into
 * absolute URLs for menus. Each setting is normalised and then kept only if the result is
 * non-blank. The order is fixed: website, Instagram, Facebook, X, YouTube, then WhatsApp, then the
 * extra links. CurrentTargets pairs each entry with an icon and includes WhatsApp, while
 * CurrentLinks has no icons and leaves WhatsApp out.
 */
namespace SyneVan;

/// <summary>Shared link-normalisation helpers: resolve @handle / bare values against
/// each platform URL base and prepend https:// where a site URL lacks a scheme.</summary>
public static class BoatLinks
{
    public static string NormaliseHandle(string? raw, string baseUrl)
    {
        var v = (raw ?? "").Trim();
        if (v.Length == 0) return "";
        if (v.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || v.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return v;
        // TrimStart removes every leading '@' or '/' in any mix, so "//@crew" also becomes "crew".
        return baseUrl + v.TrimStart('@', '/');
    }

    public static string NormaliseWebsite(string? raw)
    {
        var v = (raw ?? "").Trim();
        if (v.Length == 0) return v;
        if (v.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || v.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return v;
        return "https://" + v;
    }


    public static string NormaliseGroupLink(string? raw) => NormaliseWebsite(raw);

    /// <summary>Every configured boat target as {icon, label, url} — Website/Instagram/
    /// Facebook/X/YouTube, then the WhatsApp group, then the team's extra links.</summary>
    public static List<(MenuIcon Icon, string Label, string Url)> CurrentTargets()
    {
        var list = new List<(MenuIcon, string, string)>();
        AddTarget(list, MenuIcon.Web,       "Website",   NormaliseWebsite(AppSettings.BoatWebsite));
        AddTarget(list, MenuIcon.Instagram, "Instagram", NormaliseHandle(AppSettings.BoatInstagram, "https://instagram.com/"));
        AddTarget(list, MenuIcon.Facebook,  "Facebook",  NormaliseHandle(AppSettings.BoatFacebook,  "https://facebook.com/"));
        AddTarget(list, MenuIcon.X,         "X",         NormaliseHandle(AppSettings.BoatTwitter,    "https://x.com/"));
        AddTarget(list, MenuIcon.YouTube,   "YouTube",   NormaliseHandle(AppSettings.BoatYouTube,    "https://youtube.com/"));
        AddTarget(list, MenuIcon.Chat,      "WhatsApp",  NormaliseGroupLink(AppSettings.BoatWhatsAppGroupLink));
        // Extra links always get the Web icon, whatever site they point to.
        foreach (var (label, url) in ExtraTargets())
            AddTarget(list, MenuIcon.Web, label, url);
        return list;
    }

    // Team-defined extra socials beyond the fixed five.
    private static List<(string Label, string Url)> ExtraTargets() =>
        FileManager.LoadBoatExtraLinks()
            .Select(l => ((l.Label ?? "").Trim(), NormaliseWebsite(l.Url)))
            .Where(l => l.Item1.Length > 0 && l.Item2.Length > 0)
            .ToList();

    private static void AddTarget(List<(MenuIcon, string, string)> list, MenuIcon icon, string label, string url)
    {
        // A blank URL drops the entry, so an unset setting adds no menu item.
        if (!string.IsNullOrWhiteSpace(url)) list.Add((icon, label, url));
    }

    public static List<(string Label, string Url)> CurrentLinks()
    {
        var list = new List<(string, string)>();
        Add(list, "Website", NormaliseWebsite(AppSettings.BoatWebsite));
        Add(list, "Instagram", NormaliseHandle(AppSettings.BoatInstagram, "https://instagram.com/"));
        Add(list, "Facebook", NormaliseHandle(AppSettings.BoatFacebook, "https://facebook.com/"));
        Add(list, "X", NormaliseHandle(AppSettings.BoatTwitter, "https://x.com/"));
        Add(list, "YouTube", NormaliseHandle(AppSettings.BoatYouTube, "https://youtube.com/"));
        // ExtraTargets has already removed extras whose label or URL is empty.
        foreach (var extra in ExtraTargets())
            Add(list, extra.Label, extra.Url);
        return list;
    }

    private static void Add(List<(string, string)> list, string label, string url)
    {
        if (!string.IsNullOrWhiteSpace(url)) list.Add((label, url));
    }
}
