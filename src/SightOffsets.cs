using System;
using System.Collections.Generic;

namespace SyneVan;

/// <summary>
/// The active sight corrections, one per boat.
/// </summary>
public static class SightOffsets
{
    private static readonly object Gate = new();
    private static readonly System.Collections.Generic.Dictionary<Guid, double> ByBoat = new();

    /// <summary>The correction in nm for this boat's sight. Zero when none is applied or there is no boat.</summary>
    public static double For(Guid boatId)
    {
        // The empty id stands for no boat and never holds a correction.
        if (boatId == Guid.Empty) return 0;
        lock (Gate) return ByBoat.TryGetValue(boatId, out var nm) ? nm : 0;
    }

    /// <summary>Sets the correction for this boat, or clears it at zero.</summary>
    public static void Set(Guid boatId, double nm)
    {
        if (boatId == Guid.Empty) return;
        // The value is clamped before storing; anything clamped to zero or below removes the entry
        // rather than storing it.
        var clamped = HorizonSight.ClampOffsetNm(nm);
        lock (Gate)
        {
            if (clamped <= 0) ByBoat.Remove(boatId);
            else ByBoat[boatId] = clamped;
        }
    }

    /// <summary>Removes the correction for every boat.</summary>
    public static void Clear()
    {
        // All reads and writes share one lock, so callers on different threads see a consistent
        // map.
        lock (Gate) ByBoat.Clear();
    }
}
