namespace SyneVan;

/// <summary>
/// Access to the app's named font size resources.
/// </summary>
public static class AppFonts
{
    /// <summary>The value of the named size resource in the application's resources.</summary>
    public static double Size(string key) => (double)Application.Current!.Resources[key]!;
}
