using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using QRCoder;
using System.Threading.Tasks;

namespace SyneVan;

#nullable enable
public partial class SettingsDevicePage : ContentPage
{
    async void OnCheckSharingClicked(object sender, EventArgs e)
    {
        try
        {
            SharingCheckButton.IsEnabled = false;
            SharingCheckButton.Text = "Checking...";

            SharingCheck.Result result = await SharingCheck.RunAsync();

            _sharingReport = result.Text;
            SharingReportLabel.Text = result.Text;
            SharingReportLabel.IsVisible = true;
            SharingReportCopyButton.IsVisible = true;
            // The button is shown only when the check found the firewall opening missing, and
            // hidden again by the next check otherwise.
            SharingFixFirewallButton.IsVisible = result.Facts.FirewallOpeningMissing;

            // Name the Public network, if there is one.
            if (result.Facts.PublicNetwork != null)
                ShowNetworkNote(result.Facts.PublicNetwork, result.Facts.PublicNetworkInterfaceIndex);
        }
        catch (Exception ex)
        {
            CrashLog.Record("Sharing check", ex);
            await Dialogs.ShowAlert(this, "Couldn't check", ex.Message, "OK");
        }
        finally
        {
            SharingCheckButton.Text = "Check sharing";
            SharingCheckButton.IsEnabled = true;
        }
    }

    async void OnCopySharingReportClicked(object sender, EventArgs e)
    {
        try
        {
            // Nothing is copied before a check has produced a report.
            if (string.IsNullOrWhiteSpace(_sharingReport))
                return;

            await Clipboard.Default.SetTextAsync(_sharingReport);
            await Dialogs.ShowAlert(this, "Copied", "The report is on the clipboard.", "OK");
        }
        catch (Exception ex)
        {
            CrashLog.Record("Sharing check", ex);
        }
    }

    async void OnAllowSharingAgainClicked(object sender, EventArgs e)
    {
        try
        {
            await OfferWindowsSharingPermissionAsync();
            // Hidden whatever the outcome; the next check decides whether it comes back.
            SharingFixFirewallButton.IsVisible = false;
            SharingReportLabel.Text = "Allowed again. Press Check sharing to see whether that changed anything.";
        }
        catch (Exception ex)
        {
            CrashLog.Record("Sharing check", ex);
        }
    }

    async void OnOpenNetworkSettingsClicked(object sender, EventArgs e)
    {
        try
        {
            // Opens the Wi-Fi page of Windows Settings; if that fails, the same path is given in
            // words.
            await Launcher.Default.OpenAsync("ms-settings:network-wifi");
        }
        catch (Exception ex)
        {
            CrashLog.Record("Sharing check", ex);
            await Dialogs.ShowAlert(this, "Couldn't open it", "Open Windows Settings > Network & internet > Wi-Fi, choose this WiFi and set it to Private network.", "OK");
        }
    }

    // Shows the note naming a Public WiFi and the button that puts it right, or hides them on a Private network
    // or when the adapter could not be said to be that one.
    void ShowNetworkNote(string? publicNetworkName, int interfaceIndex = 0)
    {
        _publicNetworkName = publicNetworkName;
        // The index is only kept alongside a name; with no Public network it is reset to 0, which
        // OnMakeNetworkPrivateClicked reads as nothing to change.
        _publicNetworkIndex = publicNetworkName == null ? 0 : interfaceIndex;

        if (publicNetworkName == null)
        {
            DashboardNetworkNote.IsVisible = false;
            SharingMakePrivateButton.IsVisible = false;
            SharingOpenNetworkButton.IsVisible = false;
            return;
        }

        // A Windows index identifies exactly one adapter on this PC, so a change aimed at it can only ever be
        // applied to that one. Without it, only the steps in Settings are offered.
        bool canMakePrivatePlainly = interfaceIndex > 0;

        DashboardNetworkNote.Text =
            $"Windows has \"{publicNetworkName}\" down as a Public network, and blocks other devices from " +
            $"reaching this PC on one. Phones won't be able to open this link until it is Private. " +
            (canMakePrivatePlainly
                ? "Press the button below, or do it yourself: "
                : "Set it here: ") +
            $"Windows Settings > Network & internet > Wi-Fi > {publicNetworkName} > Private network.";
        DashboardNetworkNote.IsVisible = true;

        SharingMakePrivateButton.Text = $"Make \"{publicNetworkName}\" Private";
        SharingMakePrivateButton.IsVisible = canMakePrivatePlainly;
        SharingOpenNetworkButton.IsVisible = true;
    }

