using System.Collections.Generic;
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace SyneVan;

/// <summary>
/// While the crew device is read-only, every editing control on a page is disabled and a
/// banner explains why; once it is unlocked, the controls the lock disabled are enabled
/// again and the banner is removed.
///
/// `Keep` and `Hide` attached properties refine what the lock does to an element.
/// </summary>
public static class ReadOnlyLock
{
    /// <summary>
    /// The lock leaves this element and everything under it as it is.
    /// </summary>
    public static readonly BindableProperty KeepProperty =
        BindableProperty.CreateAttached("Keep", typeof(bool), typeof(ReadOnlyLock), defaultValue: false);

    /// <summary>
    /// The element is hidden while read-only and shown again when unlocked.
    /// </summary>
    public static readonly BindableProperty HideProperty =
        BindableProperty.CreateAttached("Hide", typeof(bool), typeof(ReadOnlyLock), defaultValue: false);

    public static bool GetKeep(BindableObject o) => (bool)o.GetValue(KeepProperty);
    public static void SetKeep(BindableObject o, bool value) => o.SetValue(KeepProperty, value);
    public static bool GetHide(BindableObject o) => (bool)o.GetValue(HideProperty);
    public static void SetHide(BindableObject o, bool value) => o.SetValue(HideProperty, value);

    // Marks elements the lock itself switched off, so unlocking only switches back on
    // what the lock changed rather than guessing a default back.
    static readonly BindableProperty LockedProperty =
        BindableProperty.CreateAttached("ReadOnlyLocked", typeof(bool), typeof(ReadOnlyLock), defaultValue: false);

    static bool GetLocked(BindableObject o) => (bool)o.GetValue(LockedProperty);
    static void SetLocked(BindableObject o, bool value) => o.SetValue(LockedProperty, value);

    public static void Apply(Page page)
    {
        try
        {
            if (page is ContentPage cp)
                EnsureBanner(cp);
            LockTree(page);
        }
        catch (System.Exception ex)
        {
            CrashLog.Record("Read-only lock", ex);
        }
    }

    public static void LockTree(Element root) => LockTree(root, CrewReadOnly.IsReadOnly);

    public static void LockTree(Element root, bool readOnly)
    {
        // A kept element stops the walk here, so nothing beneath it is touched either.
        if (GetKeep(root)) return;

        if (root is View v)
        {
            if (GetHide(v))
            {
                // Hidden while read-only, shown again once unlocked.
                if (readOnly)
                {
                    // Only an element that was visible gets the mark, so one hidden for other
                    // reasons stays hidden after unlocking.
                    if (v.IsVisible) { v.IsVisible = false; SetLocked(v, true); }
                }
                else if (GetLocked(v))
                {
                    v.IsVisible = true;
                    SetLocked(v, false);
                }
                // A hidden element's children are not walked, so its own editing controls keep
                // their state.
                return;
            }

            if (IsEditingControl(v))
            {
                if (readOnly)
                {
                    // Controls already disabled are left unmarked, so unlocking never enables
                    // something the lock did not disable.
                    if (v.IsEnabled) { v.IsEnabled = false; SetLocked(v, true); }
                }
                else if (GetLocked(v))
                {
                    v.IsEnabled = true;
                    SetLocked(v, false);
                }
            }
        }

        // Containers that are also editing controls still have their children walked.
        foreach (var child in ChildrenOf(root))
            LockTree(child, readOnly);
    }

    static bool IsEditingControl(View view)
        => view is Entry or Editor or SearchBar or Picker or DatePicker or TimePicker
            or CheckBox or Switch or RadioButton or Stepper or Slider or Button or ImageButton;

    /// <summary>
    /// The direct children of the containers the lock walks through.
    /// </summary>
    static IEnumerable<Element> ChildrenOf(Element element)
    {
        // Only these container kinds are descended into; content under any other element is not
        // reached.
        if (element is ContentPage page && page.Content is Element content) yield return content;
        if (element is ScrollView scroll && scroll.Content is Element scrolled) yield return scrolled;
        if (element is ContentView cv && cv.Content is Element filled) yield return filled;
        if (element is Border border && border.Content is Element bordered) yield return bordered;
        if (element is Layout layout)
            foreach (var child in layout.Children)
                if (child is Element kept) yield return kept;
    }

    sealed class BannerHost : Grid { }

    static void EnsureBanner(ContentPage page)
    {
        if (page.Content is BannerHost host)
        {
            // A host without both the banner and the content is left alone rather than guessed at.
            if (host.Children.Count < 2) return;
            if (CrewReadOnly.IsReadOnly)
            {
                // The banner text is refreshed on each apply, so a changed explanation shows
                // without rebuilding the page.
                if (host.Children[0] is Label existing) existing.Text = CrewReadOnly.Explanation;
            }
            else if (host.Children[1] is View content)
            {
                // No longer read-only: remove the banner and give the page its own content back.
                host.Children.Clear();
                // The content is detached from the page first so it has no parent when it is set
                // again.
                page.Content = null;
                page.Content = content;
            }
            return;
        }

        // An unlocked page with no banner already has nothing to undo.
        if (!CrewReadOnly.IsReadOnly) return;
        if (page.Content is not View content0) return;
        var banner = new Label
        {
            Text = CrewReadOnly.Explanation,
            LineBreakMode = LineBreakMode.WordWrap,
            Margin = new Thickness(16, 10, 16, 0)
        };
        if (Application.Current?.Resources.TryGetValue("Caption", out var caption) == true
            && caption is Style captionStyle)
            banner.Style = captionStyle;
        banner.SetDynamicResource(Label.TextColorProperty, "BrandAmber");

        var wrapper = new BannerHost
        {
            RowDefinitions = new RowDefinitionCollection
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star),
            }
        };
        // The old content is taken off the page before being added to the grid, so it has only one
        // parent at a time.
        page.Content = null;
        wrapper.Add(banner, 0, 0);
        wrapper.Add(content0, 0, 1);
        // The BannerHost type lets a later apply recognise this wrapper and unwrap it.
        page.Content = wrapper;
    }
}
