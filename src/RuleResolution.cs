/*
 * Immutable record holding a shift length, a watch count and warning strings.
 */
namespace SyneVan;

public record RuleResolution(TimeSpan ShiftLength, int NumWatches, List<string> Warnings);
