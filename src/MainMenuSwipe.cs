using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Platform;
using GestureStatus = Microsoft.Maui.GestureStatus;

namespace SyneVan;

// Swipe between the four main menus in the toolbar chip order:
// home ↔ race ↔ boatsettings ↔ settings. Every lateral gesture is
// guarded by a distance threshold and horizontal dominance so vertical
// scrolling never changes menus.
public static class MainMenuSwipe
{
    // Mirrors the toolbar chip order exactly.
    public const string Home = "//home";
    public const string Race = "//race";
    public const string Boat = "//boatsettings";
    public const string Settings = "//settings";
    /// <summary>
    /// Index order decides direction: a left swipe moves to the next entry, a right swipe to the
    /// previous.
    /// </summary>
    static readonly string[] Order = { Home, Race, Boat, Settings };
    /// <summary>
    /// Shared by every page's recognizer, so only one swipe navigation runs at a time app-wide.
    /// </summary>
    static bool _navigating;
    /// <summary>
    /// Minimum horizontal travel in device-independent units before a swipe counts.
    /// </summary>
    const double SwipeThresholdX = 80;

    public static void Attach(ContentPage page, string route)
    {
        var content = page.Content;
        if (content == null) return;
        // Not attached on iOS.
        if (DeviceInfo.Platform == DevicePlatform.iOS) return;
        int i = System.Array.IndexOf(Order, route);
        // Routes outside the four menus get no swipe.
        if (i < 0) return;
        string? forward = Next(i, 1);  // next menu to the right
        // Null at either end; there is no wrap-around from settings to home.
        string? backward = Next(i, -1);   // previous menu to the left
        // The gesture lives on the ScrollView's content, not the
        // ScrollView itself, so the scroller does not swallow the pan.
        foreach (var target in Targets(content))
            AddSwipe(target, forward, backward);
    }

    // Main menus are a ScrollView; add the menu gesture to its content
    // only (see Attach note).
    static IEnumerable<View> Targets(View root)
    {
        if (root is ScrollView sv && sv.Content is { } c)
            yield return c;
        else yield return root;
    }

    static string? Next(int index, int step)
    {
        int j = index + step;
        return j >= 0 && j < Order.Length
            ? Order[j] : null;
    }

    static void AddSwipe(View content, string? forward, string? back)
    {
        // With a single-page order both neighbours are null and no recognizer is added.
        if (forward == null && back == null) return;
        double lastX = 0, lastY = 0;
        var pan = new PanGestureRecognizer();
        pan.PanUpdated += async (_, e) =>
        {
            if (e.StatusType == GestureStatus.Running)
            {
                // The Completed event's totals are not used; the last Running values stand in for
                // the full drag.
                lastX = e.TotalX; lastY = e.TotalY;
                return;
            }
            if (e.StatusType != GestureStatus.Completed)
            { lastX = lastY = 0; return; }
            var dx = lastX; var dy = lastY;
            lastX = lastY = 0;
            if (Math.Abs(dx) < SwipeThresholdX) return;
            // Equal dx and dy counts as horizontal.
            if (Math.Abs(dx) < Math.Abs(dy)) return; // vertical: leave to scroll
            var route = dx < 0 ? forward : back;
            if (route == null || _navigating) return;
            try { _navigating = true; await Shell.Current.GoToAsync(route); }
            catch { }
            finally { _navigating = false; }
        };
        content.GestureRecognizers.Add(pan);
    }
}
