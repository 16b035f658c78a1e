using System;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Controls;
using Application = Microsoft.Maui.Controls.Application;

namespace SyneVan;

/// <summary>
/// Resolves the app's colour palette and applies it by rewriting the shared <c>Brand*</c> resources the
/// UI binds to. <see cref="PaletteChanged"/> lets hand-drawn surfaces repaint from the new values too.
///
/// Auto mode recomputes daylight from sunrise/sunset at the configured location, falling back to a clock
/// or season guess. Explicit Day/Night ignore the sun.
/// </summary>
public static class ThemeService
{
    public static event Action? PaletteChanged;

    /// <summary>The last mode applied, so a resource pass is skipped when nothing changed — cheap enough
    /// for per-second calls, which keeps Auto tracking the sun without restyling every time.</summary>
    private static ThemeMode _lastApplied = (ThemeMode)(-1);
    private static bool _lastEffectiveDay;

    /// <summary>Apply the configured theme. Call at startup, on a theme change, and on each Auto tick.</summary>
    public static void ApplyFromSettings()
    {
        var mode = AppSettings.ThemeMode;
        var day = ResolveDayMode(mode);
        // Both the mode and the resolved day flag must match to skip the pass. In Auto the mode
        // stays the same while daylight flips, so checking the mode alone would never follow the
        // sun.
        if (mode == _lastApplied && day == _lastEffectiveDay) return;
        _lastApplied = mode;
        _lastEffectiveDay = day;
        ApplyPalette(day ? Day : Night);
    }

    /// <summary>Re-resolve on dawn/dusk in Auto mode, leaving explicit modes untouched (a fixed palette
    /// can't change).</summary>
    public static void ReevaluateAuto()
    {
        // Explicit Day and Night have already been applied, and nothing here can change them.
        if (AppSettings.ThemeMode != ThemeMode.Auto) return;
        ApplyFromSettings();
    }

    private static bool ResolveDayMode(ThemeMode mode) => mode switch
    {
        ThemeMode.Day => true,
        ThemeMode.Night => false,
        _ => IsDaylightNow(),
    };

    /// <summary>True between today's computed sunrise and sunset. With no location falls back to a clock
    /// guess; when the sun doesn't rise or set that day, falls back to a latitude-aware season guess.</summary>
    private static bool IsDaylightNow()
    {
        var now = DateTime.Now;
        var config = TryLoadConfig();
        var lat = config?.EffectiveLatitude ?? 0;
        var lon = config?.EffectiveLongitude ?? 0;
        // A zero latitude and longitude is taken as no configured location, which also covers a
        // missing or unreadable config. A real fix at exactly 0,0 would get the clock guess too.
        if (lat == 0 && lon == 0)
        {
            int h = now.Hour;
            // With no location, daylight is 07:00 up to but not including 19:00 local time.
            return h >= 7 && h < 19;
        }

        var (dawn, dusk) = SunCalc.Compute(now.Date, lat, lon);
        // Either bound can be missing when the sun stays up or down all day at this latitude.
        // April to September then counts as summer in the north and winter in the south, so a
        // polar day reads as daylight in both hemispheres.
        if (dawn is not { } d || dusk is not { } k)
        {
            int m = now.Month;
            bool northernSummer = m >= 4 && m <= 9;
            return northernSummer == (lat >= 0);
        }
        // Sunrise counts as day and sunset as night, so at most one side of the switch can ever be
        // true.
        return now >= d && now < k;
    }

    private static WatchSystemConfig? TryLoadConfig()
    {
        // Any load failure counts as no location, which sends the check to the clock guess.
        try { return WatchSystemConfig.LoadFromPreferences(); }
        catch { return null; }
    }

    private sealed record Palette(
        Color Navy, Color NavyDeep, Color Surface, Color SurfaceAlt, Color Stroke,
        Color Teal, Color TealDeep, Color Aqua, Color Amber, Color Coral,
        Color OffWhite, Color Muted, Color OnAccent,
        Color DoneBg, Color TodoBg, Color TodoInk, Color TodoInkMuted,
        Color StepDoneBg, Color StepDoneInkMuted);

