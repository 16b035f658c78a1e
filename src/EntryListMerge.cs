using System;
using System.Collections.Generic;
using System.Linq;

namespace SyneVan;

/// <summary>
/// Merge a CSV race entry list (<see cref="RaceEntryCsv"/>) into the boat list,
/// matching by name and sail number, and falling back to name alone where either side
/// has no sail number -- so re-importing next week's updated entry list updates boats
/// in place while adding whoever's new.
/// </summary>
static class EntryListMerge
{
    /// <summary>
    /// A test for whether a row names our own boat: the same sail number, or the same
    /// name, either one being enough. Class is not looked at.
    /// </summary>
    internal static Func<string, string, bool> IsOurBoat(string ourName, string ourSail)
    {
        var name = (ourName ?? "").Trim();
        var sail = (ourSail ?? "").Trim();
        return (rowName, rowSail) =>
        {
            // An empty sail number of our own never matches, so a row with a blank sail isn't
            // taken for ours on that ground.
            if (sail.Length > 0 && string.Equals(rowSail, sail, StringComparison.OrdinalIgnoreCase))
                return true;
            // Callers pass the name after ToProper, so it is compared in that form; case is
            // ignored either way.
            return name.Length > 0 && string.Equals(rowName, name, StringComparison.OrdinalIgnoreCase);
        };
    }

    internal sealed class Result
    {
        public int Added;
        public int Updated;
        /// <summary>
        /// Counts matched rows that changed nothing.
        /// </summary>
        public int AlreadyOnFile;
        /// Rows that named our boat, set aside instead of merged -- see Merge's parameter.
        public int Ours;
        /// The rows that were set aside, in file order.
        public List<RaceEntryCsv.Row> OurRows { get; } = new();
        /// Ids of the boats added or matched so far, so a later row doesn't match the same boat by name again.
        public HashSet<Guid> Ids { get; } = new();
    }

    /// <param name="fillOnly">
    /// When true, the class and rating of an already-saved boat only get filled in when
    /// they are blank, never replaced. A brand-new boat is still created with whatever
    /// the CSV has either way, and <c>InThisRace</c> is set whenever
    /// <paramref name="flagInThisRace"/> is.
    /// </param>
    internal static Result Merge(List<Competitor> competitors,
        IEnumerable<RaceEntryCsv.Row> rows,
        Func<string, string, bool> isOurBoat,
        bool flagInThisRace,
        bool fillOnly = false)
    {
        var result = new Result();
        foreach (var row in rows)
        {
            var name = BoatNameFormat.ToProper(row.Name);
            // Our own rows are checked before any matching, so they never add or update a saved
            // boat.
            if (isOurBoat(name, row.SailNumber))
            {
                result.Ours++;
                result.OurRows.Add(row);
                continue;
            }
            // An exact name-and-sail match is tried first; a boat claimed earlier in this run can
            // still match that way. The name-only fallback skips claimed boats, so two rows
            // "Swift" with no sail number become two boats, not one updated twice.
            var existing = competitors.FirstOrDefault(c =>
                string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)
                && string.Equals(c.SailNumber, row.SailNumber, StringComparison.OrdinalIgnoreCase))
                ?? competitors.FirstOrDefault(c => !result.Ids.Contains(c.Id)
                    && string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)
                    && (Blank(c.SailNumber) || Blank(row.SailNumber)));
            if (existing != null)
            {
                bool changed = false;
                // A sail number is only filled in, never replaced, since it is part of what
                // identifies the boat.
                if (Blank(existing.SailNumber) && !Blank(row.SailNumber)) { existing.SailNumber = row.SailNumber.Trim(); changed = true; }
                // Without fillOnly, a differing class overwrites, compared with case counting.
                if (!Blank(row.Class) &&
                    (fillOnly ? Blank(existing.Class) : !string.Equals(existing.Class, row.Class, StringComparison.Ordinal)))
                { existing.Class = row.Class; changed = true; }
                if (Blank(existing.BoatType) && !Blank(row.BoatType)) { existing.BoatType = row.BoatType.Trim(); changed = true; }
                // RatingWorthTaking decides first whether the CSV rating is usable at all; only
                // then is fillOnly or the 0.0005 tolerance applied.
                if (row.HasRating && BoatCsvImport.RatingWorthTaking(row.Rating, existing.Rating))
                {
                    var wouldChange = existing.Type != row.Type || Math.Abs(existing.Rating - row.Rating) > 0.0005;
                    if (fillOnly ? NoRatingYet(existing) : wouldChange) { existing.Type = row.Type; existing.Rating = row.Rating; changed = true; }
                }
                // The flag is only ever set, never cleared, so boats absent from this list keep
                // whatever they had.
                if (flagInThisRace) existing.InThisRace = true;
                if (changed) result.Updated++; else result.AlreadyOnFile++;
                result.Ids.Add(existing.Id);
            }
            else
            {
                var c = new Competitor
                {
                    Name = name,
                    SailNumber = row.SailNumber,
                    Class = row.Class,
                    BoatType = row.BoatType,
                    Type = row.Type,
                    Rating = row.Rating,
                    InThisRace = flagInThisRace
                };
                competitors.Add(c);
                result.Added++;
                result.Ids.Add(c.Id);
            }
        }
        return result;
    }

    /// A rating of zero or less, or the default of 1.0, counts as not set yet.
    private static bool NoRatingYet(Competitor competitor)
        => competitor.Rating <= 0 || Math.Abs(competitor.Rating - 1.0) < 0.0005;

    private static bool Blank(string s) => string.IsNullOrWhiteSpace(s);
}
