// Part of stubs/Host, which stands in for the platform (device + screen) that runs SyneVan.
// What a person does on the screen (tap, the flyout menu), the dialogs a platform would show, the
// notification centre's alerts as they fall due, and quitting.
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
    /// the first whose text is it, else the first whose text holds it.</summary>
    Seen Find(string target)
    {
        if (target.Length == 0) throw new CommandError("name or text needed");
        var page = Screen.Current(window) ?? throw new CommandError("no page is showing");
        var all = Screen.Read(window, page);
        // "ROW > TEXT": TEXT within the list row that shows ROW.
        if (target.IndexOf(" > ", StringComparison.Ordinal) is var cut and > 0)
        {
            var row = Match(all.Where(s => s.Item is not null).ToList(), target[..cut].Trim());
            all = all.Where(s => s.Item is not null && ReferenceEquals(s.Item, row.Item)).ToList();
            target = target[(cut + 3)..].Trim();
        }
        // An in-app dialog (Dialogs' overlay) covers the page: its buttons are matched first.
        var onTop = all.Where(s => InDialog(s.Element)).ToList();
        if (onTop.Count > 0)
            try { return Match(onTop, target); } catch (CommandError) { }
        return Match(all, target);
    }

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
        SaveNotifications();
        Notifications(start: false);
        Quit = true;
        ui.Finish();
    }

    public void Dispose()
    {
        if (ui is null) return;
        if (!Quit) Send("quit");
        ui.Finish();
    }
}
