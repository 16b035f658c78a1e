/*
 * Shows the boat hub: the sections are built once in the constructor, and their text is refreshed
 * each time the page appears. BuildHub creates the boat, directories, maintenance and social
 * sections and keeps references to the parts whose text changes later. Refresh reads AppSettings
 * and FileManager to fill the hero header, social links, snag count and race count. Tap handlers
 * either push a detail page onto this page's navigation stack or switch Shell routes to another
 * top-level page. Social link taps go through OpenSocialAsync, which checks the link before
 * launching it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;

namespace SyneVan;

public partial class BoatSettingsPage : ContentPage
{
    /// <summary>
    /// Kept as fields so Refresh can update them after BuildHub; the directories and maintenance
    /// sections stay locals because nothing on them changes later.
    /// </summary>
    private HubRowSection _boatSection;
    /// <summary>
    /// Built with an empty subtitle; RefreshSnagSummary fills it on each appearance.
    /// </summary>
    private HubRow _snagRow;
    private HubTile _raceCalendarTile;
    private HubSocialSection _socialSection;

    public BoatSettingsPage()
    {
        InitializeComponent();
        BuildHub();
        MainMenuSwipe.Attach(this, "//boatsettings");
    }

    private void BuildHub()
    {
        // THIS BOAT: the boat's identity (details/team/links).
        _boatSection = new HubRowSection("THIS BOAT");
        _boatSection.Add(new HubRow(MenuIcon.Sailboat, "Boat details",
            "Name, flag, sail number, rating, photo", OnEditBoatDetailsClicked, "BrandCyan"));
        _boatSection.Add(new HubRow(MenuIcon.Cog, "Owner & admins",
            "Who runs this boat, and who else can", OnEditBoatTeamClicked, "BrandSlate"));
        _boatSection.Add(new HubRow(MenuIcon.Chat, "Chat & social links",
            "WhatsApp, website and social media", OnEditSocialLinksClicked));
        _boatSection.Relayout();

        // DIRECTORIES: rosters you reach to phone / message / find crew.
        var directories = new HubTileSection("DIRECTORIES");
        directories.Add(new HubTile(MenuIcon.Crew, "Crew Directory",
            "View & contact crew", OnGoToCrewClicked, "BrandOrchid"));
        // Boats worth knowing, not another club roster.
        directories.Add(new HubTile(MenuIcon.Fleet, "Boat Directory",
            "Every boat we've met", OnGoToOtherBoatsClicked, "BrandGreen"));
        // The subtitle starts empty here and is set by RefreshCalendarSummary whenever the page
        // appears.
        _raceCalendarTile = directories.Add(new HubTile(MenuIcon.Calendar, "Race calendar", "",
            OnRaceCalendarClicked, "BrandViolet"));
        directories.Relayout();

        // MAINTENANCE: the snag list, then the maintenance log.
        var maintenance = new HubRowSection("MAINTENANCE");
        // Crew-facing tool: spot a job or defect on deck and add it in a tap.
        _snagRow = maintenance.Add(new HubRow(MenuIcon.Warning, "Snagging list", "",
            OnSnagListClicked, "BrandCoral"));
        maintenance.Add(new HubRow(MenuIcon.Tools, "Maintenance log",
            "Record & track work done", OnMaintenanceLogClicked, "BrandBrown"));
        maintenance.Relayout();
        _socialSection = new HubSocialSection("SOCIAL");

        BodyStack.Children.Add(_boatSection);
        BodyStack.Children.Add(directories);
        BodyStack.Children.Add(maintenance);
        BodyStack.Children.Add(_socialSection);
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Runs on every appearance, not just once, so edits made on pushed pages show up when the
        // user navigates back.
        Refresh();
    }

    private void Refresh()
    {
        var name = AppSettings.BoatName;
        // A missing or whitespace-only name falls back to "Your boat".
        Hero.Set(string.IsNullOrWhiteSpace(name) ? "Your boat" : name,
            ComposeBoatDetailsLine());
        _boatSection.IsVisible = true;
        // When UsePhotoFile returns false, the built-in "boat" image is used instead.
        if (!Hero.UsePhotoFile(AppSettings.BoatPhotoPath))
            Hero.UsePhoto("boat");

        RefreshSocialLinks();
        RefreshSnagSummary();
        RefreshCalendarSummary();
    }

    /// The race calendar gets the same at-a-glance subtitle the other hub rows carry.
    private void RefreshCalendarSummary()
    {
        int n = FileManager.LoadUpcomingRaces().Count;
        // For example, 0 races gives "None coming up", 1 gives "1 upcoming race" and 3 gives "3
        // upcoming races".
        _raceCalendarTile.SetSubtitle(n switch
        {
            0 => "None coming up",
            1 => "1 upcoming race",
            _ => $"{n} upcoming races",
        });
    }

    private void RefreshSnagSummary()
    {
        var snags = FileManager.LoadSnags();
        int open = snags.Count(s => !s.IsDone);
        // An empty list and a fully cleared list read differently: no snags gives "No jobs or
        // defects logged", 4 snags all done gives "All cleared", and 2 not done gives "2
        // outstanding jobs".
        _snagRow.SetSubtitle(snags.Count == 0 ? "No jobs or defects logged"
            : open switch
            {
                1 => "1 outstanding job",
                0 => "All cleared",
                _ => $"{open} outstanding jobs",
            });
    }

    /// <summary>
    /// Adds only the fields that are set, always in this order, and joins them with " · ". For
    /// example, a sail number of "1234" plus a PHRF rating of 99 gives "1234 · PHRF 99".
    /// </summary>
    private static string ComposeBoatDetailsLine()
    {
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(AppSettings.SailNumber))
            parts.Add(AppSettings.SailNumber);
        if (!string.IsNullOrWhiteSpace(AppSettings.BoatType))
            parts.Add(AppSettings.BoatType);
        // Length is stored in metres and converted to the display unit, shown with up to two
        // decimals; zero or negative lengths are left out.
        if (AppSettings.BoatLengthMeters > 0d)
            parts.Add($"{AppSettings.MetresToDisplay(AppSettings.BoatLengthMeters):0.##}{AppSettings.LengthUnitLabel}");
        if (!string.IsNullOrWhiteSpace(AppSettings.HomePort))
            parts.Add(AppSettings.HomePort);
        if (AppSettings.OurBoatRating > 0d)
        {
            // Any rating type other than PHRF is printed as IRC with three decimals, so 1.05 shows
            // as "IRC 1.050"; PHRF keeps at most one decimal.
            parts.Add(AppSettings.OurBoatRatingType == HandicapType.PHRF
                ? $"PHRF {AppSettings.OurBoatRating:0.#}"
                : $"IRC {AppSettings.OurBoatRating:0.000}");
        }
        return parts.Count == 0
            ? "Tap below to add boat name, flag, rating, etc."
            : string.Join(" · ", parts);
    }

    // ---------- Edit Boat Details ----------

    private async void OnEditBoatDetailsClicked(object sender, EventArgs e)
    {
        await Navigation.PushAsync(new BoatDetailsPage());
    }

    // ---------- Social links ----------

    /// Renders the saved channel links as one-tap rows.
    private void RefreshSocialLinks()
    {
        // The hint pointing to the edit row is shown only when Capabilities.CanEditRaceSetup is
        // true.
        _socialSection.EmptyText = Capabilities.CanEditRaceSetup
            ? "No links yet — add them from Chat & social links above."
            : "No links yet.";
        // Replaces the whole link list on each refresh, and every link's tap calls OpenSocialAsync
        // with its URL.
        _socialSection.Set(BoatLinks.CurrentTargets(), url => OpenSocialAsync(url));
    }

    private async void OnEditSocialLinksClicked(object sender, EventArgs e)
    {
        await Navigation.PushAsync(new BoatSocialPage());
    }

    private async void OnEditBoatTeamClicked(object sender, EventArgs e)
    {
        await Navigation.PushAsync(new BoatTeamPage());
    }

    /// Launches a saved link with the system launcher; links that don't
    /// parse as absolute URIs are reported instead.
    private async Task OpenSocialAsync(string url)
    {
        // Relative or malformed strings stop here with an alert and never reach the launcher.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            await Dialogs.ShowAlert(this, "Bad link",
                "That handle / URL doesn't parse.", "OK");
            return;
        }
        try
        {
            // Any exception from the launch is caught below and shown as an alert with its
            // message, so it does not escape this method.
            await Launcher.Default.OpenAsync(uri);
        }
        catch (Exception ex)
        {
            await Dialogs.ShowAlert(this, "Couldn't open", ex.Message, "OK");
        }
    }

    // ---------- Cross-links ----------

    private async void OnGoToCrewClicked(object sender, EventArgs e)
    {
        // The "//" absolute Shell route switches to another top-level page, unlike the PushAsync
        // handlers, which stack a page on top of this one.
        await Shell.Current.GoToAsync("//crewdirectory");
    }

    private async void OnGoToOtherBoatsClicked(object sender, EventArgs e)
    {
        await Shell.Current.GoToAsync("//otherboats");
    }

    private async void OnRaceCalendarClicked(object sender, EventArgs e)
    {
        await Shell.Current.GoToAsync("//racecalendar");
    }

    private async void OnSnagListClicked(object sender, EventArgs e)
    {
        await Navigation.PushAsync(new SnagListPage());
    }

    private async void OnMaintenanceLogClicked(object sender, EventArgs e)
    {
        await Navigation.PushAsync(new MaintenanceLogPage());
    }
}
