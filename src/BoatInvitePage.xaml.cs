using System;
using System.IO;
using System.Linq;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using QRCoder;

namespace SyneVan;

/// <summary>
/// Bring a member of the roster onto the app.
///
/// This page does not add anybody new to the roster - it makes an invite for somebody already
/// there, as a share link and a QR code. An admin invite also offers the boat's key online for
/// that member, and un-ticking the admin box withdraws it again.
/// </summary>
public partial class BoatInvitePage : ContentPage
{
    readonly CrewMember member;
    BoatInvite invite = new BoatInvite();

    /// <summary>
    /// Set once per page instance, so a rebuild from ticking the admin box or picking up a claim
    /// never asks for a second publish.
    /// </summary>
    bool _cloudPublishRequested;

    public BoatInvitePage(CrewMember member)
    {
        InitializeComponent();
        this.member = member;

        AdminGrantRow.IsVisible = Capabilities.CanManageBoatAdmins;
        AdminCheck.IsChecked = member.IsBoatAdmin;
        Rebuild();
    }

    void Rebuild()
    {
        // Issue returns null when this phone can't make an invite for this boat yet.
        BoatInvite? built = BoatInvite.Issue(member, AdminCheck.IsChecked);
        // With no invite the send card is hidden, so Share never runs with the empty invite the
        // field starts with.
        SendCard.IsVisible = built != null;
        if (built == null)
        {
            HeadlineLabel.Text = "Invite " + member.DisplayName;
            ExplainLabel.Text =
                "This phone can't make an invite for this boat yet. Every invite carries a key made "
                + "from the boat's own key, and this phone hasn't got that yet — so a code made here "
                + "would only ever work with this phone, not with the owner's or anybody else's. "
                + "Tap Sync now (Settings ▸ Hosting & backup) with internet: the boat's key is left "
                + "waiting online for an admin once the owner's phone (or another admin's) has been "
                + "open with internet since they were made one. With no internet, sync once with the "
                + "owner's phone over the same WiFi instead. After that, invites made here work "
                + "with every admin's phone.";
            JoinedLabel.IsVisible = false;
            return;
        }
        // Only a successful issue replaces the field; a failed rebuild leaves the last good invite
        // in place behind the hidden card.
        invite = built;

        // An admin invite offers the boat's key online for this member.
        if (invite.Admin && AppSettings.BoatId is { } knownBoat)
            CloudKeybox.Offer(knownBoat, member.Id);

        // Ask for a publish once when the boat runs online, and show any problem with the online copy.
        EnsureOnlineCopy();

        string boat = string.IsNullOrWhiteSpace(invite.BoatName) ? "this boat" : invite.BoatName;
        HeadlineLabel.Text = "Invite " + member.DisplayName + " to " + boat;
        ExplainLabel.Text =
            "Security Note: The invite code contains a private key. Send it directly to " + member.DisplayName +
            " and do not share it in a group chat.";
        if (invite.Admin)
        {
            ExplainLabel.Text +=
                "\n\nAs an admin they also collect the boat's own key online when they join, so their "
                + "phone can run the boat alongside yours wherever it is, without waiting for your "
                + "WiFi. That makes this invite worth guarding: send it only to them.";
        }
        // A member counts as joined once a person id is set; the claim time is optional and only
        // adds the date.
        JoinedLabel.IsVisible = member.PersonId != null;
        JoinedLabel.Text = member.PersonClaimedAt is { } joined
            ? $"{member.DisplayName} is already on the app — joined {joined:ddd d MMM}. Sending another " +
              "code is harmless if they've lost their phone or reinstalled."
            : $"{member.DisplayName} is already on the app. Sending another code is harmless if they've " +
              "lost their phone or reinstalled.";

        ShowQr(invite.QrPayload());
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Removing before adding keeps a single subscription when the page appears again without
        // having disappeared in between, so each sync change refreshes the notice once.
        CloudSync.Changed -= OnCloudChanged;
        CloudSync.Changed += OnCloudChanged;

        // A claim may have been saved since this page was built; rebuild when it has.
        if (ReloadClaim())
            Rebuild();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        CloudSync.Changed -= OnCloudChanged;
    }

    /// <summary>Refreshes the online-copy notice whenever cloud sync reports a change.</summary>
    void OnCloudChanged()
    {
        // Sync can report changes off the UI thread, so the label update is marshalled to the main
        // thread.
        try { MainThread.BeginInvokeOnMainThread(ShowOnlineProblem); }
        catch { /* the app is going away; nothing to show */ }
    }

