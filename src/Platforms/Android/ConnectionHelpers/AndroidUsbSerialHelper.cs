using Android;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Hardware.Usb;
using Android.Util;
using Java.Util;
using Java.IO;
using System;
using System.Threading;
using System.Timers;
using Timer = System.Timers.Timer;

namespace SyneVan.Platforms.Android.ConnectionHelpers
{
    /// <summary>
    /// Manages persistent USB serial connections to the sonar board.
    /// </summary>
    public partial class AndroidUsbSerialHelper
    {
        private const string ACTION_USB_PERMISSION = "com.synevan.USB_PERMISSION";
        /// <summary>
        /// Serial line rate; must match the sonar board's setting or the bytes received are
        /// garbled.
        /// </summary>
        private const int BAUD_RATE = 19200;
        /// <summary>
        /// Milliseconds, so 10000 is 10 s, the same interval as the SerialConnectionManager timer.
        /// </summary>
        private const int KEEPALIVE_INTERVAL = 10000;
        private const int MAX_RETRIES = 3;

        private UsbManager _usbManager;
        private UsbSerialPort _port;
        private readonly Context _context;

        public bool IsConnected { get; private set; }
        public string CurrentPortName { get; private set; }

        public event Action<SonarReading> DataReceived;
        public event Action<string> ConnectionStatusChanged;

        /// <summary>
        /// _usbManager can still be null after construction; callers must check before use.
        /// </summary>
        public AndroidUsbSerialHelper(Context context)
        {
            _context = context;
            // Some devices may return null from GetSystemService(UsbService),
            // so several approaches are tried to get the UsbManager instance.
            _usbManager = GetUsbManager(context);

            // Log what we got
            var version = global::Android.OS.Build.VERSION.SdkInt;
            if (_usbManager == null)
                System.Diagnostics.Debug.WriteLine($"SyneVan: UsbManager is null! Android {version}");
            else
                System.Diagnostics.Debug.WriteLine($"SyneVan: UsbManager obtained on Android {version}");
        }

        /// <summary>
        /// Try multiple approaches to get UsbManager, since GetSystemService(UsbService)
        /// can return null on some devices.
        /// </summary>
        private static UsbManager GetUsbManager(Context context)
        {
            // Approach 1: Standard GetSystemService — works on most devices
            var um = (UsbManager)context.GetSystemService(Context.UsbService);
            if (um != null) return um;

            System.Diagnostics.Debug.WriteLine("SyneVan: GetSystemService returned null, trying fallback...");

            // Approach 2: Try via PackageManager to confirm USB host support
            var pm = context.PackageManager;
            // Comparing with true makes a null PackageManager count as no host support. The result
            // is only logged and does not change what is returned.
            bool hasUsbHost = pm?.HasSystemFeature(PackageManager.FeatureUsbHost) == true;
            System.Diagnostics.Debug.WriteLine($"SyneVan: FeatureUsbHost = {hasUsbHost}");

            // Approach 3: Ask the application context for the service
            try
            {
                // With ?. a null ApplicationContext gives null here and falls through rather than
                // throwing.
                um = (UsbManager)context.ApplicationContext?.GetSystemService(Context.UsbService);
                if (um != null)
                {
                    System.Diagnostics.Debug.WriteLine("SyneVan: UsbManager obtained via ApplicationContext fallback");
                    return um;
                }
            }
            catch (Exception ex2)
            {
                // Logged and swallowed, so the constructor gets null instead of an exception.
                System.Diagnostics.Debug.WriteLine($"SyneVan: ApplicationContext fallback failed: {ex2.Message}");
            }

            System.Diagnostics.Debug.WriteLine("SyneVan: All USB manager acquisition methods failed");
            return null;
        }

        /// <summary>
        /// Order matters: the manual flag is set before Disconnect so the service treats the drop
        /// as user-requested, and the service is stopped last. An exception skips the remaining
        /// steps and is only logged.
        /// </summary>
        public void DisconnectUsb()
        {
            try
            {
                // Mark as manual disconnect so the service doesn't try to restart
                PersistentConnectionService.Instance?.SetManualDisconnect(true);

                // Disconnect the AndroidUsbSerialHelper
                Disconnect();

                // Notify the service of the disconnection
                PersistentConnectionService.Instance?.NotifyDisconnected();

                // Stop the service and release USB
                _context.StopService(new Intent(_context, typeof(PersistentConnectionService)));
                System.Diagnostics.Debug.WriteLine("SyneVan: USB serial disconnection completed");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"SyneVan: Error disconnecting USB: {ex.Message}");
            }
        }

        /// <summary>
        /// Unlike DisconnectUsb, this neither sets the manual flag nor stops the service.
        /// </summary>
        public void Dispose()
        {
            Disconnect();
        }
    }
}
