using System.Collections.Generic;
using System.Linq;
using Microsoft.Maui.Controls;

namespace SyneVan;

// Owner & admins — the same screen on every device, adapted to what that device
// is allowed to do rather than shown three different ways.
//
//  * The Owner can hand the boat to anyone on the crew list.
//  * Whoever may manage admins can grant or remove a crew member's admin role.
//  * Anyone else who opens it gets the list read-only, which is just honest:
//    it is how you find out who to ask when you can't do something yourself.
public partial class BoatTeamPage : ContentPage
{
    private List<CrewMember> _crew = new();

    public BoatTeamPage()
    {
        InitializeComponent();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        Refresh();
    }

    private void Refresh()
    {
        _crew = FileManager.LoadAllKnownCrew();
        // The owner is null when no id is set, and also when the stored id matches nobody on the
        // loaded crew list. Both cases fall through to the unowned wording below.
        CrewMember? owner = AppSettings.BoatOwnerCrewId is { } id
            ? _crew.FirstOrDefault(c => c.Id == id)
            : null;

        // Whether the transfer button shows comes from the capability, not from comparing this
        // device's crew id with the owner.
        bool isOwner = Capabilities.CanTransferBoatOwnership;
        bool canManage = Capabilities.CanManageBoatAdmins;

        if (owner != null)
        {
            OwnerLabel.Text = owner.DisplayName;
            OwnerDetailLabel.Text = AppSettings.MyCrewId == owner.Id
                ? "That's you — you can hand the boat to someone else below."
                : "They can hand the boat to someone else. You can do everything else an owner can.";
            TransferButton.Text = "Transfer ownership";
        }
        else
        {
            // Distinguishes a boat whose owner gave it up from one nobody has
            // claimed yet.
            bool lost = AppSettings.BoatOwnerReleased;
            OwnerLabel.Text = lost ? "No owner" : "Not claimed yet";
            OwnerDetailLabel.Text =
                (lost ? "The owner gave the boat up when they left SyneVan. " : "")
                + "Whoever claims it has final say on this boat, and can hand it to someone else later.";
            TransferButton.Text = "Claim ownership";
        }

        TransferButton.IsVisible = isOwner;

        // The owner gets their own card, so they are left out of the admin lists. With no owner,
        // or an owner id missing from the crew list, every crew member is listed.
        var rows = _crew
            .Where(c => owner == null || c.Id != owner.Id)
            .OrderBy(c => c.DisplayName, System.StringComparer.OrdinalIgnoreCase)
            .Select(c => new AdminRow
            {
                Id = c.Id,
                Name = c.DisplayName,
                IsAdmin = c.IsBoatAdmin,
                CanEdit = canManage,
                Joined = DescribeJoined(c),
            })
            .ToList();

        var current = rows.Where(r => r.IsAdmin).ToList();
        var others = rows.Where(r => !r.IsAdmin).ToList();

        BindableLayout.SetItemsSource(CurrentAdminsList, current);
        BindableLayout.SetItemsSource(OtherCrewList, others);

        CurrentAdminsLabel.IsVisible = current.Count > 0;
        // The "Everyone else" header only appears when there is an admins section above it to set
        // it apart. Otherwise the plain list stands on its own.
        OtherCrewLabel.IsVisible = current.Count > 0 && others.Count > 0;
        // Empty here means nobody besides the owner is on the crew list, not that there are no
        // admins.
        EmptyAdminsLabel.IsVisible = rows.Count == 0;

        ReadOnlyLabel.IsVisible = !canManage;
        ReadOnlyLabel.Text = Capabilities.BoatRosterDecidesAuthority
            ? "Only the owner or an existing admin can change this — it's set on the boat, not on your own phone, so ask the owner to add you."
            : "Only the owner or an existing admin can change this.";
    }

    private static string DescribeJoined(CrewMember c)
    {
        // A displayable hint that someone's on the app, not proof.
        if (c.PersonId == null) return "";
        // The format shows the weekday, day and short month name, with no year.
        return c.PersonClaimedAt is { } t
            ? $"On the app since {t:ddd d MMM}"
            : "On the app";
    }

