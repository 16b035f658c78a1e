// Part of stubs/Host, which stands in for the platform (device + screen) that runs SyneVan.
// The screen: the minimal handlers a platform gives the window, each page that shows and every view
// on it (MAUI delivers alerts and Appearing only to pages with a handler; views wait for theirs), the
// page that is showing, and what a person sees on it: the visible elements in order, with their
// names, texts and states.
using System.Collections;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using Microsoft.Maui.Handlers;

namespace SyneVan.Host;

sealed class WindowHandler() : ElementHandler<IWindow, object>(new PropertyMapper<IWindow, WindowHandler>())
{
    protected override object CreatePlatformElement() => new();
}

sealed class PlainViewHandler() : ViewHandler<IView, object>(new PropertyMapper<IView, PlainViewHandler>(), new CommandMapper<IView, PlainViewHandler>
{
    // The platform view takes focus and gives it up when asked; a scroll view scrolls at once.
    ["Focus"] = (_, v, a) => { v.IsFocused = true; ((FocusRequest)a!).TrySetResult(true); },
    ["Unfocus"] = (_, v, _) => v.IsFocused = false,
    [nameof(IScrollView.RequestScrollTo)] = (_, v, a) =>
    {
        if (v is not IScrollView s || a is not ScrollToRequest r) return;
        (s.HorizontalOffset, s.VerticalOffset) = (r.HorizontalOffset, r.VerticalOffset);
        s.ScrollFinished();
    },
})
{
    protected override object CreatePlatformView() => new();

    // Measured as a platform's view is: its requested size, else what it holds (a layout's
    // children); a text or picture has no size of its own here.
    public override Size GetDesiredSize(double width, double height)
    {
        var inside = VirtualView is ICrossPlatformLayout l ? l.CrossPlatformMeasure(width, height) : Size.Zero;
        return new(VirtualView.Width >= 0 ? VirtualView.Width : inside.Width, VirtualView.Height >= 0 ? VirtualView.Height : inside.Height);
    }
}

/// <summary>One thing seen on the page: what it is, its x:Name (or field name), and its line.</summary>
sealed record Seen(Element Element, string? Name, string Line, object? Item = null, ItemsView? Owner = null);

static class Screen
{
    /// <summary>The page a person sees: the top modal page, else the window's page, down through
    /// Shell, navigation, flyout and tab pages.</summary>
    public static Page? Current(Window window)
    {
        var modal = window.Navigation.ModalStack.LastOrDefault();
        return Inner(modal ?? window.Page);
    }

    static Page? Inner(Page? page) => page switch
    {
        Shell shell => shell.Navigation.ModalStack.LastOrDefault() is { } m ? Inner(m) : Inner(ShellPage(shell)),
        NavigationPage nav => Inner(nav.CurrentPage),
        FlyoutPage flyout => Inner(flyout.Detail),
        TabbedPage tabs => Inner(tabs.CurrentPage),
        _ => page,
    };

    static Page? ShellPage(Shell shell)
    {
        if (shell.CurrentItem?.CurrentItem?.CurrentItem is IShellContentController content) content.GetOrCreateContent();
        return shell.CurrentPage;
    }

    /// <summary>Gives a handler to the window's page, every page on the way to the one showing and
    /// every view on that one, its list rows made, and measures it; true if any had none.</summary>
    public static bool Realise(Window window)
    {
        var context = window.Handler?.MauiContext;
        if (context is null) return false;
        var gave = false;
        void Give(VisualElement? p)
        {
            if (p is null || p.Handler is not null) return;
            var h = new PlainViewHandler();
            h.SetMauiContext(context);
            p.Handler = h;
            gave = true;
        }
        foreach (var m in window.Navigation.ModalStack) Give(m);
        for (Page? p = window.Page; p is not null;)
        {
            Give(p);
            p = p switch
            {
                Shell s => ShellPage(s),
                NavigationPage n => n.CurrentPage,
                FlyoutPage f => f.Detail,
                TabbedPage t => t.CurrentPage,
                _ => null,
            };
        }
        if (Current(window) is not { } page) return gave;
        Give(page);
        var title = Shell.GetTitleView(page) ?? NavigationPage.GetTitleView(page);
        foreach (var v in Views(page).Concat(title is null ? [] : Views(title)).ToList()) Give(v);
        // Measured on the screen, as a platform does before laying out: a view with a handler is
        // laid out from its measure.
        var screen = DeviceDisplay.MainDisplayInfo;
        ((IView)page).Measure(screen.Width / screen.Density, screen.Height / screen.Density);
        return gave;
    }

