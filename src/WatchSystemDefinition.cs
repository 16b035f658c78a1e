using System;
using System.Text.Json.Serialization;

namespace SyneVan;

/// <summary>User-defined day watch meta (5 on + 5 off, etc.) driving WatchPlanner slots.</summary>
public class WatchSystemDefinition
{
    /// <summary>
    /// This is the upper bound for DogWatchHours. Nothing in this class enforces it.
    /// </summary>
    public const int MaxDogWatchHours = 12;

    public string Code { get; set; } = "";
    public int OnHours { get; set; }
    public int OffHours { get; set; }
    public int? StandbyHours { get; set; }
    public bool RequiresRolling { get; set; }
    public string Summary { get; set; } = "";
    public string Pros { get; set; } = "";
    public string Cons { get; set; } = "";
    public string CreatedByName { get; set; } = "";
    /// <summary>Device identity of the author (phone build); filters the list on the Mac.</summary>
    public Guid? CreatedByPersonId { get; set; }
    /// <summary>Same, for team (Mac) builds — pairs with <see cref="AppSettings.MyCrewId"/>.</summary>
    public Guid? CreatedByCrewId { get; set; }
    /// <summary>"by Name" for personal saves; empty for stock systems.</summary>
    [JsonIgnore]
    public string AuthorLabel =>
        !IsBuiltIn && !string.IsNullOrWhiteSpace(CreatedByName)
            ? $"by {CreatedByName}"
            : "";
    /// <summary>This device (identity) authored this saved system.</summary>
    [JsonIgnore]
    public bool IsMine =>
        (CreatedByPersonId.HasValue && CreatedByPersonId.Value == AppSettings.PersonId) ||
        (CreatedByCrewId.HasValue && CreatedByCrewId == AppSettings.MyCrewId);
    /// <summary>A saved design made by somebody else — the app only previews these; the author
    /// applies the live schedule. Built-ins have no author and are freely usable.</summary>
    [JsonIgnore]
    public bool IsSomeoneElses =>
        !IsBuiltIn && (CreatedByPersonId.HasValue || CreatedByCrewId.HasValue) && !IsMine;

    /// <summary>True when both carry the same author token, or when neither design carries
    /// any author token at all.</summary>
    public bool SameAuthorAs(WatchSystemDefinition other)
    {
        // Both sides must hold a value, so two designs with no person id never match on this check
        // alone.
        if (CreatedByPersonId.HasValue && CreatedByPersonId == other.CreatedByPersonId)
            return true;
        if (CreatedByCrewId.HasValue && CreatedByCrewId == other.CreatedByCrewId)
            return true;
        // Two designs with no author tokens at all, such as built-ins, count as the same author. A
        // design with tokens never matches one without.
        return !CreatedByPersonId.HasValue && !CreatedByCrewId.HasValue
               && !other.CreatedByPersonId.HasValue && !other.CreatedByCrewId.HasValue;
    }
    public bool PairCrew { get; set; }

    /// <summary>Night-shortening treatment for this system — see <see cref="NightWatchMode"/>.</summary>
    public NightWatchMode NightMode { get; set; }

    /// <summary>Hours per dog watch, for <see cref="NightWatchMode.DogWatches"/>, at most
    /// <see cref="MaxDogWatchHours"/>. 0 = not set yet.</summary>
    public int DogWatchHours { get; set; }

    /// <summary>Legacy (pre night modes) — kept so files saved by older builds still load:
    /// true maps to <see cref="NightWatchMode.ShortenOnAddToOff"/>, the old behaviour.</summary>
    public bool ShortenNightWatches
    {
        // Any mode other than None reads back as true, including DogWatches and ShortenBoth.
        get => NightMode != NightWatchMode.None;
        set
        {
            // Setting true keeps any night mode that is already chosen, so loading an older file
            // cannot overwrite a newer mode with the legacy one.
            if (value && NightMode == NightWatchMode.None)
                NightMode = NightWatchMode.ShortenOnAddToOff;
            else if (!value)
                NightMode = NightWatchMode.None;
        }
    }

