// Part of stubs/Host, which stands in for the platform (device + screen) that runs SyneVan.
// What a person does on the screen (tap, the flyout menu), the dialogs a platform would show, the
// notification centre's alerts as they fall due, and quitting.
using System.Diagnostics.Metrics;
using System.Reflection;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls.Internals;
using Plugin.LocalNotification;
using Plugin.LocalNotification.Core.Models;

namespace SyneVan.Host;

public sealed partial class AppHost
{
    // ---- finding and tapping -------------------------------------------------------------------

    /// <summary>The element on the page named <paramref name="target"/> (x:Name or field name), else
    /// the first whose text is it, else the first whose text holds it; @N is the page's Nth line.</summary>
    Seen Find(string target)
    {
        if (target.Length == 0) throw new CommandError("name or text needed");
        var page = Screen.Current(window) ?? throw new CommandError("no page is showing");
        var all = Screen.Read(window, page);
        if (At(all, target) is { } line) return line;
        // "ROW > TEXT": TEXT within the list row that shows ROW.
        if (target.IndexOf(" > ", StringComparison.Ordinal) is var cut and > 0)
        {
            var row = At(all, target[..cut].Trim()) ?? Match(all.Where(s => s.Item is not null).ToList(), target[..cut].Trim());
            all = all.Where(s => s.Item is not null && ReferenceEquals(s.Item, row.Item)).ToList();
            target = target[(cut + 3)..].Trim();
        }
        return Reach(all, target);
    }

    /// <summary>"@N": the Nth line of the page as printed.</summary>
    static Seen? At(List<Seen> all, string target) =>
        target.Length < 2 || target[0] != '@' || !int.TryParse(target[1..], out var n) ? null
        : n >= 1 && n <= all.Count ? all[n - 1] : throw new CommandError($"no line {target}: the page has {all.Count}");

    static Seen Reach(List<Seen> all, string target)
    {
        // An in-app dialog (Dialogs' overlay) covers the page: its buttons are matched first.
        var onTop = all.Where(s => InDialog(s.Element)).ToList();
        if (onTop.Count > 0)
            try { return Match(onTop, target); } catch (CommandError) { }
        return Match(all, target);
    }

    /// <summary>Whether the line's shown name or its text reaches it (the page prints the others' numbers).</summary>
    internal static bool Reached(List<Seen> all, Seen s) =>
        new[] { s.Name is { } n && !n.StartsWith('_') ? n : null, Screen.TextOf(s.Element) }.Any(t =>
        {
            if (string.IsNullOrWhiteSpace(t) || t.Contains(" > ")) return false;
            try { return Reach(all, t.Trim()) == s; } catch (CommandError) { return false; }
        });

    static readonly Color DialogBackdrop = Color.FromArgb("#B3000000");

    static bool InDialog(Element e)
    {
        for (var p = e; p is not null; p = p.Parent)
            if (p is Grid { BackgroundColor: { } c } g && c.Equals(DialogBackdrop) && g.GestureRecognizers.Count > 0) return true;
        return false;
    }

    static Seen Match(List<Seen> all, string target)
    {
        return all.FirstOrDefault(s => s.Name == target)
            ?? all.FirstOrDefault(s => string.Equals(s.Name, target, StringComparison.OrdinalIgnoreCase))
            ?? all.FirstOrDefault(s => string.Equals(Screen.TextOf(s.Element), target, StringComparison.OrdinalIgnoreCase))
            ?? all.FirstOrDefault(s => Screen.TextOf(s.Element)?.Contains(target, StringComparison.OrdinalIgnoreCase) == true)
            ?? throw new CommandError($"nothing called \"{target}\" on this page");
    }

    static readonly MethodInfo SendTapped = typeof(TapGestureRecognizer).GetMethod("SendTapped", BindingFlags.Instance | BindingFlags.NonPublic)!;