    // Makes the WiFi that the check named Public into a Private network, after asking about it plainly and
    // after the one Windows prompt that this takes.
    async void OnMakeNetworkPrivateClicked(object sender, EventArgs e)
    {
        try
        {
            string? name = _publicNetworkName;
            int index = _publicNetworkIndex;
            // Both come from the last ShowNetworkNote, so a press after the note was cleared does
            // nothing rather than acting on a stale adapter.
            if (name == null || index <= 0)
                return;

            // Changing a network is administrator work, so the whole thing is spelled out and answered before
            // Windows is asked to make it.
            bool yes = await Dialogs.ShowAlert(this,
                $"Make \"{name}\" a Private network?",
                $"Windows blocks other devices from reaching this PC on a Public network, which is why phones " +
                $"can't open the link. A Private network is one you trust, such as your own boat or home WiFi, " +
                $"and Windows lets other devices on it find this PC. Only do this for a WiFi you trust. A " +
                $"Windows prompt will appear next - choose Yes, or type an administrator's password if it asks.",
                "Make Private", "Not now");

            if (!yes)
                return;

            // Disabled while Windows is asked, so the change is not requested twice; finally
            // enables it again on every path.
            SharingMakePrivateButton.IsEnabled = false;

            SharingPermissionResult result = await WindowsSharingPermission.MakeNetworkPrivateAsync(index);

            switch (result.Outcome)
            {
                case SharingPermissionOutcome.Granted:
                    // Look at the network again, rather than taking it on trust that the change stuck.
                    _networkNoteFor = null;
                    CheckNetworkKindInBackground();
                    if (SharingReportLabel.IsVisible)
                        SharingReportLabel.Text = "Made Private. Press Check sharing to see whether that changed anything.";

                    await Dialogs.ShowAlert(this, "Done",
                        $"Windows now has \"{name}\" as a Private network. Open the link on a phone to try it.",
                        "OK");
                    break;

                default:
                    // Declined at Windows's prompt, or it said no: the steps to do the same thing by hand are
                    // given instead.
                    bool declined = result.Outcome == SharingPermissionOutcome.Declined;
                    await Dialogs.ShowAlert(this,
                        declined ? "Not changed" : "Couldn't change it",
                        (declined
                            ? "You didn't allow it on the Windows prompt, so nothing has changed."
                            : $"Windows said: {result.Detail}.")
                        + $"\n\nYou can do it yourself: Windows Settings > Network & internet > Wi-Fi > {name} > Private network.",
                        "OK");
                    break;
            }
        }
        catch (Exception ex)
        {
            CrashLog.Record("Sharing check", ex);
        }
        finally
        {
            SharingMakePrivateButton.IsEnabled = true;
        }
    }