    /// <summary>One-line description of the system's <see cref="NightMode"/> for the picker.</summary>
    [JsonIgnore]
    public string NightModeSummary => NightMode switch
    {
        NightWatchMode.ShortenOnAddToOff => "Shorter night watches (more rest off)",
        NightWatchMode.ShortenBoth => "Compressed night cycle (shorter on & off)",
        NightWatchMode.DogWatches => DogWatchHours > 0
            ? $"Dog watches, {DogWatchHours}h each (rotation shifts nightly)"
            : "Dog watches (rotation shifts nightly)",
        _ => ""
    };
    /// <summary>Whether this system has a standby stretch at all.</summary>
    public bool RequiresStandby => StandbyHours is > 0;

    /// <summary>Share of each cycle available for sleep: OFF hours minus two handover lead
    /// times, plus standby counted as half proper sleep (it's interrupted). Null for
    /// zero-length cycles.</summary>
    public double? SleepPercent(int handoverLeadMinutes)
    {
        int stby = StandbyHours ?? 0;
        // Standby counts toward the cycle length but only half of it counts as sleep in the
        // numerator below.
        int cycle = OnHours + stby + OffHours;
        if (cycle <= 0) return null;
        // Negative lead times are treated as zero, so they can never add sleep beyond the OFF
        // hours.
        double chunkH = Math.Max(0, handoverLeadMinutes) / 60.0;
        // One handover lead comes off each end of the OFF stretch, floored at zero. With OFF 6h
        // and a 30-minute lead that gives 5h; adding 4h standby makes 7h, and over a 14h cycle (4
        // on, 4 standby, 6 off) that is 50%.
        double restSleep = Math.Max(0, OffHours - 2 * chunkH) + stby * 0.5;
        return 100.0 * restSleep / cycle;
    }

    /// <summary>Where standby sits — trailing the shift, leading it (get up on time, then a
    /// normal off) or split around the on-watch (e.g. 2h before, 2h after).</summary>
    public StandbyPosition StandbyPosition { get; set; }

    /// <summary>Hours of standby before the on-watch when <see cref="StandbyPosition"/> is
    /// <c>Split</c>; the rest goes after. Clamped to the current <see cref="StandbyHours"/> when
    /// rendering, so the pair tracks a standby-count change; <c>null</c> means an even split.</summary>
    public int? StandbySplitBeforeHours { get; set; }

    /// <summary>e.g. "4h on / 6h off" or "4h on / 6h off + 4h standby before".</summary>
    public string HoursSummary()
    {
        // Only Before and Split add wording. Every other position, including trailing, shows no
        // suffix.
        string pos = StandbyPosition switch
        {
            StandbyPosition.Before => " before",
            StandbyPosition.Split => StandbySplitSummary(),
            _ => "",
        };
        // The position suffix is only shown when standby is positive, so a null or zero standby
        // never shows "before" or "split".
        string stby = RequiresStandby ? $" + {StandbyHours}h standby{pos}" : "";
        return $"{OnHours}h on / {OffHours}h off{stby}";
    }

    /// <summary>" split (Xh/Yh)" for the before/after wording — the hours are whatever the
    /// current standby count resolves to, so the label never lags a standby edit.</summary>
    public string StandbySplitSummary()
    {
        int stby = StandbyHours ?? 0;
        // A null split means an even split, rounded down toward "before". The clamp keeps a stored
        // value valid after StandbyHours shrinks: with 3h standby the default gives 1h/2h, and a
        // stored 5 with 3h standby shows 3h/0h.
        int before = Math.Clamp(StandbySplitBeforeHours ?? stby / 2, 0, stby);
        return $" split ({before}h/{stby - before}h)";
    }
    /// <summary>Standby hours follow the over-night ON watch (keyed by the night's date) and drag the next day's OFF with them.</summary>
    public bool StandbyDayOnNightOff { get; set; }
    /// <summary>True for the app's own stock systems.</summary>
    [JsonIgnore]
    public bool IsBuiltIn { get; set; }
}
