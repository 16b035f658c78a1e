// Part of stubs/Host, which stands in for the platform (device + screen) that runs SyneVan.
// The device behind MAUI Essentials: each Essentials API gets its stand-in through the internal
// SetDefault/SetCurrent that a platform build fills in. What would leave the app (a browser, a
// share sheet, an e-mail) is printed; what a person would give it (a GPS fix, a picked file) comes
// from a typed command. Permissions are answered Granted (the user taps Allow), and a view's
// screen capture is a blank PNG of its size, both through Harmony since they have no hook.
using System.Buffers.Binary;
using System.IO.Compression;
using System.Reflection;
using System.Text.Json;
using HarmonyLib;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.Communication;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Devices.Sensors;
using Microsoft.Maui.Media;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Storage;

namespace SyneVan.Host;

sealed class Device(string dataDir, string packageDir, bool phone, Action<string> print)
{
    public string DataDir { get; } = dataDir;
    /// <summary>What the next file or photo pick returns (`file PATH`); null = the user cancels.</summary>
    public string? NextFile;
    public Location? Fix;
    public event Action<Location>? FixChanged;
    public void SetFix(Location fix) { Fix = fix; FixChanged?.Invoke(fix); }

    public void Install(Type appType)
    {
        Directory.CreateDirectory(DataDir);
        Set(typeof(Preferences), "SetDefault", new PreferencesStore(Path.Combine(DataDir, "preferences.json")));
        Set(typeof(FileSystem), "SetCurrent", new Files(Path.Combine(DataDir, "AppData"), Path.Combine(DataDir, "Cache"), packageDir));
        Set(typeof(Connectivity), "SetCurrent", new Network());
        Set(typeof(DeviceInfo), "SetCurrent", new Info(phone));
        Set(typeof(DeviceDisplay), "SetCurrent", new Display(phone));
        Set(typeof(AppInfo), "SetCurrent", new App(appType.Assembly.GetName(), print));
        Set(typeof(Geolocation), "SetDefault", new Gps(this));
        Set(typeof(Launcher), "SetDefault", new Opener(print));
        Set(typeof(Browser), "SetDefault", new Opener(print));
        Set(typeof(Share), "SetDefault", new Sharer(print));
        Set(typeof(Email), "SetDefault", new Mail(print));
        Set(typeof(Clipboard), "SetDefault", new Clip());
        Set(typeof(FilePicker), "SetDefault", new Picker(this));
        Set(typeof(MediaPicker), "SetDefault", new Picker(this));
        Patches.Apply();
    }