    private async void OnTransferClicked(object? sender, System.EventArgs e)
    {
        // The capability is checked again because the button's visibility was set at the last
        // Refresh, which may be out of date.
        if (!Capabilities.CanTransferBoatOwnership) return;

        if (_crew.Count == 0)
        {
            await Dialogs.ShowAlert(this,
                "No crew yet",
                "Add someone to the Crew Directory first, then come back here.",
                "OK");
            return;
        }

        // Transfer to the current owner isn't meaningful, so they are left out
        // of the list; with no owner at all, everyone on the crew is offered.
        var candidates = _crew.Where(c => c.Id != AppSettings.BoatOwnerCrewId).ToList();
        if (candidates.Count == 0)
        {
            await Dialogs.ShowAlert(this,
                "No-one else yet",
                "Add someone else to the Crew Directory first, then come back here.",
                "OK");
            return;
        }

        string[] names = candidates.Select(c => c.DisplayName).ToArray();
        string pick = await Dialogs.ShowSheet(this, "Make owner", "Cancel", null, names);
        // The sheet can return null or empty when dismissed, or the cancel text, so all of these
        // count as cancelling.
        if (string.IsNullOrEmpty(pick) || pick == "Cancel") return;

        // A crew member is matched by display name. If two members share a name, the first one in
        // the candidate list is chosen.
        var member = candidates.FirstOrDefault(c => c.DisplayName == pick);
        if (member == null) return;

        // One consequence decides the wording: whoever is currently the owner
        // stops being one once this goes through, which is the part worth
        // confirming.
        string consequences = AppSettings.BoatOwnerCrewId == null
            ? $"{member.DisplayName} will have final say on this boat, and can hand it to someone else later."
            : $"{member.DisplayName} takes over as owner. You'll still be able to do everything an admin can — you just won't be able to take the boat away from them.";

        bool ok = await Dialogs.ShowAlert(this,
            $"Make {member.DisplayName} the owner?",
            consequences,
            "Make owner",
            "Cancel");
        if (!ok) return;

        // The outgoing owner stays on as an admin, saved and offered the boat's keybox as a switched-on
        // admin is. Refresh then redraws the owner card and the lists.
        if (_crew.FirstOrDefault(c => c.Id == AppSettings.BoatOwnerCrewId) is { IsBoatAdmin: false } outgoing)
        {
            outgoing.IsBoatAdmin = true;
            FileManager.SaveAllKnownCrew(_crew);
            if (AppSettings.BoatId is { } boatId) { CloudKeybox.Offer(boatId, outgoing.Id); CloudSync.PublishSoon(); }
        }
        AppSettings.BoatOwnerCrewId = member.Id;
        Refresh();
    }

    private void OnAdminToggled(object? sender, ToggledEventArgs e)
    {
        // A bound switch also raises Toggled as its row is built; only a change from the saved flag
        // is a tap (otherwise Refresh rebuilds the rows, which toggle again, without end).
        if ((sender as Switch)?.BindingContext is AdminRow bound
            && _crew.FirstOrDefault(c => c.Id == bound.Id)?.IsBoatAdmin == e.Value) return;
        // The switch is already flipped on screen when this handler runs, so redrawing from saved
        // data is what undoes it.
        if (!Capabilities.CanManageBoatAdmins)
        {
            // Snap the switch back rather than leave it showing something that
            // never saved.
            Refresh();
            return;
        }

        if ((sender as Switch)?.BindingContext is not AdminRow row) return;
        var member = _crew.FirstOrDefault(c => c.Id == row.Id);
        if (member == null) return;

        member.IsBoatAdmin = e.Value;
        // The crew list is saved before the keybox is offered or withdrawn, so the admin flag is
        // stored even when there is no boat id.
        FileManager.SaveAllKnownCrew(_crew);
        if (AppSettings.BoatId is { } boatId)
        {
            // Hand (or take back) the boat's own keybox copy too, not only the
            // flag just saved.
            if (e.Value)
                CloudKeybox.Offer(boatId, member.Id);
            else
                CloudKeybox.Withdraw(boatId, member.Id);
            CloudSync.PublishSoon();
        }
        // Refreshing moves the row between the "Admins now" and "Everyone else" lists to match its
        // new state.
        Refresh();
    }

    private sealed class AdminRow
    {
        public System.Guid Id { get; set; }
        public string Name { get; set; } = "";
        public string Joined { get; set; } = "";
        public bool IsAdmin { get; set; }
        public bool CanEdit { get; set; }
        /// <summary>
        /// This drives the visibility of the joined label, so crew who are not on the app show only
        /// their name.
        /// </summary>
        public bool HasJoined => Joined.Length > 0;
    }
}
