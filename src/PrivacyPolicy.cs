namespace SyneVan;

// Where the privacy policy lives and how it is opened.
public static class PrivacyPolicy
{
    public const string Url = "https://sailing-privacy.example/privacy";

    // The same page, opened on its section about the profile details.
    public const string DetailsUrl = "https://sailing-privacy.example/privacy#details";

    public const string DetailsLinkText = "Who sees these details, and how they're kept: privacy policy";

    // Opens the policy in the system browser. A failed handoff surfaces as an
    // alert instead of a dead tap.
    public static async Task OpenAsync(Page page, string url)
    {
        // A relative or malformed url quietly does nothing.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return;
        // An exception from the launcher is shown to the user in an alert rather than thrown.
        try { await Launcher.Default.OpenAsync(uri); }
        catch (Exception ex) { await Dialogs.ShowAlert(page, "Couldn't open", ex.Message, "OK"); }
    }
}
