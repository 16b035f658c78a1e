// Part of stubs/Host, which stands in for the platform (device + screen) that runs SyneVan.
// The start: installs the platform's stand-ins, builds the app (MauiProgram.CreateMauiApp), opens
// its window with the lifecycle a platform raises, then takes typed commands, one a line, and
// prints the page showing after each. Program.cs runs it on the console; tests make one, Send it
// lines and read what each printed.
using System.Globalization;
using System.Reflection;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Devices.Sensors;
using Microsoft.Maui.Dispatching;
using Plugin.LocalNotification;
using ZXing.Net.Maui.Controls;

namespace SyneVan.Host;

public sealed class HostOptions
{
    /// <summary>The device's storage: preferences, app data, cache (`--data DIR`).</summary>
    public string DataDir { get; set; } = Path.Combine(Path.GetTempPath(), "synevan-device");
    /// <summary>stubs/Services' address; every web service's base URL points there (`--services URL`).</summary>
    public string? ServicesUrl { get; set; }
    /// <summary>"winui" (the helm's laptop, default) or "android" (a crew phone) (`--platform`).</summary>
    public string Platform { get; set; } = "winui";
    /// <summary>Where the bundled files (Resources/Raw) are; default Raw beside the Host.</summary>
    public string PackageDir { get; set; } = Path.Combine(AppContext.BaseDirectory, "Raw");
    /// <summary>Also write everything printed here (the console).</summary>
    public TextWriter? Echo { get; set; }
    /// <summary>Echo the typed lines too (input from a file or pipe).</summary>
    public bool EchoInput { get; set; }
    /// <summary>An exception escaping the UI thread ends the process as on a device (the console);
    /// false prints it as "[unhandled]" and goes on (tests).</summary>
    public bool CrashOnUnhandled { get; set; }
    /// <summary>How long the UI thread must be idle before a command's page is printed.</summary>
    public int QuietMs { get; set; } = 250;
}

public sealed partial class AppHost : IDisposable
{
    /// <summary>More commands, for stand-ins of devices the app talks to (e.g. `watch`): name →
    /// run on the UI thread with the rest of the line, returning what to print.</summary>
    public static readonly Dictionary<string, Func<AppHost, string, string?>> Commands = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Raised on the UI thread once the device is installed, before the app is built:
    /// where another device's stand-in connects itself, as the platform would.</summary>
    public static event Action<AppHost>? Installing;

    readonly HostOptions options;
    readonly StringBuilder output = new();
    int sent;                              // how much of output the last Send returned
    readonly Queue<Dialog> dialogs = new();
    UiThread ui = null!;
    Device device = null!;
    Window window = null!;
    public bool Quit { get; private set; }
    public Exception? LastUnhandled { get; private set; }

    public AppHost(HostOptions options) => this.options = options;
    public AppHost(string dataDir, string? servicesUrl = null) : this(new HostOptions { DataDir = dataDir, ServicesUrl = servicesUrl }) { }

    /// <summary>Everything printed so far.</summary>
    public string Output { get { lock (output) return output.ToString(); } }

    /// <summary>The app's window, for tests that look inside (use on the UI thread via <see cref="Run"/>).</summary>
    public Window Window => window;

    public void Print(string line)
    {
        lock (output) output.Append(line).Append('\n');
        options.Echo?.WriteLine(line);
    }

    /// <summary>Starts the app and returns what it printed up to its first page.</summary>
    public string Start()
    {
        GC.KeepAlive(HttpMeter);   // web requests are counted from the start
        busyBeforeApp = Enumerable.Range(0, 5).Min(_ => { Thread.Sleep(2); return BusyWorkers(); });   // none passing through
        ui = new UiThread();
        if (!options.CrashOnUnhandled) ui.Unhandled = ex => { LastUnhandled = ex; Print("[unhandled] " + ex); };
        DispatcherProvider.SetCurrent(new UiThread.Provider());
        ui.Start();
        Run(StartApp);
        return Settle();
    }

    void StartApp()
    {
        device = new Device(Path.GetFullPath(options.DataDir), options.PackageDir, options.Platform.Equals("android", StringComparison.OrdinalIgnoreCase), Print);
        device.Install(typeof(MauiProgram));
        if (options.Platform.Equals("android", StringComparison.OrdinalIgnoreCase)) LocalNames.Apply();   // a phone finds NAME.local by mDNS
        if (options.ServicesUrl is { } url) PointServicesAt(url);
        Notifications(start: true);
        Installing?.Invoke(this);

        var mauiApp = MauiProgram.CreateMauiApp();
        var app = mauiApp.Services.GetRequiredService<IApplication>();
        var context = new MauiContext(new Services(mauiApp.Services, this));
        window = (Window)app.CreateWindow(new ActivationState(context));
        var handler = new WindowHandler();
        handler.SetMauiContext(context);
        window.Handler = handler;
        IWindow w = window;
        w.Created();
        w.Activated();
        w.Resumed();
    }