    /// <summary>A view and every view inside it, hidden ones too, list rows made as a platform makes them.</summary>
    static IEnumerable<View> Views(Element e) => (e is View v ? [v] : Enumerable.Empty<View>()).Concat((e switch
    {
        ItemsView items => Rows(items).Select(r => r.Item1).Append(items.EmptyView as Element)
            .Concat(items is StructuredItemsView s ? [s.Header as Element, s.Footer as Element] : []),
        ListView list => Rows(list).Select(r => r.Item1),
        _ => ((IVisualTreeElement)e).GetVisualChildren().OfType<Element>(),
    }).OfType<Element>().ToList().SelectMany(Views));

    // ---- what is on the page -------------------------------------------------------------------

    /// <summary>Everything visible on the page in order: title view, toolbar, Shell tabs, content.</summary>
    public static List<Seen> Read(Window window, Page page)
    {
        var names = new Dictionary<Element, string>(ReferenceEqualityComparer.Instance);
        var seen = new List<Seen>();
        if (window.Page is Shell shell && window.Navigation.ModalStack.Count == 0)
        {
            var item = shell.CurrentItem;
            if (item?.Items.Count(s => s.IsVisible) > 1)
                foreach (var s in item.Items.Where(s => s.IsVisible))
                    seen.Add(new(s, null, $"Tab \"{s.Title}\"" + (s == item.CurrentItem ? " (current)" : "")));
            var section = item?.CurrentItem;
            if (section?.Items.Count(c => c.IsVisible) > 1)
                foreach (var c in section.Items.Where(c => c.IsVisible))
                    seen.Add(new(c, null, $"Tab \"{c.Title}\"" + (c == section.CurrentItem ? " (current)" : "")));
        }
        if ((Shell.GetTitleView(page) ?? NavigationPage.GetTitleView(page)) is View title) Walk(title, names, seen);
        foreach (var t in page.ToolbarItems)
            seen.Add(new(t, null, $"ToolbarItem \"{t.Text}\"" + (t.IsEnabled ? "" : " (disabled)")));
        Walk(page, names, seen);
        return seen;
    }

    static void Walk(Element e, Dictionary<Element, string> names, List<Seen> seen, object? item = null, ItemsView? owner = null)
    {
        if (e is VisualElement { IsVisible: false } || seen.Any(s => s.Element == e)) return;
        Name(e, names);
        names.TryGetValue(e, out var name);
        // Named views show even with no text of their own (icons), and named layouts that take taps or drags.
        var line = Describe(e) ?? (name is not null && !name.StartsWith('_') && e is View v && (v is not (Layout or IContentView) || Taps(v)) ? "" : null);
        void Add(string text) => seen.Add(new(e, name, Type(e) + (name is null || name.StartsWith('_') ? "" : " #" + name) + text
            + (e is VisualElement { IsEnabled: false } && e is not Label ? " (disabled)" : ""), item, owner));
        if (line is not null) Add(line);
        switch (e)
        {
            case ItemsView items:
                if (items is StructuredItemsView { Header: View header }) Walk(header, names, seen);
                var any = false;
                foreach (var (row, rowItem) in Rows(items)) { any = true; Walk(row, names, seen, rowItem, items); }
                if (!any && items.EmptyView is View empty) Walk(empty, names, seen);
                if (items is StructuredItemsView { Footer: View footer }) Walk(footer, names, seen);
                return;
            case ListView list:
                foreach (var (row, rowItem) in Rows(list)) Walk(row, names, seen, rowItem, null);
                return;
            case SwipeView swipe:
                foreach (var si in new[] { swipe.LeftItems, swipe.RightItems, swipe.TopItems, swipe.BottomItems }.SelectMany(x => x).OfType<SwipeItem>())
                    seen.Add(new(si, null, $"SwipeItem \"{si.Text}\"", item, owner));
                break;
            case TableView table:
                foreach (var cell in table.Root.SelectMany(s => s)) Walk(cell, names, seen, item, owner);
                return;
            case ViewCell vc:
                if (vc.View is not null) Walk(vc.View, names, seen, item, owner);
                return;
        }
        var before = seen.Count;
        foreach (var child in ((IVisualTreeElement)e).GetVisualChildren().OfType<Element>())
            Walk(child, names, seen, item, owner);
        // A view that takes a touch and shows nothing, nor anything inside it, still has its line
        // (not an empty layout laid over others to take their touches).
        if (line is null && seen.Count == before && e is View { GestureRecognizers.Count: > 0 } and not Layout { Count: 0 }) Add("");
    }

