using System;

namespace SyneVan;

/// <summary>
/// A class and its start time.
/// </summary>
public class ClassStart {
  public String Class { get; set; } = "";
  public TimeSpan? StartTime { get; set; }
  /// <summary>
  /// Zero is the default when none is set.
  /// </summary>
  public Int32 ApMinutes { get; set; }

  /// <summary>True once the start has both a class and a start time.</summary>
  [System.Text.Json.Serialization.JsonIgnore]
  public Boolean IsComplete => !String.IsNullOrWhiteSpace(Class) && StartTime.HasValue;
}
