using ZXing.Net.Maui;

namespace SyneVan;

/// <summary>
/// Full-screen camera that scans an invite QR code and hands its text back.
/// </summary>
public partial class QrScanPage : ContentPage
{
    readonly Action<string> onScanned;
    /// <summary>
    /// Set on the first good scan so later detection events are ignored.
    /// </summary>
    bool handled;

    public QrScanPage(Action<string> onScanned)
    {
        InitializeComponent();
        this.onScanned = onScanned;
        // Two-dimensional codes only, one at a time.
        Scanner.Options = new BarcodeReaderOptions
        {
            Formats = BarcodeFormats.TwoDimensional,
            AutoRotate = true,
            Multiple = false,
        };
    }

    /// <summary>
    /// async void: the whole body is wrapped so that a failure is logged rather than crashing the
    /// app.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        try
        {
            var status = await Permissions.RequestAsync<Permissions.Camera>();
            // Without permission the page closes itself, back to pasting the invite.
            if (status != PermissionStatus.Granted)
            {
                await Dialogs.ShowAlert(this, "Camera needed",
                    "SyneVan needs the camera to scan a QR code. You can paste the invite instead.", "OK");
                await Navigation.PopAsync();
                return;
            }
            // Detection only while the page is showing — stopping in
            // OnDisappearing keeps the camera from working in the background.
            Scanner.IsDetecting = true;
        }
        catch (Exception ex)
        {
            CrashLog.Record("QR scan permission", ex);
            try { await Navigation.PopAsync(); } catch { }
        }
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // Stopping detection and disconnecting the handler releases the camera whenever the page
        // leaves.
        try { Scanner.IsDetecting = false; } catch { }
        try { Scanner.Handler?.DisconnectHandler(); }
        catch (ObjectDisposedException) { }
        catch (Exception ex) { CrashLog.Record("QR scan teardown", ex); }
    }

    void OnBarcodesDetected(object? sender, BarcodeDetectionEventArgs e)
    {
        if (handled) return;
        var value = e.Results?.FirstOrDefault()?.Value;
        if (string.IsNullOrWhiteSpace(value)) return;
        // Detection fires off the main thread; navigation belongs on it.
        handled = true;
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            try
            {
                await Navigation.PopAsync();
                // The result is handed over after the pop, so the caller acts once the scanner
                // page is gone.
                onScanned(value!);
            }
            catch (Exception ex) { CrashLog.Record("QR scan result", ex); }
        });
    }

    async void OnCancelClicked(object? sender, EventArgs e)
    {
        try { await Navigation.PopAsync(); }
        catch (Exception ex) { CrashLog.Record("QR scan cancel", ex); }
    }
}
