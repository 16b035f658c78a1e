namespace SyneVan;

/// <summary>
/// A rating range with a class name and the default mast height for boats in it.
/// </summary>
public class ClassBand {
  public Guid Id { get; set; } = Guid.NewGuid();
  public String Name { get; set; } = "";
  public Double MinRating { get; set; }
  public Double MaxRating { get; set; }
  public Double DefaultMastHeightM { get; set; }
  
  /// <summary>
  /// A MaxRating of zero or less means no upper limit. The test is inclusive at both ends.
  /// </summary>
  public Boolean Matches(Double rating) => rating >= MinRating && (MaxRating <= 0 || rating <= MaxRating);

  /// <summary>Brings stored bands' mast heights up to date with the defaults for their names, and says whether it changed any.
  /// Only a band whose name is one of the defaults is touched, and only if its height is unset or is the height
  /// this program used to give that name; a height somebody typed is left alone.</summary>
  public static Boolean MigrateMastHeights(List<ClassBand> bands) {
    var wanted = Defaults();
    var changed = false;
    foreach (var band in bands)
    {
      var right = wanted.FirstOrDefault(d => String.Equals(d.Name, band.Name, StringComparison.OrdinalIgnoreCase));
      // A band already at the default is skipped without counting as a change.
      if (right == null || Math.Abs(band.DefaultMastHeightM - right.DefaultMastHeightM) < 0.001) continue;
      var unset = band.DefaultMastHeightM <= 0;
      // The lookup uses the stored name, and the dictionary ignores case, as the match above does.
      var superseded = SupersededMastHeights.TryGetValue(band.Name, out var scrapped)
                       && Math.Abs(band.DefaultMastHeightM - scrapped) < 0.001;
      if (!unset && !superseded) continue;
      band.DefaultMastHeightM = right.DefaultMastHeightM;
      changed = true;
    }
    return changed;
  }

  /// <summary>The mast heights this program used to give each default band. A row still carrying one of these
  /// is what <see cref="MigrateMastHeights"/> may replace.</summary>
  private static readonly Dictionary<String, Double> SupersededMastHeights =
      new(StringComparer.OrdinalIgnoreCase) {
    ["IRC Zero"] = 25.0, ["IRC One"] = 19.0, ["IRC Two"] = 16.0, ["IRC Three"] = 14.0, ["IRC Four"] = 12.0, ["Multihull"] = 20.0
  };


  /// <summary>
  /// The ranges overlap: Multihull's 1.200 and up falls inside IRC Zero and IRC One, and since the
  /// first match wins, Multihull is never picked by rating from this order.
  /// </summary>
  public static List<ClassBand> Defaults() => new() {
    new ClassBand { Name = "IRC Zero",   MinRating = 1.280, MaxRating = 0,     DefaultMastHeightM = 24.0 },
    new ClassBand { Name = "IRC One",    MinRating = 1.090, MaxRating = 1.279, DefaultMastHeightM = 20.0 },
    new ClassBand { Name = "IRC Two",    MinRating = 1.046, MaxRating = 1.089, DefaultMastHeightM = 18.0 },
    new ClassBand { Name = "IRC Three",  MinRating = 1.010, MaxRating = 1.045, DefaultMastHeightM = 16.0 },
    new ClassBand { Name = "IRC Four",   MinRating = 0.850, MaxRating = 1.009, DefaultMastHeightM = 15.0 },
    new ClassBand { Name = "Multihull",  MinRating = 1.200, MaxRating = 0,     DefaultMastHeightM = 21.0 }
  };
}