    // Dark: the brand navy/surface/teal palette with its done/todo row colours. Day: light surfaces with
    // dark ink, and light-tuned done/todo fills whose ink stays readable on them.
    private static readonly Palette Night = new(
        Color.FromArgb("#0B2A43"), Color.FromArgb("#071E30"), Color.FromArgb("#11314B"), Color.FromArgb("#163A57"),
        Color.FromArgb("#1F4B6B"), Color.FromArgb("#14A89D"), Color.FromArgb("#0A6E66"), Color.FromArgb("#5AD1E3"),
        Color.FromArgb("#F6B53C"), Color.FromArgb("#FF6B6B"), Color.FromArgb("#EAF2F7"), Color.FromArgb("#93AEC2"),
        Color.FromArgb("#06202E"),
        Color.FromArgb("#C3E9CE"), Color.FromArgb("#E9C3C3"), Color.FromArgb("#3A0B0B"), Color.FromArgb("#6B3A3A"),
        Color.FromArgb("#82BA98"), Color.FromArgb("#1F4A33"));

    private static readonly Palette Day = new(
        Color.FromArgb("#F4F8FB"), Color.FromArgb("#E3ECF2"), Color.FromArgb("#FFFFFF"), Color.FromArgb("#E9EFF4"),
        Color.FromArgb("#B6C5D2"), Color.FromArgb("#0E8C82"), Color.FromArgb("#07655E"), Color.FromArgb("#1A7E8C"),
        Color.FromArgb("#B88126"), Color.FromArgb("#C44A4A"), Color.FromArgb("#08263A"), Color.FromArgb("#4B6B82"),
        Color.FromArgb("#FFFFFF"),
        Color.FromArgb("#EAF7EE"), Color.FromArgb("#FFFFFF"), Color.FromArgb("#08263A"), Color.FromArgb("#4B6B82"),
        Color.FromArgb("#EAF7EE"), Color.FromArgb("#3A6B4F"));

    /// <summary>
    /// Accent colours used by icon fills. In day mode each key is rewritten to a deeper counterpart that
    /// reads on the light surface; the per-key night values restore the originals.
    /// </summary>
    private static readonly (string Key, Color Night, Color Day)[] IconAccents =
    {
        // Vivid hues: orange, lime, forest, cyan, blue, violet, orchid, magenta, brown, slate.
        ("BrandOrange", Color.FromArgb("#F28A45"), Color.FromArgb("#E06C2E")),
        ("BrandLime", Color.FromArgb("#BADA63"), Color.FromArgb("#859E3A")),
        ("BrandForest", Color.FromArgb("#42A24F"), Color.FromArgb("#1B7333")),
        ("BrandCyan", Color.FromArgb("#5ED9E6"), Color.FromArgb("#2FA0C6")),
        ("BrandBlue", Color.FromArgb("#508ED9"), Color.FromArgb("#2E69B2")),
        ("BrandPurple", Color.FromArgb("#9A6EC9"), Color.FromArgb("#764AA2")),
        ("BrandOrchid", Color.FromArgb("#DEAFF6"), Color.FromArgb("#B570AF")),
        ("BrandMagenta", Color.FromArgb("#D066B1"), Color.FromArgb("#A8418B")),
        ("BrandBrown", Color.FromArgb("#9D6F47"), Color.FromArgb("#784D25")),
        ("BrandSlate", Color.FromArgb("#8B9AAB"), Color.FromArgb("#5C6B7A")),
    };

    /// <summary>
    /// Accents whose <c>Tint</c> wash (the accent blended toward the surface at a low weight) is recomputed
    /// against the new surface on each switch, so the tints stay visible in both modes.
    /// </summary>
    private static readonly string[] TintHues =
    {
        "BrandTeal", "BrandGreen", "BrandBlue", "BrandViolet", "BrandOrange",
        "BrandMagenta", "BrandForest", "BrandCyan", "BrandLightBlue", "BrandRose",
        "BrandPurple", "BrandCoral",
    };

    /// <summary>
    /// Fractions of the accent mixed into the surface for each wash, in the range 0 to 1. Higher
    /// means a stronger tint.
    /// </summary>
    private const float NightTintWeight = 0.38f;
    private const float DayTintWeight = 0.20f;