    static void Set(Type api, string method, object impl) =>
        api.GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)!.Invoke(null, [impl]);

    FileResult? TakeFile()
    {
        var path = NextFile;
        NextFile = null;
        return path is null ? null : new FileResult(path, Patches.ContentType(Path.GetExtension(path)));
    }

    /// <summary>Preferences: one JSON file in the data folder, written on each change.</summary>
    sealed class PreferencesStore(string file) : IPreferences
    {
        readonly Dictionary<string, Dictionary<string, JsonElement>> all = File.Exists(file)
            ? JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, JsonElement>>>(File.ReadAllText(file)) ?? new()
            : new();

        Dictionary<string, JsonElement> Shared(string? name)
        {
            lock (all) return all.TryGetValue(name ?? "", out var d) ? d : all[name ?? ""] = new();
        }
        // Written aside, then moved into place: a write cut off never leaves the file empty or half-written.
        void Save()
        {
            lock (all)
            {
                File.WriteAllText(file + ".new", JsonSerializer.Serialize(all, new JsonSerializerOptions { WriteIndented = true }));
                File.Move(file + ".new", file, overwrite: true);
            }
        }

        public bool ContainsKey(string key, string? sharedName = null) { lock (all) return Shared(sharedName).ContainsKey(key); }
        public void Remove(string key, string? sharedName = null) { lock (all) if (Shared(sharedName).Remove(key)) Save(); }
        public void Clear(string? sharedName = null) { lock (all) { Shared(sharedName).Clear(); Save(); } }

        /// <summary>
        /// Any value that JSON can hold is stored here, whereas MAUI Preferences accepts only its
        /// listed primitive types and throws NotSupportedException for others, so code that works
        /// against this store can still fail on a device.
        /// </summary>
        public void Set<T>(string key, T value, string? sharedName = null)
        {
            if (value is null) { Remove(key, sharedName); return; }
            // DateTime is kept as MAUI keeps it: its binary form.
            lock (all) { Shared(sharedName)[key] = value is DateTime d ? JsonSerializer.SerializeToElement(d.ToBinary()) : JsonSerializer.SerializeToElement(value); Save(); }
        }

        public T Get<T>(string key, T defaultValue, string? sharedName = null)
        {
            lock (all)
            {
                if (!Shared(sharedName).TryGetValue(key, out var v)) return defaultValue;
                try
                {
                    if (typeof(T) == typeof(DateTime)) return (T)(object)DateTime.FromBinary(v.GetInt64());
                    return v.Deserialize<T>() ?? defaultValue;
                }
                catch { return defaultValue; }
            }
        }
    }

    sealed class Files(string data, string cache, string package) : IFileSystem
    {
        public string CacheDirectory { get; } = Directory.CreateDirectory(cache).FullName;
        public string AppDataDirectory { get; } = Directory.CreateDirectory(data).FullName;
        public Task<Stream> OpenAppPackageFileAsync(string filename) =>
            Task.FromResult<Stream>(File.OpenRead(Path.Combine(package, filename)));
        public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(File.Exists(Path.Combine(package, filename)));
    }

    sealed class Network : IConnectivity
    {
        /// <summary>
        /// The network always reports internet over WiFi. Real Connectivity reports the device's
        /// actual state and can return None or Local.
        /// </summary>
        public IEnumerable<ConnectionProfile> ConnectionProfiles => [ConnectionProfile.WiFi];
        public NetworkAccess NetworkAccess => NetworkAccess.Internet;
        /// <summary>
        /// Real Connectivity raises ConnectivityChanged when the network changes. Here adding a
        /// handler does nothing, so the event never fires.
        /// </summary>
        public event EventHandler<ConnectivityChangedEventArgs>? ConnectivityChanged { add { } remove { } }
    }

    /// <summary>The helm's Windows laptop, or with --platform android a crew member's phone.</summary>
    sealed class Info(bool phone) : IDeviceInfo
    {
        public string Model => phone ? "Pixel 8" : "Host laptop";
        public string Manufacturer => phone ? "Google" : "SyneVan Host";
        public string Name => Environment.MachineName;
        public string VersionString => Version.ToString();
        public Version Version => phone ? new(14, 0) : new(10, 0, 19041);
        public DevicePlatform Platform => phone ? DevicePlatform.Android : DevicePlatform.WinUI;
        public DeviceIdiom Idiom => phone ? DeviceIdiom.Phone : DeviceIdiom.Desktop;
        public DeviceType DeviceType => DeviceType.Physical;
    }

    sealed class Display(bool phone) : IDeviceDisplay
    {
        public bool KeepScreenOn { get; set; }
        public DisplayInfo MainDisplayInfo => phone
            ? new(1080, 2400, 2.625, DisplayOrientation.Portrait, DisplayRotation.Rotation0)
            : new(1920, 1080, 1, DisplayOrientation.Landscape, DisplayRotation.Rotation0);
        /// <summary>
        /// The display has a fixed size and never raises MainDisplayInfoChanged, unlike a real
        /// device, which raises it on rotation or resize. KeepScreenOn is only stored and has no
        /// effect.
        /// </summary>
        public event EventHandler<DisplayInfoChangedEventArgs>? MainDisplayInfoChanged { add { } remove { } }
    }

    sealed class App(AssemblyName app, Action<string> print) : IAppInfo
    {
        public string PackageName => "com.synevan.app";
        public string Name => app.Name ?? "App";
        public string VersionString => Version.ToString(3);
        public Version Version => app.Version ?? new(1, 0, 0);
        public string BuildString => Version.Revision > 0 ? Version.Revision.ToString() : "1";
        /// <summary>
        /// The theme is always Light, whereas real AppInfo follows the system's light or dark
        /// setting.
        /// </summary>
        public AppTheme RequestedTheme => AppTheme.Light;
        public AppPackagingModel PackagingModel => AppPackagingModel.Unpackaged;
        public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;
        public void ShowSettingsUI() => print("[settings] the app's page in the device settings opens");
    }

    /// <summary>The position is the last `gps` command's.</summary>
    sealed class Gps(Device device) : IGeolocation
    {
        public bool IsListeningForeground { get; private set; }
        public bool IsEnabled => true;
        public event EventHandler<GeolocationLocationChangedEventArgs>? LocationChanged;
        public event EventHandler<GeolocationListeningFailedEventArgs>? ListeningFailed { add { } remove { } }
        public Task<Location?> GetLastKnownLocationAsync() => Task.FromResult(device.Fix);
        /// <summary>
        /// The request's accuracy and timeout and the token are all ignored, and the last `gps` fix
        /// is returned at once, or null before any. A real device waits for a fix and can throw
        /// when location is off, but IsEnabled is always true here.
        /// </summary>
        public Task<Location?> GetLocationAsync(GeolocationRequest request, CancellationToken cancelToken) => Task.FromResult(device.Fix);
        public Task<bool> StartListeningForegroundAsync(GeolocationListeningRequest request)
        {
            if (!IsListeningForeground) device.FixChanged += Changed;
            IsListeningForeground = true;
            return Task.FromResult(true);
        }
        public void StopListeningForeground() { device.FixChanged -= Changed; IsListeningForeground = false; }
        void Changed(Location fix) => LocationChanged?.Invoke(this, new GeolocationLocationChangedEventArgs(fix));
    }

    sealed class Opener(Action<string> print) : ILauncher, IBrowser
    {
        /// <summary>
        /// Every URI counts as openable, whereas the real Launcher returns false when no app
        /// handles the scheme.
        /// </summary>
        public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(true);
        public Task<bool> OpenAsync(Uri uri) { print($"[opens] {uri}"); return Task.FromResult(true); }
        public Task<bool> OpenAsync(OpenFileRequest request) { print($"[opens file] {request.File?.FullPath}"); return Task.FromResult(true); }
        public Task<bool> TryOpenAsync(Uri uri) => OpenAsync(uri);
        public Task<bool> OpenAsync(Uri uri, BrowserLaunchOptions options) => OpenAsync(uri);
    }

    sealed class Sharer(Action<string> print) : IShare
    {
        public Task RequestAsync(ShareTextRequest r) { print("[share] " + string.Join(" | ", new[] { r.Title, r.Subject, r.Text, r.Uri }.Where(x => !string.IsNullOrEmpty(x)))); return Task.CompletedTask; }
        public Task RequestAsync(ShareFileRequest r) { print($"[share file] {r.Title} {r.File?.FullPath}"); return Task.CompletedTask; }
        public Task RequestAsync(ShareMultipleFilesRequest r) { print($"[share files] {r.Title} {string.Join(", ", r.Files?.Select(f => f.FullPath) ?? [])}"); return Task.CompletedTask; }
    }

    sealed class Mail(Action<string> print) : IEmail
    {
        public bool IsComposeSupported => true;
        public Task ComposeAsync(EmailMessage? m)
        {
            print($"[e-mail] to {string.Join(", ", m?.To ?? [])}: {m?.Subject}\n{m?.Body}"
                + string.Concat(m?.Attachments?.Select(a => "\n  attached " + a.FullPath) ?? []));
            return Task.CompletedTask;
        }
    }

    sealed class Clip : IClipboard
    {
        /// <summary>
        /// The text lives only in this object and never reaches the system clipboard, so nothing
        /// outside the process sees it or changes it.
        /// </summary>
        string? text;
        public bool HasText => !string.IsNullOrEmpty(text);
        public event EventHandler<EventArgs>? ClipboardContentChanged;
        public Task SetTextAsync(string? t) { text = t; ClipboardContentChanged?.Invoke(this, EventArgs.Empty); return Task.CompletedTask; }
        public Task<string?> GetTextAsync() => Task.FromResult(text);
    }

    /// <summary>File and photo pickers return the file named by the last `file` command, once.</summary>
    sealed class Picker(Device device) : IFilePicker, IMediaPicker
    {
        /// <summary>
        /// The options' file types are ignored, so whatever path `file` named is returned even
        /// where a real picker would not offer it.
        /// </summary>
        public Task<FileResult?> PickAsync(PickOptions? options = null) => Task.FromResult(device.TakeFile());
        public Task<IEnumerable<FileResult>?> PickMultipleAsync(PickOptions? options = null) =>
            Task.FromResult(device.TakeFile() is { } f ? (IEnumerable<FileResult>?)[f] : null);
        public bool IsCaptureSupported => true;
        public Task<FileResult?> PickPhotoAsync(MediaPickerOptions? options = null) => PickAsync();
        public Task<List<FileResult>> PickPhotosAsync(MediaPickerOptions? options = null) =>
            Task.FromResult(device.TakeFile() is { } f ? new List<FileResult> { f } : []);
        public Task<FileResult?> CapturePhotoAsync(MediaPickerOptions? options = null) => PickAsync();
        public Task<FileResult?> PickVideoAsync(MediaPickerOptions? options = null) => PickAsync();
        public Task<List<FileResult>> PickVideosAsync(MediaPickerOptions? options = null) => PickPhotosAsync();
        public Task<FileResult?> CaptureVideoAsync(MediaPickerOptions? options = null) => PickAsync();
    }

    /// <summary>What has no hook: permissions (answered Granted), reading a picked file and a view's
    /// screen capture.</summary>
    static class Patches
    {
        static bool applied;

        public static void Apply()
        {
            if (applied) return;
            applied = true;
            var harmony = new Harmony("synevan.host");
            var basePermission = typeof(Permissions.BasePlatformPermission);
            var granted = new HarmonyMethod(typeof(Patches), nameof(Granted));
            harmony.Patch(basePermission.GetMethod(nameof(Permissions.BasePlatformPermission.CheckStatusAsync)), granted);
            harmony.Patch(basePermission.GetMethod(nameof(Permissions.BasePlatformPermission.RequestAsync)), granted);
            harmony.Patch(basePermission.GetMethod(nameof(Permissions.BasePlatformPermission.ShouldShowRationale)), new HarmonyMethod(typeof(Patches), nameof(NoRationale)));
            harmony.Patch(typeof(FileBase).GetMethod("PlatformOpenReadAsync", BindingFlags.Instance | BindingFlags.NonPublic), new HarmonyMethod(typeof(Patches), nameof(OpenRead)));
            harmony.Patch(typeof(FileBase).GetMethod("PlatformGetContentType", BindingFlags.Static | BindingFlags.NonPublic), new HarmonyMethod(typeof(Patches), nameof(GetContentType)));
            harmony.Patch(typeof(Microsoft.Maui.ViewExtensions).GetMethod(nameof(Microsoft.Maui.ViewExtensions.CaptureAsync), [typeof(IView)]), new HarmonyMethod(typeof(Patches), nameof(Capture)));
        }

        /// <summary>
        /// Both CheckStatusAsync and RequestAsync give Granted at once, with no prompt. A real
        /// platform asks the user and can return Denied or Restricted.
        /// </summary>
        static bool Granted(ref Task<PermissionStatus> __result) { __result = Task.FromResult(PermissionStatus.Granted); return false; }
        static bool NoRationale(ref bool __result) { __result = false; return false; }
        static bool OpenRead(FileBase __instance, ref Task<Stream> __result) { __result = Task.FromResult<Stream>(File.OpenRead(__instance.FullPath)); return false; }
        static bool GetContentType(string extension, ref string __result) { __result = ContentType(extension); return false; }

        /// <summary>The platform's screen capture behind IView.CaptureAsync (null on plain net10.0, and
        /// MAUI's ViewCapture hook needs a platform view): a view's size, laid out or asked for.</summary>
        static bool Capture(IView view, ref Task<IScreenshotResult?> __result)
        {
            static int Side(double laid, double asked) => (int)Math.Ceiling(laid > 0 ? laid : asked > 0 ? asked : 1);
            __result = Task.FromResult<IScreenshotResult?>(view is null ? null : new Shot(Side(view.Frame.Width, view.Width), Side(view.Frame.Height, view.Height)));
            return false;
        }

        public static string ContentType(string extension) => extension.TrimStart('.').ToLowerInvariant() switch
        {
            "json" => "application/json", "csv" => "text/csv", "txt" => "text/plain", "pdf" => "application/pdf",
            "png" => "image/png", "jpg" or "jpeg" => "image/jpeg", "gpx" => "application/gpx+xml",
            _ => "application/octet-stream",
        };
    }

    /// <summary>A captured view: a blank white PNG (8-bit grey) of its size, whatever format is asked.</summary>
    sealed class Shot(int width, int height) : IScreenshotResult
    {
        public int Width => width;
        public int Height => height;
        public Task<Stream> OpenReadAsync(ScreenshotFormat format = ScreenshotFormat.Png, int quality = 100) => Task.FromResult<Stream>(new MemoryStream(Png()));
        public Task CopyToAsync(Stream destination, ScreenshotFormat format = ScreenshotFormat.Png, int quality = 100) => destination.WriteAsync(Png()).AsTask();

        byte[] Png()
        {
            var pixels = new MemoryStream();
            using (var z = new ZLibStream(pixels, CompressionLevel.Optimal, leaveOpen: true))
            {
                var row = new byte[1 + width];              // filter byte 0, then the row's pixels
                Array.Fill(row, (byte)255, 1, width);
                for (var y = 0; y < height; y++) z.Write(row);
            }
            var png = new MemoryStream();
            png.Write([137, 80, 78, 71, 13, 10, 26, 10]);
            void Chunk(string type, byte[] data)
            {
                byte[] body = [.. System.Text.Encoding.ASCII.GetBytes(type), .. data];
                png.Write(Int(data.Length));
                png.Write(body);
                png.Write(Int((int)Crc(body)));
            }
            Chunk("IHDR", [.. Int(width), .. Int(height), 8, 0, 0, 0, 0]);
            Chunk("IDAT", pixels.ToArray());
            Chunk("IEND", []);
            return png.ToArray();
        }

        static byte[] Int(int v) { var b = new byte[4]; BinaryPrimitives.WriteInt32BigEndian(b, v); return b; }

        static uint Crc(byte[] data)
        {
            var c = ~0u;
            foreach (var b in data)
            {
                c ^= b;
                for (var k = 0; k < 8; k++) c = (c >> 1) ^ (0xEDB88320u & (0u - (c & 1)));
            }
            return ~c;
        }
    }
}