    void Tap(Seen s)
    {
        var e = s.Element;
        if (e is VisualElement { IsEnabled: false } || e is MenuItem { IsEnabled: false })
            throw new CommandError($"{s.Line.Trim()}: disabled, nothing happens");
        switch (e)
        {
            case Button b: b.SendClicked(); return;
            case ImageButton ib: ib.SendClicked(); return;
            case RadioButton r: r.IsChecked = true; return;
            case CheckBox c: c.IsChecked = !c.IsChecked; return;
            case Switch sw: sw.IsToggled = !sw.IsToggled; return;
            case SwipeItem si: ((Microsoft.Maui.ISwipeItem)si).OnInvoked(); return;
            case MenuItem m: ((IMenuItemController)m).Activate(); return;
            case ShellSection section: ((ShellItem)section.Parent).CurrentItem = section; return;
            case ShellContent content: ((ShellSection)content.Parent).CurrentItem = content; return;
            case InputView or Picker or DatePicker or TimePicker: ((IView)e).IsFocused = true; return;
            case Cell cell:
                typeof(Cell).GetMethod("OnTapped", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(cell, null);
                if (cell.Parent is ListView lv && s.Item is not null) lv.SelectedItem = s.Item;
                return;
        }
        // A tap lands on the first view under the finger that takes taps: it, or one around it.
        for (Element? p = e; p is not null and not Page && p != s.Owner; p = p.Parent)
            if (p is View v && v.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault(t => t.NumberOfTapsRequired <= 1) is { } tap)
            {
                SendTapped.Invoke(tap, [v, null]);
                return;
            }
        // A row of a list: tapping it selects it.
        if (s.Owner is SelectableItemsView list && s.Item is { } item)
        {
            switch (list.SelectionMode)
            {
                case SelectionMode.Single: list.SelectedItem = item; return;
                case SelectionMode.Multiple:
                    if (!list.SelectedItems.Remove(item)) list.SelectedItems.Add(item);
                    list.SelectedItems = list.SelectedItems.ToList();
                    return;
            }
        }
        Print($"(tapped {s.Line.Trim()}: nothing takes the tap)");
    }

    /// <summary>A finger drags DX, DY points from the view: the first view under it that pans gets
    /// Started, Running (half way, then all the way) and Completed, as a platform raises them.</summary>
    void Drag(Seen s, double dx, double dy)
    {
        for (Element? p = s.Element; p is not null and not Page; p = p.Parent)
            if (p is View v && v.GestureRecognizers.OfType<PanGestureRecognizer>().FirstOrDefault() is IPanGestureController pan)
            {
                Lay(v);
                pan.SendPanStarted(v, 1);
                pan.SendPan(v, dx / 2, dy / 2, 1);
                pan.SendPan(v, dx, dy, 1);
                pan.SendPanCompleted(v, 1);
                return;
            }
        Print($"(dragged {s.Line.Trim()}: nothing takes the drag)");
    }

    /// <summary>What a finger touches is laid out on the screen: it and what holds it get a size, their
    /// requested one, else their holder's inside its padding and their margin (the page: the screen's).</summary>
    static void Lay(VisualElement v)
    {
        if (v.Width > 0 && v.Height > 0) return;
        var screen = DeviceDisplay.MainDisplayInfo;
        var (w, h) = (screen.Width / screen.Density, screen.Height / screen.Density);
        if (v.Parent is VisualElement holder)
        {
            Lay(holder);
            var (inside, margin) = ((holder as IPadding)?.Padding ?? default, (v as View)?.Margin ?? default);
            (w, h) = (holder.Width - inside.HorizontalThickness - margin.HorizontalThickness, holder.Height - inside.VerticalThickness - margin.VerticalThickness);
        }
        v.Layout(new Rect(0, 0, v.WidthRequest > 0 ? v.WidthRequest : w, v.HeightRequest > 0 ? v.HeightRequest : h));
    }

    /// <summary>`menu`: the Shell's flyout, as a platform lists it; `menu TITLE` taps an entry.</summary>
    void Menu(string title)
    {
        if (window.Page is not Shell shell) throw new CommandError("no flyout menu on this page");
        var entries = ((IShellController)shell).GenerateFlyoutGrouping().SelectMany(g => g).ToList();
        static string Title(Element e) => e switch { BaseShellItem b => b.Title, MenuItem m => m.Text, _ => e.ToString() ?? "" };
        if (title.Length == 0)
        {
            Print("[menu] " + string.Join(" | ", entries.Select(Title)));
            return;
        }
        var entry = entries.FirstOrDefault(e => Title(e).Equals(title, StringComparison.OrdinalIgnoreCase))
            ?? entries.FirstOrDefault(e => Title(e).Contains(title, StringComparison.OrdinalIgnoreCase))
            ?? throw new CommandError($"no menu entry \"{title}\": {string.Join(" | ", entries.Select(Title))}");
        ((IShellController)shell).OnFlyoutItemSelected(entry);
    }

    // ---- dialogs: printed, and answered by the next typed line ----------------------------------

    sealed record Dialog(string Text, string Choices, Func<string, bool> Answer);

    void Open(Dialog d)
    {
        dialogs.Enqueue(d);
        if (dialogs.Count == 1) Print(d.Text);
    }

    Task<bool> Alert(Page page, AlertArguments a)
    {
        var done = new TaskCompletionSource<bool>();
        var buttons = a.Accept is null ? new[] { a.Cancel } : new[] { a.Accept, a.Cancel };
        Open(new($"[alert] {a.Title}\n  {a.Message?.Replace("\n", "\n  ")}\n  {string.Join(" ", buttons.Select(b => $"[{b}]"))}",
            string.Join(" | ", buttons), line =>
            {
                if (a.Accept is not null && line.Equals(a.Accept, StringComparison.OrdinalIgnoreCase)) return done.TrySetResult(true);
                if (line.Equals(a.Cancel, StringComparison.OrdinalIgnoreCase) || (a.Accept is null && line.Length == 0)) return done.TrySetResult(false);
                return false;
            }));
        return done.Task;
    }

    Task<string?> ActionSheet(Page page, ActionSheetArguments a)
    {
        var done = new TaskCompletionSource<string?>();
        var buttons = a.Buttons.Where(b => b is not null).Concat(new[] { a.Destruction, a.Cancel }.Where(b => b is not null)).ToList();
        Open(new($"[choose] {a.Title}\n  {string.Join(" ", buttons.Select(b => $"[{b}]"))}", string.Join(" | ", buttons), line =>
        {
            var b = buttons.FirstOrDefault(x => x.Equals(line, StringComparison.OrdinalIgnoreCase));
            return b is not null && done.TrySetResult(b);
        }));
        return done.Task;
    }

    Task<string?> Prompt(Page page, PromptArguments a)
    {
        var done = new TaskCompletionSource<string?>();
        Open(new($"[prompt] {a.Title}\n  {a.Message}" + (string.IsNullOrEmpty(a.InitialValue) ? "" : $" \"{a.InitialValue}\"")
                 + (string.IsNullOrEmpty(a.Placeholder) ? "" : $" ({a.Placeholder})") + $"\n  type the text for [{a.Accept}], or \"{a.Cancel}\"",
            $"any text, or {a.Cancel}", line =>
                done.TrySetResult(line.Equals(a.Cancel, StringComparison.OrdinalIgnoreCase) ? null : line)));
        return done.Task;
    }

    /// <summary>The window's services: the app's, plus the keyed dialog delegates a platform's alert
    /// manager would answer (MAUI's AlertManager looks them up here).</summary>
    sealed class Services(IServiceProvider app, AppHost host) : IServiceProvider, IKeyedServiceProvider
    {
        public object? GetService(Type type) => app.GetService(type);
        public object? GetKeyedService(Type type, object? key) => key switch
        {
            "Microsoft.Maui.Controls.DisplayAlert" => new Func<Page, AlertArguments, Task<bool>>(host.Alert),
            "Microsoft.Maui.Controls.DisplayActionSheet" => new Func<Page, ActionSheetArguments, Task<string?>>(host.ActionSheet),
            "Microsoft.Maui.Controls.DisplayPrompt" => new Func<Page, PromptArguments, Task<string?>>(host.Prompt),
            _ => (app as IKeyedServiceProvider)?.GetKeyedService(type, key),
        };
        public object GetRequiredKeyedService(Type type, object? key) =>
            GetKeyedService(type, key) ?? throw new InvalidOperationException($"no service {type} keyed {key}");
    }

    // ---- the device's notification centre ------------------------------------------------------

    string NotificationsFile => Path.Combine(device.DataDir, "notifications.json");

    void Notified(object? sender, NotificationEventArgs e) => Print($"[notification] {e.Request.Title}: {e.Request.Description}");

    /// <summary>The device keeps scheduled notifications while the app is closed: saved on quit,
    /// scheduled again on start.</summary>
    void Notifications(bool start)
    {
        var center = LocalNotificationCenter.Current;
        center.NotificationReceived -= Notified;
        center.CancelAll();
        if (start)
        {
            center.NotificationReceived += Notified;
            if (File.Exists(NotificationsFile))
                foreach (var r in JsonSerializer.Deserialize<List<NotificationRequest>>(File.ReadAllText(NotificationsFile)) ?? [])
                    center.Show(r);
        }
    }

    void SaveNotifications() =>
        File.WriteAllText(NotificationsFile, JsonSerializer.Serialize(LocalNotificationCenter.Current.GetPendingNotificationList().Result));

    // ---- quitting ------------------------------------------------------------------------------

    /// <summary>The user closes the app: the window is deactivated, stopped and destroyed.</summary>
    void Stop()
    {
        IWindow w = window;
        if (window.IsActivated) w.Deactivated();
        w.Stopped();
        w.Destroying();
        Quit = true;
    }

    /// <summary>A device's process outlives Stopped: what the app still does (on the UI thread, a
    /// worker thread, a web request in flight) is let finish, for at most 15 s, before it ends.</summary>
    void Finish()
    {
        var end = Environment.TickCount64 + 15000;
        for (var quietSince = Environment.TickCount64; Environment.TickCount64 < end; Thread.Sleep(10))
            if (!ui.Quiet(options.QuietMs) || Working()) quietSince = Environment.TickCount64;
            else if (Environment.TickCount64 - quietSince >= 2 * options.QuietMs) break;
        Run(() => { SaveNotifications(); Notifications(start: false); });
        ui.Finish();
    }

    static int requests;   // web requests in flight (System.Net.Http's own meter)
    static readonly MeterListener HttpMeter = ListenToHttp();

    static MeterListener ListenToHttp()
    {
        var meter = new MeterListener
        {
            InstrumentPublished = (i, l) => { if (i is { Meter.Name: "System.Net.Http", Name: "http.client.active_requests" }) l.EnableMeasurementEvents(i); },
        };
        meter.SetMeasurementEventCallback<long>((_, change, _, _) => Interlocked.Add(ref requests, (int)change));
        meter.Start();
        return meter;
    }

    /// <summary>Worker threads busy (running or blocked) with what is not the app's.</summary>
    int busyBeforeApp;

    static int BusyWorkers()
    {
        ThreadPool.GetMaxThreads(out var max, out _);
        ThreadPool.GetAvailableThreads(out var free, out _);
        return max - free;
    }

    /// <summary>More worker threads busy than before the app started, work queued for one, or a web request in flight.</summary>
    bool Working() => BusyWorkers() > busyBeforeApp || ThreadPool.PendingWorkItemCount > 0 || Volatile.Read(ref requests) > 0;

    public void Dispose()
    {
        if (ui is null) return;
        if (!Quit) Send("quit");
    }
}