    private static void ApplyPalette(Palette p)
    {
        var r = Application.Current?.Resources;
        // With no running application there is nothing to restyle. The cached mode has already
        // been updated, though, so a repeat call with the same inputs will skip.
        if (r is null) return;

        // Rewrite the palette resources in place.
        r["BrandNavy"] = p.Navy;
        r["BrandNavyDeep"] = p.NavyDeep;
        r["BrandSurface"] = p.Surface;
        r["BrandSurfaceAlt"] = p.SurfaceAlt;
        r["BrandStroke"] = p.Stroke;
        r["BrandTeal"] = p.Teal;
        r["BrandTealDeep"] = p.TealDeep;
        r["BrandAqua"] = p.Aqua;
        r["BrandAmber"] = p.Amber;
        r["BrandCoral"] = p.Coral;
        r["BrandOffWhite"] = p.OffWhite;
        r["BrandMuted"] = p.Muted;
        r["OnAccent"] = p.OnAccent;

        // Done/todo row pairs — flipped together so each fill keeps readable ink.
        r["BrandDoneBg"] = p.DoneBg;
        r["BrandTodoBg"] = p.TodoBg;
        r["BrandTodoInk"] = p.TodoInk;
        r["BrandTodoInkMuted"] = p.TodoInkMuted;
        r["BrandStepDoneBg"] = p.StepDoneBg;
        r["BrandStepDoneInkMuted"] = p.StepDoneInkMuted;

        // Icon-fill accents: pick the shade for the active mode.
        bool day = p == Day;
        foreach (var (key, night, dayColor) in IconAccents)
            r[key] = day ? dayColor : night;

        // Brush resources hold their own Color, so replacing the colour keys doesn't repaint them. Rewrite
        // each brush's Color in place so brush consumers follow the switch.
        UpdateBrush(r, "BrandTealBrush", p.Teal);
        UpdateBrush(r, "BrandSurfaceBrush", p.Surface);
        UpdateBrush(r, "BrandSurfaceAltBrush", p.SurfaceAlt);
        UpdateBrush(r, "BrandStrokeBrush", p.Stroke);
        UpdateBrush(r, "BrandCoralBrush", p.Coral);
        UpdateBrush(r, "BrandTealDeepBrush", p.TealDeep);

        // Re-derive the wash tints against the now-active surface so they stay visible after a switch,
        // storing both the colour and its brush.
        foreach (var hue in TintHues)
        {
            // This reads the accent just written above, or whatever the resource already holds, so
            // the accent writes must run before this loop. A hue that is not in the resources, or
            // is not a Color, keeps its old tint.
            if (r.TryGetValue(hue, out var accentObj) && accentObj is Color accent)
            {
                // Worked example: a day surface channel of 1.0 with an accent of 0.0 at weight
                // 0.20 gives 1.0 + (0.0 - 1.0) * 0.20 = 0.80. At night the 0.38 weight pulls
                // further toward the accent so the wash still shows on the dark surface.
                var tint = Blend(p.Surface, accent, day ? DayTintWeight : NightTintWeight);
                r[hue + "Tint"] = tint;
                UpdateBrush(r, hue + "TintBrush", tint);
            }
        }

        // Set the platform theme flag to match the palette, so system-drawn chrome (scrollbars, native
        // dialogs) agrees with it regardless of the OS choice.
        try
        {
            var theme = p == Day ? AppTheme.Light : AppTheme.Dark;
            // The flag is only written when it differs, which avoids a redundant platform theme
            // change on every switch.
            if (Application.Current!.UserAppTheme != theme)
                Application.Current.UserAppTheme = theme;
        }
        catch (Exception ex) { CrashLog.Record("Theme (platform theme flag)", ex); }

        // This runs last, so handlers read the finished resources.
        try { PaletteChanged?.Invoke(); }
        catch { /* a painter refresh hiccup shouldn't undo the switch */ }
    }

    /// <summary>Straight linear blend of an accent toward a base (foreground over surface), weight = opacity.</summary>
    private static Color Blend(Color baseColor, Color accent, float weight) =>
        new(baseColor.Red + (accent.Red - baseColor.Red) * weight,
            baseColor.Green + (accent.Green - baseColor.Green) * weight,
            baseColor.Blue + (accent.Blue - baseColor.Blue) * weight);

    /// <summary>Rewrites a brush resource's Color in place (mutating our own SolidColorBrush so a
    /// StaticResource holder sees it), creating the brush if absent.</summary>
    private static void UpdateBrush(ResourceDictionary r, string key, Color color)
    {
        // Mutating the existing brush reaches holders that captured it through StaticResource. Any
        // other object stored under the key is replaced by a new brush, which only DynamicResource
        // consumers will pick up.
        if (r.TryGetValue(key, out var obj) && obj is SolidColorBrush b) { b.Color = color; return; }
        r[key] = new SolidColorBrush(color);
    }
}
