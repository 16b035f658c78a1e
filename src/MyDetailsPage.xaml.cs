using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Layouts;
using System.Linq;

namespace SyneVan
{
    public partial class MyDetailsPage : ContentPage
    {
        CrewMember me;

        HubRow? _boatsRow;

        List<CrewMember> allCrew = new();

        public MyDetailsPage()
        {
            InitializeComponent();
            Hero.UsePhoto("crew");
            BuildMore();
        }

        /// <summary>The overflow section: three tiles over a list of full-width rows.</summary>
        void BuildMore()
        {
            var overflow = new HubTileSection("");
            overflow.Add(new HubTile(MenuIcon.Doc, "Personal", "Passport and next of kin",
                OnIdDocsClicked, "BrandCyan"));
            overflow.Add(new HubTile(MenuIcon.Calendar, "My availability", "Say which races you're in for",
                OnAvailabilityClicked, "BrandViolet"));
            overflow.Add(new HubTile(MenuIcon.Trophy, "Sailing CV", "Your races, miles and qualifications",
                OnSailingCvClicked, "BrandAmber"));
            // Relayout follows the last Add so the section lays out all three tiles.
            overflow.Relayout();
            MoreHost.Children.Add(overflow);

            var rows = new HubRowSection("");
            // The row is kept so RefreshBoatsRow can rewrite its subtitle; its subtitle starts
            // empty until the first refresh.
            _boatsRow = rows.Add(new HubRow(MenuIcon.Swap, "My boats", "", OnMyBoatsClicked, "BrandGreen"));
            rows.Add(new HubRow(MenuIcon.Calendar, "My diary", "Your races and events, on every boat",
                OnDiaryClicked, "BrandMagenta"));
            rows.Add(new HubRow(MenuIcon.Crew, "Roles", "View and manage your roles on board",
                OnRolesClicked, "BrandTeal"));
            rows.Add(new HubRow(MenuIcon.Bell, "Reminders", "Your own medication, water and meals",
                OnRemindersClicked, "BrandOrange"));
            rows.Add(new HubRow(MenuIcon.Bag, "Preparation", "Your own packing list and prep, for every race",
                OnPreparationClicked, "BrandBrown"));
            rows.Add(new HubRow(MenuIcon.Book, "Contacts", "People you know, on every boat", OnContactsClicked,
                "BrandOrchid"));
            rows.Add(new HubRow(MenuIcon.Cog, "Settings", "Your data, and this device's watch pairing",
                OnMySettingsClicked, "BrandSlate"));
            rows.Relayout();
            MoreHost.Children.Add(rows);
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            Refresh();
        }

        public void Refresh()
        {
            // Runs before the profile lookup and its early return, so the boats row subtitle is
            // refreshed even when no profile is set.
            RefreshBoatsRow();

            // The Crew tab is the hub's front door — it may be how the crew first reaches this device —
            // so it repairs a stale link (its recorded boat was restored).
            PersonStore.RestoreOntoCurrentBoat(true);
            Guid? myId = AppSettings.MyCrewId;
            // Reloaded on every refresh so a profile picked or deleted elsewhere is seen when the
            // tab reappears.
            allCrew = FileManager.LoadAllKnownCrew();

            // A set id whose member is no longer among the known crew yields null here, just like
            // no id at all; the hint below tells the two cases apart by myId.
            me = myId switch
            {
                null => null,
                _ => allCrew.FirstOrDefault(c => c.Id == myId.Value)
            };

            if (me == null)
            {
                Hero.Set("Crew", "Your profile, roles and documents");
                NoProfileHint.Text = (myId == null
                    ? "No profile set."
                    : "Profile points at a deleted crew member — pick again.") + " Set it from \"My boats\" below.";
                NoProfileHint.IsVisible = true;
                // Returning leaves the hero on its generic title; the tiles stay usable and ask
                // for a profile when tapped.
                return;
            }

            Hero.Set(me.DisplayName, "Your profile, roles and documents");
            NoProfileHint.IsVisible = false;
        }

        async Task<bool> EnsureProfileAsync()
        {
            if (me != null) return true;
            await ProfilePicker.PickAsync(this);
            // Refresh re-reads the chosen id and updates the header and hint, so `me` reflects the
            // pick.
            Refresh();
            return me != null;
        }

        async void OnRolesClicked(object sender, EventArgs e)
        {
            if (!await EnsureProfileAsync()) return;
            await Navigation.PushAsync(new MyRolesPage(me));
        }

        /// <summary>
        /// Boats, contacts and diary open without a profile, so "My boats" stays reachable to set
        /// one.
        /// </summary>
        async void OnMyBoatsClicked(object sender, EventArgs e) =>
            await Navigation.PushAsync(new MyBoatsPage());

        async void OnContactsClicked(object sender, EventArgs e) =>
            await Navigation.PushAsync(new ContactsPage());

        // Crew preparation = the user's own RaceJobs rows, which are per-user, not per-boat: the same
        // list shows regardless of which hull is active.
        async void OnPreparationClicked(object sender, EventArgs e) =>
            await Navigation.PushAsync(new RaceJobsPage(personal: true));

        // The current boat's name, shown on the boats row: the row sits within a tap of several boats,
        // so it should say plainly which one it opens, and that there are more of them.
        void RefreshBoatsRow()
        {
            var name = AppSettings.BoatName;
            // Blank or whitespace names fall back to a placeholder; a set name is trimmed before
            // display.
            var here = string.IsNullOrWhiteSpace(name) ? "No boat named yet" : "On " + name.Trim();
            var count = BoatSwitcher.CountKnownBoats();
            // The bang relies on BuildMore having set the row in the constructor, before any
            // refresh. Example: boat "Aurora" with three known boats reads "On Aurora · 3 boats";
            // with one it reads "On Aurora — switch or add another".
            _boatsRow!.SetSubtitle(count > 1 ? $"{here} · {count} boats" : here + " — switch or add another");
        }

        async void OnMySettingsClicked(object sender, EventArgs e)
        {
            if (!await EnsureProfileAsync()) return;
            await Navigation.PushAsync(new MySettingsPage(me!));
        }

        async void OnAvailabilityClicked(object sender, EventArgs e)
        {
            // Availability is the user's own, not the displayed crew member's, so no profile is needed here.
            await Navigation.PushAsync(new MyAvailabilityPage());
        }

        async void OnDiaryClicked(object sender, EventArgs e) =>
            await Navigation.PushAsync(new MyDiaryPage());

        // Personal name, date of birth, passport and next of kin — shared across every yacht, no matter
        // who owns it.
        async void OnIdDocsClicked(object sender, EventArgs e)
        {
            if (!await EnsureProfileAsync()) return;
            await Navigation.PushAsync(new CrewDetailsPage(me!, isFirstTimeSetup: false));
        }

        async void OnRemindersClicked(object sender, EventArgs e)
        {
            if (!await EnsureProfileAsync()) return;
            await Navigation.PushAsync(new CrewRemindersPage(me!));
        }

        async void OnSailingCvClicked(object sender, EventArgs e)
        {
            if (!await EnsureProfileAsync()) return;
            await Navigation.PushAsync(new SailingCvPage(me!));
        }
    }
}