    // Reading the network profiles is kept off the UI thread; the note is then updated back on it. Each address
    // is looked at once.
    void CheckNetworkKindInBackground()
    {
        string? url = BoatServer.Url;
        // Returns when the server has no address, or when this address has already been looked at,
        // so repeated calls do not reread the profiles.
        if (url == null || _networkNoteFor == url)
            return; // not running, or already looked at for this address

        // Set before the background work starts, so a second call made while the read is still
        // running returns too.
        _networkNoteFor = url;

        _ = Task.Run(() =>
        {
            try
            {
                // The same machinery as the check itself, so that the two cannot disagree about which adapter
                // the address belongs to.
                string? adapter = SharingCheck.QrInterfaceName();
                // No adapter, or no profile with that alias (compared ignoring case), leaves
                // profile null, and the note is then hidden.
                var profile    = adapter == null
                    ? null
                    : WindowsNetworkProfile.ReadProfiles()?.FirstOrDefault(p =>
                        string.Equals(p.InterfaceAlias, adapter, StringComparison.OrdinalIgnoreCase));

                string? publicName = profile != null && profile.IsPublic ? profile.Name : null;
                // A Private profile gives index 0 as well as a null name, so both values agree
                // with ShowNetworkNote's rule.
                int     index      = profile != null && profile.IsPublic ? profile.InterfaceIndex : 0;

                // The labels and buttons may only be touched on the UI thread, so the result is
                // passed back there.
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    // An exception here would be raised on the UI thread, outside the outer try,
                    // so it gets its own catch.
                    try { ShowNetworkNote(publicName, index); }
                    catch (Exception ex) { CrashLog.Record("Sharing network note", ex); }
                });
            }
            catch (Exception ex)
            {
                CrashLog.Record("Sharing network note", ex);
            }
        });
    }

    // The link as a code, so a phone can be joined by pointing its camera at the screen.
    void ShowDashboardQr(string? url)
    {
        bool showing = !string.IsNullOrWhiteSpace(url);

        DashboardQrFrame.IsVisible   = showing;
        DashboardQrCaption.IsVisible = showing;

        if (!showing)
        {
            DashboardQrImage.Source = null;
            return;
        }

        try
        {
            string url1 = url!.TrimEnd('/') + "/";

            using var generator = new QRCodeGenerator();
            var data      = generator.CreateQrCode(url1, QRCodeGenerator.ECCLevel.M);
            var code      = new PngByteQRCode(data);

            // 10 pixels to a module, with the quiet border drawn.
            byte[] png = code.GetGraphic(10, drawQuietZones: true);

            // The factory builds a new stream over the same bytes each time, so the image can be
            // read again.
            DashboardQrImage.Source = ImageSource.FromStream(() => new MemoryStream(png));
        }
        catch
        {
            // A code that could not be drawn must not take the page down with it.
            DashboardQrFrame.IsVisible   = false;
            DashboardQrCaption.IsVisible = false;
        }
    }

    async void OnShareDashboardUrlClicked(object sender, EventArgs e)
    {
        string? url = BoatServer.Url;
        if (string.IsNullOrWhiteSpace(url))
            return;

        string link       = url.TrimEnd('/') + "/";
        string boatName   = AppSettings.BoatName;
        // With no boat name set, the message says "our watch rotation"; with "Skua" it says
        // "Skua's".
        string whosBoat   = string.IsNullOrWhiteSpace(boatName) ? "our" : $"{boatName}'s";

        string message = $"Follow {whosBoat} watch rotation live — open this in any browser " +
                         $"while you're on the same WiFi (no app needed):\n{link}";

        // The host name, as an easier link to type, when there is one.
        string? plainLink = BoatServer.HostUrl;
        // The host name link is only added when BoatServer gives one, and it ends in one slash
        // like the main link.
        if (!string.IsNullOrWhiteSpace(plainLink))
            message += $"\nEasier to type: {plainLink.TrimEnd('/')}/";

        await Share.Default.RequestAsync(new ShareTextRequest
        {
            Title   = "Boat dashboard — follow live on the same WiFi",
            Subject = "Boat dashboard",
            Text    = message
        });
    }

    async void OnCopyDashboardUrlClicked(object sender, EventArgs e)
    {
        string? url = BoatServer.Url;
        if (string.IsNullOrWhiteSpace(url))
            return;

        await Clipboard.Default.SetTextAsync(url.TrimEnd('/') + "/");
        await Dialogs.ShowAlert(this, "Copied", "Dashboard link copied to the clipboard.", "OK");
    }

    async void OnToggleDashboardClicked(object sender, EventArgs e)
    {
        try
        {
            if (BoatServer.IsRunning)
            {
                BoatServer.Stop();
            }
            else
            {
                // Windows will probably ask about the network next; say once what pressing the wrong way
                // would do to it, before that happens.
                await ExplainWindowsFirewallAskOnceAsync();

                // Start reports failure by returning false and leaving LastError, not by throwing.
                if (!BoatServer.Start())
                    await Dialogs.ShowAlert(this, "Couldn't start", BoatServer.LastError ?? "Unknown error.", "OK");
            }
        }
        catch (Exception ex)
        {
            CrashLog.Record("Dashboard toggle", ex);
        }

        // Runs after the try, so the page state is refreshed even when starting or stopping
        // failed.
        RefreshDashboardState();
    }

    // Cancel there does not mean "ask me later" - Windows then blocks the program. So this warns ahead of a
    // question Windows may be about to ask, and only once, ever.
    async Task ExplainWindowsFirewallAskOnceAsync()
    {
        if (AppSettings.WindowsFirewallAskExplained)
            return;

        // Marked before the dialog is shown, so the warning is not given again even if the dialog
        // is dismissed or fails.
        AppSettings.WindowsFirewallAskExplained = true;

        await Dialogs.ShowAlert(this,
            "Windows may ask about SyneVan",
            "Windows may now ask whether SyneVan may use your networks. Tick Private networks and choose " +
            "Allow (type an administrator's password if it asks). Don't choose Cancel: that tells Windows to " +
            "block SyneVan, and phones then can't reach it.",
            "OK");
    }

    // Says exactly what Windows is about to be asked, and that nothing is changed until it is allowed.
    async Task OfferWindowsSharingPermissionAsync()
    {
        // Guards against a second press starting another Windows prompt while the first is still
        // open.
        if (_sharingPermissionBusy)
            return;

        _sharingPermissionBusy = true;

        try
        {
            // The same port and count are passed to the request and to every set of manual steps,
            // so the two describe the same rule.
            int port  = 8765;
            int ports = 5;

            bool wanted = await Dialogs.ShowAlert(this,
                "Allow sharing on this PC?",
                $"Windows's firewall needs your permission once to let phones on the same WiFi reach SyneVan. A " +
                $"Windows prompt will appear next - choose Yes, or type an administrator's password if it asks. " +
                $"It opens a few spare port numbers too, in case something else on this PC is using the usual " +
                $"one, and takes away any firewall rule that blocks SyneVan. It works on a Private network " +
                $"only: if phones still can't connect, set this PC's WiFi to Private in Windows Settings.",
                "Allow", "Not now");

            if (!wanted)
                return;

            SharingPermissionResult result = await WindowsSharingPermission.RequestAsync(port, ports);

            // Declined stops here; Failed goes on, because the server can still be started without
            // the firewall rule.
            if (result.Outcome == SharingPermissionOutcome.Declined)
            {
                await ShowManualSharingStepsAsync(
                    "Nothing changed",
                    "You didn't allow it on the Windows prompt.\n\n" +
                    WindowsSharingPermission.ManualInstructions(port, ports),
                    WindowsSharingPermission.ManualCommandsText(port, ports));

                return;
            }

            // Start the server again so that the answer takes effect now.
            if (!BoatServer.Start())
            {
                await ShowManualSharingStepsAsync(
                    "Couldn't start",
                    $"{BoatServer.LastError ?? "Unknown error."}\n\n" +
                    WindowsSharingPermission.ManualInstructions(port, ports),
                    WindowsSharingPermission.ManualCommandsText(port, ports));

                return;
            }

            // The server is running at this point, so only the firewall steps are given, not the
            // full set.
            if (result.Outcome == SharingPermissionOutcome.Failed)
            {
                await ShowManualSharingStepsAsync(
                    "Sharing is on, but...",
                    $"Windows didn't add the firewall rule ({result.Detail}), so phones may not be able to reach this PC." +
                    $"\n\n" + WindowsSharingPermission.ManualFirewallInstructions(port, ports),
                    WindowsSharingPermission.FirewallRuleCommand(port, ports));
            }
        }
        finally
        {
            // Cleared in finally, so an early return or an exception does not leave the button
            // stuck.
            _sharingPermissionBusy = false;
        }
    }

    // The steps are put on the clipboard as well as in the dialog, so they can be pasted into an administrator's
    // prompt. Best effort, so a clipboard that refuses does not hide the steps themselves.
    async Task ShowManualSharingStepsAsync(string title, string message, string commandsToCopy)
    {
        try
        {
            // A clipboard failure is swallowed, so the dialog with the steps is still shown.
            await Clipboard.Default.SetTextAsync(commandsToCopy);
        }
        catch
        {
        }

        await Dialogs.ShowAlert(this, title, message, "OK");
    }
}
