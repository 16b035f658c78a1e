/*
 * Settings page for choosing tide and weather data sources. On appearing it fills the tide-region
 * picker, key and station entries and weather-model picker from stored settings, and on leaving it
 * writes the trimmed key and station back. Picker handlers save the new choice and redraw the
 * sections that depend on it. Two suppress flags stop those handlers from reacting when the page
 * sets a selection itself. Refresh buttons save the entry text before fetching and report the
 * outcome in a status label, and location-based actions treat a latitude and longitude of both
 * zero as no location.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;

namespace SyneVan;

public partial class SettingsDataPage
{
    /// <summary>
    /// Set while RefreshTideUi assigns SelectedIndex so that OnTideRegionChanged ignores the change
    /// and does not write the region back to AppSettings.
    /// </summary>
    private bool _suppressTideRegionChange;
    /// <summary>
    /// Does the same for the weather-model picker while RefreshWeatherModelUi sets its items and
    /// selection.
    /// </summary>
    private bool _suppressWeatherModel;

    public SettingsDataPage()
    {
        InitializeComponent();
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        await Task.CompletedTask;
        RefreshTideUi();
        RefreshWeatherUi();
        // Called last, once both sections have been filled from settings.
        ReadOnlyLock.Apply(this);
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();

        // A null entry becomes an empty string, and each setting is only assigned when its value
        // differs from what is stored.
        string key = WorldTidesKeyEntry.Text?.Trim() ?? "";
        string station = StationIdEntry.Text?.Trim() ?? "";
        if (AppSettings.WorldTidesApiKey != key)
        {
            AppSettings.WorldTidesApiKey = key;
        }
        if (AppSettings.TidesStationId != station)
        {
            AppSettings.TidesStationId = station;
        }
    }

    // ---------------- tide sources ----------------

    private void RefreshTideUi()
    {
        WatchSystemConfig system = WatchSystemConfig.LoadFromPreferences();

        _suppressTideRegionChange = true;
        // This index mapping must mirror the one in OnTideRegionChanged: NotSet and any other
        // value select row 0.
        TideRegionPicker.SelectedIndex = system.TideRegion switch
        {
            TideRegion.UkEurope => 1,
            TideRegion.UsCanadaCaribbean => 2,
            TideRegion.RestOfWorld => 3,
            _ => 0
        };
        _suppressTideRegionChange = false;

        WorldTidesKeyEntry.Text = AppSettings.WorldTidesApiKey;
        // The station ID is read from the loaded config, while the key above comes from
        // AppSettings.
        StationIdEntry.Text = system.TidesStationId;
        ApplyTideRegionVisibility(system.TideRegion);
    }

    private void ApplyTideRegionVisibility(TideRegion region)
    {
        // For UkEurope only WorldTides shows; for UsCanadaCaribbean both NOAA and WorldTides show;
        // for NotSet only the prompt shows.
        NoaaSection.IsVisible = region == TideRegion.UsCanadaCaribbean;
        WorldTidesSection.IsVisible = region != TideRegion.NotSet;
        TideRegionPrompt.IsVisible = region == TideRegion.NotSet;
    }

    private void OnTideRegionChanged(object sender, EventArgs e)
    {
        if (_suppressTideRegionChange)
        {
            return;
        }

        TideRegion region = TideRegionPicker.SelectedIndex switch
        {
            1 => TideRegion.UkEurope,
            2 => TideRegion.UsCanadaCaribbean,
            3 => TideRegion.RestOfWorld,
            _ => TideRegion.NotSet
        };

        AppSettings.TideRegion = region;
        ApplyTideRegionVisibility(region);
        // The weather location can fall back to a region centre, so a region change can change the
        // location shown there.
        RefreshWeatherUi();
    }

    private async void OnRefreshWorldTidesClicked(object sender, EventArgs e)
    {
        try
        {
            string key = WorldTidesKeyEntry.Text?.Trim() ?? "";
            // Saved before fetching so the refresh uses the key currently typed, not the last
            // saved one.
            if (AppSettings.WorldTidesApiKey != key)
            {
                AppSettings.WorldTidesApiKey = key;
            }

            WorldTidesStatusLabel.Text = "Fetching from WorldTides…";
            TideRefresh.Outcome result = await TideRefresh.WorldTidesAsync(false);
            WorldTidesStatusLabel.Text = result.Message;
        }
        catch (Exception ex)
        {
            // An async void handler has no caller to catch its exceptions, so failures are logged
            // and shown in the label here.
            CrashLog.Record("Refresh from WorldTides", ex);
            WorldTidesStatusLabel.Text = "Couldn't refresh: " + ex.Message;
        }
    }

    private async void OnRefreshNoaaClicked(object sender, EventArgs e)
    {
        try
        {
            // Saved before fetching so NOAA is queried for the station currently typed.
            string station = StationIdEntry.Text?.Trim() ?? "";
            if (AppSettings.TidesStationId != station)
            {
                AppSettings.TidesStationId = station;
            }

            NoaaStatusLabel.Text = "Fetching from NOAA…";
            TideRefresh.Outcome result = await TideRefresh.NoaaAsync();
            NoaaStatusLabel.Text = result.Message;
        }
        catch (Exception ex)
        {
            CrashLog.Record("Refresh from NOAA", ex);
            NoaaStatusLabel.Text = "Couldn't refresh: " + ex.Message;
        }
    }

    // ---------------- weather ----------------

    private void RefreshWeatherUi()
    {
        WatchSystemConfig system = WatchSystemConfig.LoadFromPreferences();
        double lat = system.EffectiveLatitude;
        double lon = system.EffectiveLongitude;

        // Exactly 0,0 is treated as no location, so a real position at that point would also read
        // as unset.
        if (lat == 0 && lon == 0)
        {
            WeatherLocationLabel.Text = "Location: not set — pick a region above or wait for a GPS fix.";
        }
        else
        {
            // "here" is shown as GPS, "region" as the region-centre name, and any other source
            // string as it is.
            string source = system.EffectiveLocationSource switch
            {
                "here" => "GPS",
                "region" => system.TideRegion switch
                {
                    TideRegion.UkEurope => "UK / Europe region centre",
                    TideRegion.UsCanadaCaribbean => "US / Canada / Caribbean region centre",
                    _ => "region fallback"
                },
                var other => other
            };

            // For example, a latitude of -33.8688 and a longitude of 151.2093 display as 33.87°S
            // 151.21°E; zero counts as N or E.
            WeatherLocationLabel.Text = $"Location: {Math.Abs(lat):0.##}°{(lat >= 0 ? "N" : "S")} {Math.Abs(lon):0.##}°{(lon >= 0 ? "E" : "W")} ({source})";
        }

        RefreshWeatherModelUi(FileManager.LoadWeather());

        WeatherForecast cached = FileManager.LoadWeather();
        WeatherStatusLabel.Text = cached == null
            ? "No cached forecast yet."
            : $"Last fetched {TimeFormat.WithDate(cached.FetchedAt)} · {cached.Hourly.Count} hours.";
    }

    // The picker lines up one row per WeatherModels.All entry, in the same order.

    private void RefreshWeatherModelUi(WeatherForecast cached)
    {
        _suppressWeatherModel = true;
        // Items are only assigned the first time, so later refreshes keep the same list and change
        // only the selection.
        WeatherModelPicker.ItemsSource ??= WeatherModels.All;
        WeatherModelPicker.SelectedItem = WeatherModels.For(AppSettings.WeatherModel);
        _suppressWeatherModel = false;

        WeatherModelOption selected = WeatherModels.For(AppSettings.WeatherModel);
        WeatherModelOption cachedModel = cached == null ? null : WeatherModels.ForForecast(cached);

        // The note warns only when a cached forecast exists and its model differs from the chosen
        // one; otherwise it shows the chosen model's detail.
        WeatherModelNote.Text = cachedModel != null && cachedModel.Id != selected.Id
            ? $"The cached forecast is still {cachedModel.Name} — tap Refresh weather to fetch from {selected.Name}."
            : selected.Detail;
    }

    private void OnWeatherModelChanged(object sender, EventArgs e)
    {
        if (_suppressWeatherModel)
        {
            return;
        }

        // Ignores events where nothing is selected.
        if (WeatherModelPicker.SelectedItem is not WeatherModelOption model)
        {
            return;
        }

        // The forecast is fetched per model, so switching means the next refresh asks the
        // other model. The cached one stays on screen until then (the note says so).
        AppSettings.WeatherModel = model.Id;
        RefreshWeatherModelUi(FileManager.LoadWeather());
    }

    private async void OnRefreshWeatherClicked(object sender, EventArgs e)
    {
        WatchSystemConfig system = WatchSystemConfig.LoadFromPreferences();
        double lat = system.EffectiveLatitude;
        double lon = system.EffectiveLongitude;

        if (lat == 0 && lon == 0)
        {
            await Dialogs.ShowAlert(this, "No location", "Set a region above (or wait for a GPS fix) before refreshing weather.", "OK");
            return;
        }

        WeatherStatusLabel.Text = "Fetching…";
        // A null result means the fetch failed, and the service's LastError is shown when it has
        // one.
        WeatherForecast forecast = await WeatherService.FetchAsync(lat, lon);
        if (forecast == null)
        {
            WeatherStatusLabel.Text = WeatherService.LastError ?? "Refresh failed — check connection.";
            return;
        }

        // On success the whole weather section is redrawn, reloading the cache from file for the
        // status line and model note.
        RefreshWeatherUi();
    }

    private async void OnViewOnWindyClicked(object sender, EventArgs e)
    {
        WatchSystemConfig system = WatchSystemConfig.LoadFromPreferences();
        double lat = system.EffectiveLatitude;
        double lon = system.EffectiveLongitude;
        if (lat == 0 && lon == 0)
        {
            await Dialogs.ShowAlert(this, "No location", "Set a region above (or wait for a GPS fix) before opening Windy.", "OK");
            return;
        }

        // Invariant formatting keeps a period as the decimal separator in the URL whatever the
        // device culture, and coordinates are rounded to four places, e.g. 50.12345 becomes
        // 50.1235.
        await OpenAsync(FormattableString.Invariant($"https://www.windy.com/?{lat:0.####},{lon:0.####},9"));
    }

    private async void OnGetWorldTidesKeyClicked(object sender, EventArgs e)
    {
        await OpenAsync("https://www.worldtides.info/register");
    }

    private async Task OpenAsync(string url)
    {
        // A string that is not an absolute URI is ignored silently, while a launcher failure is
        // shown to the user in an alert.
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri))
        {
            return;
        }

        try
        {
            await Launcher.Default.OpenAsync(uri);
        }
        catch (Exception ex)
        {
            await Dialogs.ShowAlert(this, "Couldn't open", ex.Message, "OK");
        }
    }
}
