using System.Collections.Generic;
using System.Linq;

namespace SyneVan;

/// <summary>
/// Pure (static, dependency-free) helpers driving the night-watch-mode picker -- which options
/// appear for a given pattern's on-watch hours, and the compatibility guard.
/// </summary>
public static class NightWatchModeOptions
{
    /// <summary><b>Dog watches</b> are offered only on a fixed (not <paramref name="rolling"/>) pattern
    /// with an even, positive <paramref name="onHours"/>.</summary>
    public static bool IsDogWatchAllowed(int onHours, bool rolling)
        => !rolling && onHours > 0 && (onHours & 1) == 0;

    /// <summary><b>Shorten on, add to off</b> is offered only when <paramref name="rolling"/> is true.</summary>
    public static bool IsShortenOnAddToOffAllowed(bool rolling) => rolling;

    /// <summary>Which night-watch modes the picker offers for a given pattern.</summary>
    public static List<(string Label, NightWatchMode Mode)> For(int onHours, bool rolling)
        => NightWatchModeOptions.All
            .Where(o => o.Mode switch
            {
                NightWatchMode.DogWatches         => IsDogWatchAllowed(onHours, rolling),
                NightWatchMode.ShortenOnAddToOff  => IsShortenOnAddToOffAllowed(rolling),
                _                                => true,
            })
            .ToList();

    /// <summary>Whether a pattern with <paramref name="onHours"/> on-watch and <paramref name="offHours"/>
    /// off-rest qualifies for night-watch mode at all. True only when both are positive and the off-rest
    /// length is an exact whole multiple of the on-watch length (<c>offHours % onHours == 0</c>).</summary>
    public static bool IsNightModeCompatible(int onHours, int offHours)
        => onHours > 0 && offHours > 0 && offHours % onHours == 0;

    /// <summary>The three night-watch mode options, in picker order:
    /// <see cref="NightWatchMode.ShortenOnAddToOff"/>, <see cref="NightWatchMode.ShortenBoth"/>,
    /// then <see cref="NightWatchMode.DogWatches"/>.</summary>
    public static readonly IReadOnlyList<(string Label, NightWatchMode Mode)> All =
    [
        ("Shorten on, add to off", NightWatchMode.ShortenOnAddToOff),
        ("Shorten both on and off", NightWatchMode.ShortenBoth),
        ("Dog watches", NightWatchMode.DogWatches),
    ];
}
