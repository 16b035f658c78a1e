namespace SyneVan;

/// <summary>Which class band a boat belongs in, decided one boat at a time.</summary>
public static class ClassBanding {
  /// <summary>The first band <paramref name="rating"/> falls in that has a name, or null if the
  /// boat has no rating or no named band fits it.</summary>
  public static ClassBand BandFor(Double rating, IEnumerable<ClassBand> bands) {
    // Returns null through a non-nullable type, so callers must check for null.
    if (rating <= 0) return null!;                     // not measured — see Decide
    // Bands are tried in list order, and the first match wins even over a better fit.
    var match = bands.FirstOrDefault(b => b.Matches(rating));
    return match != null && !String.IsNullOrWhiteSpace(match.Name) ? match : null!;
  }

  /// <summary>The names of every band in these lists, trimmed and compared without case.</summary>
  public static HashSet<String> NamesIn(IEnumerable<IEnumerable<ClassBand>> lists) {
    var names = new HashSet<String>(StringComparer.OrdinalIgnoreCase);
    foreach (var list in lists)
      foreach (var band in list)
      {
        var n = (band.Name ?? "").Trim();
        if (n.Length > 0) names.Add(n);
      }
    return names;
  }

  /// <summary>What to do with one boat: its class now (<paramref name="current"/>), its rating and
  /// the bands decide whether it gets the band's name (<paramref name="newClass"/>), keeps its class,
  /// or is skipped because no band fits. With <paramref name="keepOwnLabels"/>, a class that isn't
  /// one of <paramref name="namesFromLists"/> is kept.</summary>
  public static Outcome Decide(
      String current,
      Double rating,
      IEnumerable<ClassBand> bands,
      ISet<String> namesFromLists,
      Boolean keepOwnLabels,
      out String newClass) 
  {
    newClass = "";
    var band = BandFor(rating, bands);
    if (band == null) return Outcome.Skipped;          // no rating, or rating isn't in any of the bands
    var target = band.Name;
    var label = current ?? "";
    // The match is exact, case included, so "irc one" is reassigned to "IRC One" even when
    // keepOwnLabels is set.
    if (String.Equals(label, target, StringComparison.Ordinal)) return Outcome.Unchanged;
    if (keepOwnLabels) {
      var mine = label.Trim();
      // A blank class is always filled in; a custom label is kept only when keepOwnLabels is set.
      if (mine.Length > 0 && !namesFromLists.Contains(mine)) return Outcome.Unchanged;
    }
    newClass = target; return Outcome.Assign;
  }

  /// <summary>The verdict on one boat.</summary>
  public enum Outcome { Skipped, Unchanged, Assign }
}