    /// <summary>Asks once for a publish when the boat is hosted online, then shows whether the
    /// online copy has a problem.</summary>
    void EnsureOnlineCopy()
    {
        try
        {
            if (!_cloudPublishRequested && CloudSync.RunsBoatOnline(AppSettings.BoatId ?? Guid.Empty))
            {
                _cloudPublishRequested = true;
                CloudSync.PublishSoon();
            }
            ShowOnlineProblem();
        }
        catch (Exception ex)
        {
            CrashLog.Record("Invite (online copy)", ex);
        }
    }

    void ShowOnlineProblem()
    {
        try
        {
            string? problem = CloudSync.Problem(AppSettings.BoatId ?? Guid.Empty);
            OnlineProblemLabel.IsVisible = problem != null;
            OnlineProblemLabel.Text = problem is null
                ? ""
                : problem + " The invite still works over the host phone's WiFi, and joins online as soon as the copy is up.";
        }
        catch (Exception ex) { CrashLog.Record("Invite (online copy)", ex); }
    }

    /// <summary>
    /// Picks up a claim saved since this page's copy of the member was taken. Takes only the
    /// claim; returns true when it changed.
    /// </summary>
    bool ReloadClaim()
    {
        try
        {
            CrewMember? onDisk = FileManager.LoadAllKnownCrew().FirstOrDefault(c => c.Id == member.Id);
            if (onDisk is null) return false;
            // Only the claim fields are compared and copied, so local changes to this page's
            // member, such as the admin flag, survive a reload.
            if (onDisk.PersonId == member.PersonId && onDisk.PersonClaimedAt == member.PersonClaimedAt)
                return false;
            member.PersonId = onDisk.PersonId;
            member.PersonClaimedAt = onDisk.PersonClaimedAt;
            return true;
        }
        catch { return false; }
    }

    void OnAdminChanged(object sender, CheckedChangedEventArgs e)
    {
        // Only a phone that may manage boat admins changes the roster's admin flag.
        if (Capabilities.CanManageBoatAdmins)
        {
            // Saved before the rebuild, so the invite issued next reflects the roster as stored.
            SetRosterAdmin(e.Value);

            // Un-ticking withdraws the boat key offered online for this member.
            if (!e.Value && AppSettings.BoatId is { } via)
            {
                CloudKeybox.Withdraw(via, member.Id);
                CloudSync.PublishSoon();
            }
        }

        // Rebuilds even when this phone may not manage admins, so the invite follows the box as
        // ticked; the roster is left untouched.
        Rebuild();
    }

    /// <summary>
    /// Saves the admin flag to the roster straight away, going by the current roster's entry
    /// rather than the `member` passed into the constructor.
    /// </summary>
    void SetRosterAdmin(bool isAdmin)
    {
        var roster = FileManager.LoadAllKnownCrew();
        CrewMember? current = roster.FirstOrDefault(c => c.Id == member.Id);
        // A member no longer on the roster is left unchanged, both on disk and on this page.
        if (current == null) return;
        if (current.IsBoatAdmin == isAdmin)
        {
            // Already stored this way, so only this page's copy is brought in line and nothing is
            // written.
            member.IsBoatAdmin = isAdmin;
            return;
        }
        current.IsBoatAdmin = isAdmin;
        FileManager.SaveAllKnownCrew(roster);

        // Keep this page's member in step with the saved roster.
        member.IsBoatAdmin = isAdmin;
    }

    // ----- QR + share -----------------------------------------------------

    void ShowQr(string payload)
    {
        try
        {
            using var generator = new QRCodeGenerator();
            // Error-correction level M. Module size 6 for a 25-module code with its 4-module quiet
            // zone each side gives a 198-pixel PNG before scaling to 220.
            var data = generator.CreateQrCode(payload, QRCodeGenerator.ECCLevel.M);
            var png = new PngByteQRCode(data).GetGraphic(6);
            // The factory makes a fresh stream over the same bytes each time the image asks, so
            // reloading the source never reads a disposed or exhausted stream.
            QrImage.Source = ImageSource.FromStream(() => new MemoryStream(png));
            QrSection.IsVisible = true;
        }
        catch
        {
            // If generation fails for any reason the share link still works.
            QrSection.IsVisible = false;
        }
    }

    /// <summary>
    /// An async void event handler, so every failure is caught here and shown as an alert instead
    /// of escaping to the app.
    /// </summary>
    async void OnShareClicked(object sender, EventArgs e)
    {
        try
        {
            await Share.Default.RequestAsync(new ShareTextRequest
            {
                Title = "Join " + invite.BoatName,
                Text = invite.ShareText()
            });
        }
        catch (Exception ex)
        {
            await Dialogs.ShowAlert(this, "Couldn't share", ex.Message, "OK");
        }
    }

}