    static bool Taps(View v) => v.GestureRecognizers.Any(g => g is TapGestureRecognizer or PanGestureRecognizer);

    static string Type(Element e) => e.GetType().Name.Split('`')[0];

    /// <summary>The line for one element, or null for what shows nothing of its own (layouts).</summary>
    static string? Describe(Element e) => e switch
    {
        Label l => l.Text is { Length: > 0 } || l.FormattedText is not null ? $" \"{l.Text ?? l.FormattedText?.ToString()}\"" : null,
        Button b => $" \"{b.Text}\"",
        RadioButton r => $" \"{r.Content}\" {(r.IsChecked ? "on" : "off")}",
        Entry en => $" \"{(en.IsPassword && en.Text?.Length > 0 ? "••••" : en.Text)}\"" + (string.IsNullOrEmpty(en.Placeholder) ? "" : $" placeholder \"{en.Placeholder}\""),
        Editor ed => $" \"{ed.Text}\"" + (string.IsNullOrEmpty(ed.Placeholder) ? "" : $" placeholder \"{ed.Placeholder}\""),
        SearchBar sb => $" \"{sb.Text}\"" + (string.IsNullOrEmpty(sb.Placeholder) ? "" : $" placeholder \"{sb.Placeholder}\""),
        Picker p => (string.IsNullOrEmpty(p.Title) ? "" : $" \"{p.Title}\"") + $": {(p.SelectedIndex >= 0 && p.SelectedIndex < p.GetItemsAsArray().Length ? p.GetItemsAsArray()[p.SelectedIndex] : "(none)")}"
                     + $" [{string.Join(" | ", p.GetItemsAsArray())}]",
        DatePicker d => $" {d.Date:yyyy-MM-dd}",
        TimePicker t => $" {t.Time:hh\\:mm}",
        Switch s => s.IsToggled ? " on" : " off",
        CheckBox c => c.IsChecked ? " on" : " off",
        Slider s => $" {s.Value:0.##} ({s.Minimum:0.##}-{s.Maximum:0.##})",
        Stepper s => $" {s.Value:0.##}",
        ProgressBar p => $" {p.Progress:P0}",
        ImageButton ib => $" \"{Words(ib)}\"",
        Image { Source: FileImageSource f } im => $" \"{(Words(im) is { Length: > 0 } w ? w : f.File)}\"",
        ItemsView iv => iv.ItemsSource is IEnumerable src && src.Cast<object>().Any() ? null : iv.EmptyView switch
        {
            string s => $" (empty) \"{s}\"",
            _ => null,
        },
        TextCell tc => $" \"{tc.Text}\"" + (string.IsNullOrEmpty(tc.Detail) ? "" : $" \"{tc.Detail}\""),
        SwitchCell sc => $" \"{sc.Text}\" {(sc.On ? "on" : "off")}",
        EntryCell ec => $" \"{ec.Label}\" \"{ec.Text}\"",
        VisualElement v when Words(v) is { Length: > 0 } w && v is not Layout => $" \"{w}\"",
        _ => null,
    };

    /// <summary>The text a person would tap or type by: its words, a field's placeholder, a title.</summary>
    public static string? TextOf(Element e) => e switch
    {
        Label l => l.Text ?? l.FormattedText?.ToString(),
        Button b => b.Text,
        RadioButton r => r.Content?.ToString(),
        InputView i when string.IsNullOrEmpty(i.Placeholder) => Words(i),
        InputView i => i.Placeholder,
        Picker p => string.IsNullOrEmpty(p.Title) ? Words(p) : p.Title,
        BaseShellItem s => s.Title,
        MenuItem m => m.Text,
        TextCell t => t.Text,
        SwitchCell s => s.Text,
        EntryCell c => c.Label,
        VisualElement v => Words(v),
        _ => null,
    };

    /// <summary>What a screen reader would say for a view with no text of its own.</summary>
    public static string Words(VisualElement v) => SemanticProperties.GetDescription(v) ?? ToolTipProperties.GetText(v)?.ToString() ?? v.AutomationId ?? "";

