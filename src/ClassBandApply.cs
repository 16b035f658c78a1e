namespace SyneVan;

/// <summary>
/// Applies class bands to the stored competitors and to our own boat's class.
/// </summary>
public static class ClassBandApply {
  public sealed class Result {
    public Int32 InScope;
    public Int32 Assigned;
    public Int32 Unchanged;
    public Int32 Skipped;
    public Boolean OurBoatHadRating;
    public Boolean OurBoatMatched;
    public Boolean OurBoatChanged;
    /// <summary>Our own boat's class after the bands were applied, if it has a rating that fits one.</summary>
    public String? OurBoatClass;
    /// <summary>
    /// Our boat counts once in Changed, beside the competitors assigned.
    /// </summary>
    public Int32 Changed => Assigned + (OurBoatChanged ? 1 : 0);
  }

  /// <summary>Puts the competitors, and our own boat, into the classes their ratings fall in.</summary>
  /// <param name="onlyBoats">Only these boats. Null means every boat in this race.</param>
  /// <param name="keepOwnLabels">Leave a boat's class alone when it isn't the name of any known band.</param>
  public static Result ApplyToRace(
      List<ClassBand> bands,
      ISet<Guid>? onlyBoats = null,
      Boolean keepOwnLabels = true) 
  {
    var competitors = FileManager.LoadCompetitors();
    // A label counts as known if it appears in any saved set or in the bands being applied.
    var listed = ClassBanding.NamesIn(FileManager.LoadClassBandSets().Select(s => s.Bands).Append(bands));
    var result = new Result();

    foreach (var c in competitors) {
      // An explicit onlyBoats list overrides InThisRace, so boats outside the race can be
      // included.
      if (onlyBoats != null ? !onlyBoats.Contains(c.Id) : !c.InThisRace) continue;
      result.InScope++;
      switch (ClassBanding.Decide(c.Class, c.Rating, bands, listed, keepOwnLabels, out var name)) {
        case ClassBanding.Outcome.Assign:    c.Class = name; result.Assigned++;     break;
        case ClassBanding.Outcome.Unchanged: result.Unchanged++;                    break;
        default:                             result.Skipped++;                      break;
      }
    }
    // Saves only when a class was actually assigned.
    if (result.Assigned > 0) FileManager.SaveCompetitors(competitors);

    var rating = AppSettings.OurBoatRating;
    // A rating of zero or less means our boat is left out.
    result.OurBoatHadRating = rating > 0;
    if (rating > 0) {
      switch (ClassBanding.Decide(AppSettings.BoatClass, rating, bands, listed, keepOwnLabels, out var name)) {
        case ClassBanding.Outcome.Assign:    AppSettings.BoatClass = name; result.OurBoatMatched = result.OurBoatChanged = true; result.OurBoatClass = name; break;
        case ClassBanding.Outcome.Unchanged: result.OurBoatMatched = true; result.OurBoatClass = AppSettings.BoatClass; break;
      }
    }
    return result;
  }
}