    /// <summary>Every web service base URL (a static BaseUrl or Endpoint string of the app) points at
    /// <paramref name="url"/>, keeping its path.</summary>
    void PointServicesAt(string url)
    {
        var root = new Uri(url.TrimEnd('/') + "/");
        const BindingFlags all = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        foreach (var type in typeof(MauiProgram).Assembly.GetTypes())
            foreach (var p in type.GetProperties(all).Where(p => p.Name is "BaseUrl" or "Endpoint" && p.PropertyType == typeof(string) && p.CanWrite))
                if (p.GetValue(null) is string old && Uri.TryCreate(old, UriKind.Absolute, out var was))
                {
                    p.SetValue(null, new Uri(root, was.PathAndQuery.TrimStart('/')).ToString().TrimEnd('/'));
                    Print($"[services] {type.Name}.{p.Name} = {p.GetValue(null)}");
                }
    }

    /// <summary>Runs <paramref name="work"/> on the UI thread and waits for it.</summary>
    public T Run<T>(Func<T> work) => ui.Invoke(work);
    public void Run(Action work) => ui.Invoke(() => { work(); return 0; });

    /// <summary>One typed line: answers the open dialog, or runs a command. Returns what it printed.</summary>
    public string Send(string line)
    {
        if (Quit) return "";
        lock (output) output.Append("> ").Append(line).Append('\n');
        if (options.EchoInput) options.Echo?.WriteLine("> " + line);
        var (verb, rest) = Split(line);
        try
        {
            // A dialog stays open while the user waits; the UI thread runs on meanwhile.
            if (verb.Equals("wait", StringComparison.OrdinalIgnoreCase)) { Thread.Sleep(TimeSpan.FromSeconds(Number(rest))); return Settle(1000); }
            Run(() => Command(line.Trim()));
        }
        catch (CommandError ex) { Print("[error] " + ex.Message); }
        catch (Exception ex) when (!options.CrashOnUnhandled) { LastUnhandled = ex; Print("[unhandled] " + ex); }
        if (Quit) Finish();
        return Quit ? Flush() : Settle();
    }

    string Flush()
    {
        lock (output)
        {
            var s = output.ToString(sent, output.Length - sent);
            sent = output.Length;
            return s;
        }
    }

    /// <summary>Lets the app finish what the command started, gives the showing page its handler
    /// (which may start more), then prints the open dialog or the page.</summary>
    string Settle(int maxMs = 10000)
    {
        for (var i = 0; i < 5; i++)
        {
            ui.WaitQuiet(options.QuietMs, maxMs);
            // again while a page newly shows or it or a view on it newly gets its handler (its alerts,
            // Appearing and what waits for a handler run then)
            if (!Run(() => { var before = Screen.Current(window); return Screen.Realise(window) | Screen.Current(window) != before; }))
                break;
        }
        Run(() => { if (dialogs.Count == 0) Print(Screen.Print(window).TrimEnd('\n')); });
        return Flush();
    }

    sealed class CommandError(string message) : Exception(message);

