/*
 * Builds the settings hub: a header photo and title, a section of three tiles and a section of
 * eight rows, each wired to a handler that opens its own settings page. The constructor runs setup
 * once, and each tap afterwards pushes a new page instance onto the navigation stack. Only the
 * smartwatch handler guards against failure, falling back to opening a web page and then to an
 * alert.
 */
using System;
using Microsoft.Maui.ApplicationModel;

namespace SyneVan;

public partial class SettingsPage : ContentPage
{
    public SettingsPage()
    {
        // Must run first: it creates the XAML-named elements such as Hero and BodyStack, which the
        // following lines use.
        InitializeComponent();
        Hero.UsePhoto("settings");
        Hero.Set("Settings", "This device, the boat, and how it all behaves");
        // The menu is built once here, so tiles and rows are fixed for the life of the page.
        BuildMenu();
        MainMenuSwipe.Attach(this, "//settings");
    }

    void BuildMenu()
    {
        // Everyday things up top: what's shared, and the FAQ.
        var top = new HubTileSection("SETTINGS");
        top.Add(new HubTile(MenuIcon.Device, "Sharing", "Share with crew and browsers",
            OnDeviceClicked, "BrandTeal"));
        top.Add(new HubTile(MenuIcon.Book, "FAQ", "Watch and alarm questions",
            OnFaqClicked, "BrandLightBlue"));
        top.Add(new HubTile(MenuIcon.Display, "Display", "Theme, 24-hour clock, brightness",
            OnDisplayClicked, "BrandAmber"));
        // Called after all three tiles are added, so the layout covers the complete set.
        top.Relayout();

        // The rest are rows.
        var rows = new HubRowSection("");
        rows.Add(new HubRow(MenuIcon.Checklist, "Getting started", "The steps to get a boat sailing",
            OnGettingStartedClicked, "BrandLime"));
        rows.Add(new HubRow(MenuIcon.Clock, "Watch", "Watch limits, patterns and night hours",
            OnWatchClicked, "BrandPurple"));
        rows.Add(new HubRow(MenuIcon.Trophy, "Race", "Class-rating bands for the fleet",
            OnRaceClicked, "BrandBrown"));
        rows.Add(new HubRow(MenuIcon.Cloud, "Data sources", "Sailing region, tides, weather model",
            OnDataClicked, "BrandCyan"));
        rows.Add(new HubRow(MenuIcon.Smartwatch, "Choose a Smartwatch", "Garmin watches for sailing, scored and priced",
            OnSmartwatchClicked, "BrandForest"));
        rows.Add(new HubRow(MenuIcon.Crew, "Account", "Sign in, and keep your boats and details safe",
            OnAccountClicked, "BrandOrange"));
        rows.Add(new HubRow(MenuIcon.Save, "Backup and restore", "Save the boat to a file, restore it, or start again",
            OnBackupClicked, "BrandRose"));
        rows.Add(new HubRow(MenuIcon.Info, "About", "Version, the story, and supporting the app",
            OnAboutClicked, "BrandBlue"));
        rows.Relayout();

        // The tile section is added before the rows, so it appears above them in the stack.
        BodyStack.Children.Add(top);
        BodyStack.Children.Add(rows);
    }

    /// <summary>
    /// Each handler builds a new page on every tap, so no page state carries over between visits;
    /// async void fits the (object, EventArgs) handler shape the tiles take.
    /// </summary>
    async void OnDeviceClicked(object sender, EventArgs e) => await Navigation.PushAsync(new SettingsDevicePage());
    async void OnAccountClicked(object sender, EventArgs e) => await Navigation.PushAsync(new AccountPage());
    async void OnBackupClicked(object sender, EventArgs e) => await Navigation.PushAsync(new SettingsBackupPage());
    async void OnGettingStartedClicked(object sender, EventArgs e) => await Navigation.PushAsync(new GettingStartedPage());
    async void OnDisplayClicked(object sender, EventArgs e) => await Navigation.PushAsync(new SettingsDisplayPage());
    async void OnWatchClicked(object sender, EventArgs e) => await Navigation.PushAsync(new SettingsWatchPage());
    async void OnRaceClicked(object sender, EventArgs e) => await Navigation.PushAsync(new SettingsRacePage());
    async void OnDataClicked(object sender, EventArgs e) => await Navigation.PushAsync(new SettingsDataPage());
    async void OnSmartwatchClicked(object sender, EventArgs e)
    {
        try
        {
            // Building or pushing the page may throw, and the catch below handles that instead of
            // letting the exception escape this async void handler.
            await Navigation.PushAsync(new GarminWatchesPage());
        }
        catch (Exception ex)
        {
            // A page failing to build shouldn't leave the tile doing nothing —
            // fall back to the manufacturer's own site, and keep a note of why.
            CrashLog.Record("Garmin watches", ex);
            // If the browser launch also fails, the second exception's message is shown in an
            // alert, so the tap always ends in some visible result.
            try { await Launcher.Default.OpenAsync(new Uri("https://www.garmin.com/en-US/c/sports-fitness/marine-watches/")); }
            catch (Exception ex2) { await Dialogs.ShowAlert(this, "Couldn't open", ex2.Message, "OK"); }
        }
    }
    /// <summary>
    /// Same push-a-new-page pattern as the handlers above.
    /// </summary>
    async void OnFaqClicked(object sender, EventArgs e) => await Navigation.PushAsync(new SettingsFaqPage());
    async void OnAboutClicked(object sender, EventArgs e) => await Navigation.PushAsync(new SettingsAboutPage());
}