    /// <summary>Names elements by the page's or control's own fields (x:Name makes one), and its name scope.</summary>
    static void Name(Element e, Dictionary<Element, string> names)
    {
        var type = e.GetType();
        if (type.Assembly.GetName().Name!.StartsWith("Microsoft.Maui")) return;
        for (var t = type; t is not null && !t.Assembly.GetName().Name!.StartsWith("Microsoft.Maui"); t = t.BaseType)
            foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                if (typeof(Element).IsAssignableFrom(f.FieldType) && f.GetValue(e) is Element child && child != e && !names.ContainsKey(child))
                    names[child] = f.Name.StartsWith('<') ? f.Name[1..f.Name.IndexOf('>')] : f.Name;
    }

    // ---- rows of lists: a platform makes one view per item from the item template -------------

    static readonly ConditionalWeakTable<Element, Dictionary<object, Element>> rows = new();

    sealed record GroupPart(string Part, object Group);

    static IEnumerable<(Element, object)> Rows(ItemsView v)
    {
        if (v.ItemsSource is not IEnumerable src) yield break;
        var grouped = v is GroupableItemsView { IsGrouped: true } g ? g : null;
        var made = rows.GetOrCreateValue(v);
        var live = new HashSet<object>();
        foreach (var entry in src.Cast<object>().ToList())
        {
            if (grouped is not null)
            {
                if (Row(v, made, live, grouped.GroupHeaderTemplate, new GroupPart("header", entry), entry) is { } header) yield return (header, entry);
                foreach (var i in ((IEnumerable)entry).Cast<object>().ToList())
                    if (Row(v, made, live, v.ItemTemplate, i, i) is { } r) yield return (r, i);
                if (Row(v, made, live, grouped.GroupFooterTemplate, new GroupPart("footer", entry), entry) is { } footer) yield return (footer, entry);
            }
            else if (Row(v, made, live, v.ItemTemplate, entry, entry) is { } r) yield return (r, entry);
        }
        foreach (var gone in made.Keys.Where(k => !live.Contains(k)).ToList())
        {
            v.RemoveLogicalChild(made[gone]);
            made.Remove(gone);
        }
    }

    static Element? Row(ItemsView v, Dictionary<object, Element> made, HashSet<object> live, DataTemplate? template, object key, object item)
    {
        if (template is null && key is GroupPart) return null;
        live.Add(key);
        if (made.TryGetValue(key, out var view)) return view;
        if (template is DataTemplateSelector selector) template = selector.SelectTemplate(item, v);
        view = template?.CreateContent() switch
        {
            ViewCell cell => cell.View,
            View created => created,
            _ => new Label { Text = item?.ToString() },
        };
        view.BindingContext = item;
        v.AddLogicalChild(view);
        return made[key] = view;
    }

    static IEnumerable<(Element, object)> Rows(ListView v)
    {
        if (v.ItemsSource is not IEnumerable src) yield break;
        var made = rows.GetOrCreateValue(v);
        foreach (var item in src.Cast<object>().ToList())
        {
            if (!made.TryGetValue(item, out var cell))
            {
                var template = v.ItemTemplate is DataTemplateSelector s ? s.SelectTemplate(item, v) : v.ItemTemplate;
                cell = template?.CreateContent() as Cell ?? new TextCell { Text = item?.ToString() };
                cell.BindingContext = item;
                cell.Parent = v;
                made[item] = cell;
            }
            yield return (cell, item);
        }
    }

    public static string Print(Window window)
    {
        var page = Current(window);
        var sb = new StringBuilder();
        if (page is null) return "(no page)\n";
        var where = window.Page is Shell shell ? "  " + shell.CurrentState?.Location : "";
        sb.Append("== ").Append(string.IsNullOrEmpty(page.Title) ? page.GetType().Name : page.Title)
          .Append(" (").Append(page.GetType().Name).Append(')').Append(where).Append(" ==\n");
        // A control its name or text does not reach shows its number on the page (@N reaches it).
        var all = Read(window, page);
        for (var i = 0; i < all.Count; i++)
            sb.Append(all[i].Item is null ? "" : "  ").Append(all[i].Line)
              .Append(all[i].Element is Label { GestureRecognizers.Count: 0 } || AppHost.Reached(all, all[i]) ? "" : $" @{i + 1}").Append('\n');
        return sb.ToString();
    }
}