    void Command(string line)
    {
        if (dialogs.Count > 0)
        {
            var d = dialogs.Peek();
            if (line.Equals("show", StringComparison.OrdinalIgnoreCase)) { Print(d.Text); return; }
            if (!d.Answer(line)) throw new CommandError($"answer with one of: {d.Choices}");
            dialogs.Dequeue();
            if (dialogs.Count > 0) Print(dialogs.Peek().Text);
            return;
        }
        var (verb, rest) = Split(line);
        switch (verb.ToLowerInvariant())
        {
            case "": case "show": break;
            case "tap": Tap(Find(rest)); break;
            case "type":
            {
                var (name, text) = Split(rest);
                var e = Find(name).Element;
                if (e is not InputView input) throw new CommandError($"{name} is not a text field");
                if (!input.IsEnabled || input.IsReadOnly) throw new CommandError($"{name} is not editable");
                ((IView)input).IsFocused = true;
                input.Text = text;
                ((IView)input).IsFocused = false;
                break;
            }
            case "enter":
                switch (Find(rest).Element)
                {
                    case Entry en: en.SendCompleted(); break;
                    case SearchBar sb: sb.OnSearchButtonPressed(); break;
                    default: throw new CommandError($"{rest} takes no Enter");
                }
                break;
            case "pick":
            {
                var (name, choice) = Split(rest);
                switch (Find(name).Element)
                {
                    case Picker p:
                        var items = p.GetItemsAsArray();
                        var i = Array.FindIndex(items, s => s.Equals(choice, StringComparison.OrdinalIgnoreCase));
                        if (i < 0) i = Array.FindIndex(items, s => s.Contains(choice, StringComparison.OrdinalIgnoreCase));
                        if (i < 0) throw new CommandError($"{name} has no item {choice}: {string.Join(" | ", items)}");
                        p.SelectedIndex = i;
                        break;
                    case DatePicker d:
                        d.Date = DateTime.TryParse(choice, CultureInfo.InvariantCulture, out var day) ? day : throw new CommandError("a date: YYYY-MM-DD");
                        break;
                    case TimePicker t:
                        t.Time = TimeSpan.TryParse(choice, CultureInfo.InvariantCulture, out var time) ? time : throw new CommandError("a time: HH:MM");
                        break;
                    case Slider s: s.Value = Number(choice); break;
                    case Stepper s: s.Value = Number(choice); break;
                    default: throw new CommandError($"{name} is not a picker");
                }
                break;
            }
            case "check":
            {
                var cut = rest.LastIndexOf(' ');
                if (cut < 0) throw new CommandError("check NAME on|off");
                var on = rest[(cut + 1)..].ToLowerInvariant() is "on" or "true" or "yes";
                switch (Find(rest[..cut].Trim()).Element)
                {
                    case CheckBox c: c.IsChecked = on; break;
                    case Switch s: s.IsToggled = on; break;
                    case RadioButton r: r.IsChecked = on; break;
                    case SwitchCell sc: sc.On = on; break;
                    default: throw new CommandError($"{rest[..cut]} is not a check box or switch");
                }
                break;
            }
            case "drag":
            {
                var words = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (words.Length < 3) throw new CommandError("drag NAME DX DY");
                Drag(Find(string.Join(' ', words[..^2])), Number(words[^2]), Number(words[^1]));
                break;
            }
            case "go":
                if (window.Page is not Shell shell) throw new CommandError("no Shell is showing");
                Report(shell.GoToAsync(rest));
                break;
            case "menu": Menu(rest); break;
            case "back":
                var modal = window.Navigation.ModalStack.LastOrDefault();
                if (modal is not null) { if (!modal.SendBackButtonPressed()) Report(window.Navigation.PopModalAsync()); }
                else if (window.Page?.SendBackButtonPressed() != true) Print("(nothing to go back to)");
                break;
            case "quit":
                Stop();
                break;
            case "gps":
            {
                var n = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(Number).ToArray();
                if (n.Length < 2) throw new CommandError("gps LAT LON [SOG COG]");
                device.SetFix(new Location(n[0], n[1], DateTimeOffset.Now)
                {
                    Speed = n.Length > 2 ? n[2] * 1852.0 / 3600 : null,   // knots → m/s
                    Course = n.Length > 3 ? n[3] : null,
                    Accuracy = 5,
                });
                break;
            }
            case "file":
                if (!File.Exists(rest)) throw new CommandError($"no file {rest}");
                device.NextFile = Path.GetFullPath(rest);
                Print($"[file] the next file or photo picked is {device.NextFile}");
                break;
            case "scan":
                if (CameraBarcodeReaderView.See(rest) == 0) Print("[scan] no barcode reader is showing");
                break;
            case "alerts":
                var pending = LocalNotificationCenter.Current.GetPendingNotificationList().Result;
                Print(pending.Count == 0 ? "[alerts] none scheduled" : $"[alerts] {pending.Count} scheduled:");
                foreach (var r in pending)
                    Print($"  {r.Schedule?.NotifyTime:ddd dd MMM HH:mm}  #{r.NotificationId}  {r.Title} — {r.Description}  ({r.Android.ChannelId})");
                break;
            case "help":
                Print("show | tap TEXT-or-NAME (ROW > TEXT within a list row) | type NAME TEXT | enter NAME | pick NAME ITEM | check NAME on|off | drag NAME DX DY | go ROUTE | menu [TITLE] | back | wait SECONDS | gps LAT LON [SOG COG] | file PATH | scan TEXT | alerts | "
                    + string.Join(" | ", Commands.Keys) + (Commands.Count > 0 ? " | " : "") + "quit\n"
                    + "  a NAME may be @N, the page's Nth line: a control its name or text does not reach shows its @N");
                break;
            default:
                if (Commands.TryGetValue(verb, out var extra)) { if (extra(this, rest) is { } said) Print(said); break; }
                throw new CommandError($"unknown command {verb} (help lists them)");
        }
    }

    /// <summary>Navigation the Host starts: a failure is printed, as a platform would log it.</summary>
    void Report(Task task) => task.ContinueWith(t => Print("[error] " + t.Exception!.GetBaseException().Message),
        CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);

    static double Number(string s) =>
        double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ? n : throw new CommandError($"not a number: {s}");

    static (string Head, string Tail) Split(string s)
    {
        s = s.Trim();
        if (s.StartsWith('"') && s.IndexOf('"', 1) is var q and > 0) return (s[1..q], s[(q + 1)..].Trim());
        var cut = s.IndexOf(' ');
        return cut < 0 ? (s, "") : (s[..cut], s[(cut + 1)..].Trim());
    }
}
