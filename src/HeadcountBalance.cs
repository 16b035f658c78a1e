using System;
using System.Collections.Generic;
using System.Linq;

namespace SyneVan;

/// <summary>The watch-change smoothing: the sort of work a foreperson does.</summary>
public static class HeadcountBalance
{
    /// <summary>One slot, reduced to what balancing needs.</summary>
    public sealed class Slot
    {
        public List<Guid> On { get; set; } = new();
        public List<Guid> Standby { get; set; } = new();
        public double Hours { get; set; }
    }

    /// <summary>
    /// Smooths a day from slot <paramref name="first"/> on, so the number on duty
    /// stays within <paramref name="allowedSpread"/> of the busiest and the quietest slot.
    /// </summary>
    /// <remarks>
    /// Only <paramref name="first"/> and later are touched. <paramref name="crew"/> is everyone
    /// the day may draw in. Mutates <paramref name="slots"/> and returns the changed rows.
    /// </remarks>
    public static HashSet<int> Balance(
        IReadOnlyList<Slot> slots, int first, IReadOnlyCollection<Guid> crew,
        Func<Guid, int, bool> isFit, int allowedSpread)
    {
        // Row indexes of slots whose On list grew or shrank; the caller gets only these back.
        var changed = new HashSet<int>();
        if (first < 0 || first >= slots.Count || crew.Count == 0)
            return changed;
        // A spread below 1 is treated as 1, so zero or negative input never demands every slot be
        // exactly equal.
        var spread = Math.Max(1, allowedSpread);
        // Hours count only slots from first on, and only for people in crew; anyone else on a slot
        // is never picked and adds no hours.
        var hours = crew.ToDictionary(id => id, _ => 0.0);
        for (var i = first; i < slots.Count; i++)
            foreach (var id in slots[i].On)
                if (hours.ContainsKey(id))
                    hours[id] += slots[i].Hours;

        // The target comes from the busiest slot before any filling, e.g. max 6 and spread 2 means
        // every slot is raised toward 4.
        var fill = Max(slots, first) - spread;
        for (var i = first; i < slots.Count; i++)
        {
            var slot = slots[i];
            // Stops early when nobody fit is left, so a slot can stay under the target.
            while (slot.On.Count < fill)
            {
                var c = (from id in crew
                         where !slot.On.Contains(id) && isFit(id, i)
                         orderby slot.Standby.Contains(id) || AdjacentTo(slots, id, i) ? 0 : 1,
                                 hours[id] // everyone has done about the same time; keep it so
                         select (Guid?)id).FirstOrDefault();
                if (c is null) break;
                slot.On.Add(c.Value);
                // Someone moved on duty no longer counts as standby for this slot.
                slot.Standby.Remove(c.Value);
                hours[c.Value] += slot.Hours;
                changed.Add(i);
            }
        }

        // The cap is taken after filling, so the quietest slot already reflects the added people.
        var cap = Min(slots, first) + spread;
        for (var i = first; i < slots.Count; i++)
        {
            var slot = slots[i];
            // A slot never drops below one person, even when the cap is zero.
            while (slot.On.Count > cap && slot.On.Count > 1)
            {
                // Whoever sits through a change stays put whenever there is a choice.
                var move = (from id in slot.On.Select((id, position) => (id, position))
                            orderby (id.position == 0 ? 1 : 0),          // the day's foreperson keeps
                                    i > 0 && slots[i - 1].On.Contains(id.id)
                                        && i + 1 < slots.Count && slots[i + 1].On.Contains(id.id) ? 1 : 0, // people through a change keep their spot
                                    hours.TryGetValue(id.id, out var h) ? h : 0 descending // most-used moves first
                            select id).First();
                // Position 0 sorts last and leaves only when it is the last choice; among the
                // rest, the most hours go first.
                slot.On.Remove(move.id);
                // Hours are lowered only for people in crew, matching how they were counted.
                if (hours.ContainsKey(move.id)) hours[move.id] -= slot.Hours;
                changed.Add(i);
            }
        }
        // Spread is not checked again; the result can still be wider than allowed.
        return changed;
    }

    /// <summary>The biggest difference between two slots, counting from <paramref name="first"/> on.</summary>
    public static int Spread(IReadOnlyList<Slot> slots, int first) =>
        first < 0 || first >= slots.Count ? 0 : Max(slots, first) - Min(slots, first);

    static int Max(IReadOnlyList<Slot> slots, int first)
    {
        var n = int.MinValue;
        for (var i = first; i < slots.Count; i++)
            n = Math.Max(n, slots[i].On.Count);
        return n;
    }

    static int Min(IReadOnlyList<Slot> slots, int first)
    {
        var n = int.MaxValue;
        for (var i = first; i < slots.Count; i++)
            n = Math.Min(n, slots[i].On.Count);
        return n;
    }

    static bool AdjacentTo(IReadOnlyList<Slot> slots, Guid id, int i) =>
        (i > 0 && slots[i - 1].On.Contains(id)) || (i + 1 < slots.Count && slots[i + 1].On.Contains(id));
}
