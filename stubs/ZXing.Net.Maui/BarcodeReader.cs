// Stands in for ZXing.Net.Maui and ZXing.Net.Maui.Controls (NuGet, not served here): UseBarcodeReader,
// CameraBarcodeReaderView and the option and result types, with only the members SyneVan calls.
// The camera is a device: what it sees is given by CameraBarcodeReaderView.See (the Host's
// `scan TEXT`), and every reader on screen that is detecting reports it as a QR code.
using Microsoft.Maui.Controls;
using Microsoft.Maui.Hosting;

namespace ZXing.Net.Maui
{
    [Flags]
    public enum BarcodeFormat { QrCode = 1, DataMatrix = 2, Aztec = 4, Pdf417 = 8 }

    public static class BarcodeFormats
    {
        public const BarcodeFormat TwoDimensional = BarcodeFormat.QrCode | BarcodeFormat.DataMatrix | BarcodeFormat.Aztec | BarcodeFormat.Pdf417;
    }

    public class BarcodeReaderOptions
    {
        public BarcodeFormat Formats { get; init; } = BarcodeFormat.QrCode;
        public bool AutoRotate { get; init; }
        public bool Multiple { get; init; }
    }

    public class BarcodeResult
    {
        public string Value { get; init; } = "";
        public BarcodeFormat Format { get; init; }
    }

    public class BarcodeDetectionEventArgs : EventArgs
    {
        public BarcodeDetectionEventArgs(BarcodeResult[] results) => Results = results;
        public BarcodeResult[] Results { get; }
    }
}

namespace ZXing.Net.Maui.Controls
{
    public static class CameraViewExtensions
    {
        public static MauiAppBuilder UseBarcodeReader(this MauiAppBuilder builder) => builder;
    }

    public class CameraBarcodeReaderView : View
    {
        static readonly List<WeakReference<CameraBarcodeReaderView>> readers = new();

        public CameraBarcodeReaderView()
        {
            lock (readers) readers.Add(new(this));
        }

        public static readonly BindableProperty IsDetectingProperty =
            BindableProperty.Create(nameof(IsDetecting), typeof(bool), typeof(CameraBarcodeReaderView), true);

        public bool IsDetecting
        {
            get => (bool)GetValue(IsDetectingProperty);
            set => SetValue(IsDetectingProperty, value);
        }

        public BarcodeReaderOptions Options { get; set; } = new();

        public event EventHandler<BarcodeDetectionEventArgs>? BarcodesDetected;

        /// <summary>The camera sees a QR code holding <paramref name="text"/>: each reader that is on
        /// screen and detecting raises BarcodesDetected. Returns how many did.</summary>
        public static int See(string text)
        {
            List<CameraBarcodeReaderView> live;
            lock (readers)
            {
                readers.RemoveAll(r => !r.TryGetTarget(out _));
                live = readers.Select(r => r.TryGetTarget(out var v) ? v : null)
                    .Where(v => v is { IsDetecting: true, Window: not null }
                        && v.Options.Formats.HasFlag(BarcodeFormat.QrCode)).ToList()!;
            }
            foreach (var v in live)
                v.BarcodesDetected?.Invoke(v, new BarcodeDetectionEventArgs(new[] { new BarcodeResult { Value = text, Format = BarcodeFormat.QrCode } }));
            return live.Count;
        }
    }
}
