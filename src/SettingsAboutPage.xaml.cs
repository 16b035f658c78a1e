using System.Text;

namespace SyneVan;

/// <summary>Settings &gt; About: a short intro, links out to the website, the privacy policy, the donation page and
/// the crew WhatsApp group, and a contact form that drafts an email in the phone's own email app.</summary>
public partial class SettingsAboutPage : ContentPage
{
    /// <summary>Our shared inbox, so the contact form never needs an address typed in.</summary>
    private const string ContactAddress = "support@crewwatch.example";

    /// <summary>
    /// Label is what the picker lists; Subject goes after "SyneVan — " in the email subject line.
    /// Picker order follows this array, so index 0 is the default topic.
    /// </summary>
    private static readonly (string Label, string Subject)[] Topics =
    {
        ("Something's not working", "Bug report"),
        ("An idea", "Feature idea"),
        ("A question", "Question"),
        ("Something else", "Message"),
    };

    public SettingsAboutPage()
    {
        InitializeComponent();

        // Rating only applies where the app came from Google Play.
        RateButton.IsVisible = DeviceInfo.Platform == DevicePlatform.Android;

        VersionLabel.Text = $"Version {AppInfo.Current.VersionString} ({AppInfo.Current.BuildString})";

        if (AppSettings.FirstUsedAt is { } firstUsed)
        {
            var ver = AppSettings.FirstUsedVersion;
            // The date is converted to local time before formatting, giving e.g. "3 Jun 2024"; the
            // version part is left out when FirstUsedVersion is empty.
            FirstUsedLabel.Text = $"First opened on this phone: {firstUsed.ToLocalTime():d MMM yyyy}" +
                (ver.Length > 0 ? $", version {ver}" : "") +
                ". It stays on this phone, and goes into your crew backup file if you export one.";
            FirstUsedLabel.IsVisible = true;
        }
        TopicPicker.ItemsSource = Topics.Select(t => t.Label).ToList();
        // Preselecting the first topic means the contact form always has a subject even if the
        // user never opens the picker.
        TopicPicker.SelectedIndex = 0;

        // Only worth offering the attachment when there's an actual recent error to attach — otherwise the checkbox
        // and its row are just clutter.
        IncludeErrorRow.IsVisible = !string.IsNullOrWhiteSpace(CrashLog.Last);
    }

    private async void OnDonateClicked(object sender, EventArgs e) => await OpenAsync("https://ko-fi.com/crewwatch-example");

    private async void OnWhatsAppGroupClicked(object sender, EventArgs e) =>
        await OpenAsync("https://chat.whatsapp.com/INVITE_CODE");

    /// <summary>Opens the Play Store listing so the app can be rated and reviewed. The market:// link goes straight
    /// to the store app; the web store page is only the fallback.</summary>
    private async void OnRateClicked(object sender, EventArgs e)
    {
        try
        {
            var marketUri = new Uri("market://details?id=com.example.crewwatch");
            await Launcher.Default.OpenAsync(marketUri);
        }
        catch (Exception)
        {
            // No Play Store on this device to take the market:// link: fall back to the web store page rather
            // than show nothing.
            await OpenAsync("https://play.google.com/store/apps/details?id=com.example.crewwatch");
        }
    }
    private async void OnWebsiteClicked(object sender, EventArgs e) => await OpenAsync("https://crewwatch.example");
    private async void OnPrivacyClicked(object sender, EventArgs e) => await OpenAsync("https://crewwatch.example/privacy");

    /// <summary>Opens the phone's own email app with to/subject/body already filled in. If no email app answers,
    /// the whole message goes on the clipboard, or failing that the address is shown on screen to copy by hand.</summary>
    private async void OnContactClicked(object sender, EventArgs e)
    {
        // Clamp guards against SelectedIndex of -1 (nothing picked) or anything past the list, so
        // Topics is never indexed out of range; -1 falls back to the first topic.
        var topic = Topics[Math.Clamp(TopicPicker.SelectedIndex, 0, Topics.Length - 1)];
        var body = ComposeBody();
        try
        {
            await Email.Default.ComposeAsync(new EmailMessage($"SyneVan — {topic.Subject}", body, ContactAddress));
            // Hidden again on success so a fallback notice from an earlier failed attempt does not
            // linger.
            ContactFallbackLabel.IsVisible = false;
        }
        catch (Exception ex)
        {
            // No email app on this phone (nothing unusual in itself): try the clipboard instead, which is what
            // actually gets pasted into whatever they use instead.
            var copied = false;
            try
            {
                await Clipboard.Default.SetTextAsync($"To: {ContactAddress}\nSubject: SyneVan — {topic.Subject}\n\n{body}");
                copied = true;
            }
            catch (Exception)
            {
                // No clipboard either: the address on screen is all that's left.
            }
            // The clipboard message carries no exception text because the draft itself is there to
            // paste; only when that also fails does ex.Message from the email attempt get shown.
            ContactFallbackLabel.Text = copied
                ? $"No email app answered, so the whole message is on your clipboard — paste it into an email to {ContactAddress}."
                : $"No email app answered ({ex.Message}). Our address is {ContactAddress}.";
            ContactFallbackLabel.IsVisible = true;
        }
    }

    /// <summary>What lands in the email: the user's own words, then the app version, device and OS, plus the last
    /// error this phone saw when that box is ticked.</summary>
    private string ComposeBody()
    {
        var sb = new StringBuilder();
        // The user's text goes first, ahead of the "---" separator and device details; a null
        // editor text is written as an empty line.
        sb.AppendLine(MessageEditor.Text ?? "");
        sb.AppendLine();
        sb.AppendLine("---");
        sb.AppendLine($"SyneVan {AppInfo.Current.VersionString} ({AppInfo.Current.BuildString})");
        sb.AppendLine($"{DeviceInfo.Current.Manufacturer} {DeviceInfo.Current.Model}");
        sb.AppendLine($"{DeviceInfo.Current.Platform} {DeviceInfo.Current.VersionString}");

        // Checking IsVisible as well as the tick means a box left checked by its XAML default
        // never attaches anything when the row was hidden because CrashLog.Last was blank.
        if (IncludeErrorRow.IsVisible && IncludeErrorCheck.IsChecked)
        {
            var err = CrashLog.LastFull;
            // CrashLog.LastFull is tested separately from CrashLog.Last, so a blank full report
            // adds no empty "Last error:" heading.
            if (!string.IsNullOrWhiteSpace(err))
            {
                sb.AppendLine();
                sb.AppendLine("Last error:");
                sb.AppendLine(err);
            }
        }

        return sb.ToString();
    }

    private async Task OpenAsync(string url)
    {
        // A URL that does not parse as absolute is dropped silently, with no alert.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return;
        try
        {
            await Launcher.Default.OpenAsync(uri);
        }
        catch (Exception ex)
        {
            // No browser (or nothing that will take the link) on this phone at all — rare, but said out plainly
            // rather than printed nowhere.
            await Dialogs.ShowAlert(this, "Couldn't open", ex.Message, "OK");
        }
    }
}
