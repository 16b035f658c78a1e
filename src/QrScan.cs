namespace SyneVan;

// Which platforms offer the QR scanner.
internal static class QrScan
{
    // The camera scanner isn't offered on Windows.
    public static bool IsSupported => DeviceInfo.Platform != DevicePlatform.WinUI;
}
