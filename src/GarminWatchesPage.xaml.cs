/*
 * Shows a guide to Garmin watches. The constructor binds the watch list and the avoid card to
 * GarminWatchGuide data and sets up two mock faces, one awake and one asleep. Each button carries
 * its watch as binding context, and the click handlers turn that watch into a Garmin or retailer
 * link for OpenAsync. Handler exceptions go to CrashLog rather than escaping async void.
 */
namespace SyneVan;

public partial class GarminWatchesPage : ContentPage
{
    public GarminWatchesPage()
    {
        InitializeComponent();

        BindableLayout.SetItemsSource(WatchList, GarminWatchGuide.Watches);
        AvoidCard.BindingContext = GarminWatchGuide.Avoid;

        WatchOnMock.Drawable = new WatchMockDrawable { Asleep = false };
        WatchAsleepMock.Drawable = new WatchMockDrawable { Asleep = true };

        // The two mock faces are square; size them to the space actually on offer:
        // half the row, up to 300.
        WatchMockGrid.SizeChanged += OnWatchMockGridSizeChanged;
    }

    void OnWatchMockGridSizeChanged(object sender, EventArgs e)
    {
        try
        {
            // Each face gets half the row minus the gap: a width of 500 with spacing 10 gives 245,
            // and a width of 700 gives 345, which is capped to 300.
            var size = Math.Min(300d, (WatchMockGrid.Width - WatchMockGrid.ColumnSpacing) / 2d);
            // Zero or negative sizes before layout, and changes under one unit, leave the heights
            // alone.
            if (size <= 0 || Math.Abs(WatchOnMock.HeightRequest - size) < 1d) return;
            WatchOnMock.HeightRequest = size;
            WatchAsleepMock.HeightRequest = size;
        }
        catch (Exception ex) { CrashLog.Record("Garmin watches", ex); }
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        GettingStarted.NoteWatchGuideSeen();
    }

    async void OnBuyFromGarminClicked(object? sender, EventArgs e)
    {
        try
        {
            // Only a button bound to a GarminWatch goes on; anything else is ignored.
            if (sender is not Button { BindingContext: GarminWatch watch }) return;
            await OpenAsync(GarminWatchGuide.GarminUrl(watch));
        }
        catch (Exception ex) { CrashLog.Record("Garmin watches", ex); }
    }

    async void OnUkRetailersClicked(object? sender, EventArgs e)
    {
        try
        {
            if (sender is not Button { BindingContext: GarminWatch watch }) return;

            var retailers = GarminWatchGuide.Retailers;
            var pick = await Dialogs.ShowSheet(this, $"Buy the {watch.Name}", "Cancel", null,
                retailers.Select(r => r.Name).ToArray());
            // Cancel or a dismissed sheet matches no retailer name, so nothing opens.
            var chosen = retailers.FirstOrDefault(r => r.Name == pick);
            if (chosen != null) await OpenAsync(chosen.UrlFor(watch));
        }
        catch (Exception ex) { CrashLog.Record("Garmin watches", ex); }
    }

    async Task OpenAsync(string url)
    {
        // A malformed or relative URL is dropped silently, while a launcher failure is shown as an
        // alert.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return;
        try { await Launcher.Default.OpenAsync(uri); }
        catch (Exception ex) { await Dialogs.ShowAlert(this, "Couldn't open", ex.Message, "OK"); }
    }
}
