namespace SyneVan;

/// <summary>
/// Which features are currently available. Everything is free, so every feature is unlocked.
/// </summary>
public static class Entitlements
{
    /// <summary>
    /// The parameter is never read; every feature answers true.
    /// </summary>
    public static bool IsUnlocked(PaidFeature feature) => true;
}
