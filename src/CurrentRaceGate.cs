using Microsoft.Maui.Controls;

namespace SyneVan;

/// <summary>
/// Guard for the race-data pages that only make sense once a race has actually been set up:
/// Watch Setup, Pushes, Who's On?, and Race Tactics. Before a race is saved or started they
/// would otherwise sit there empty and offer no way to fill them in — the only way to set up a
/// race was to drill into "Current Race Setup" from the Race Calendar search. This sends the
/// user there instead of showing an empty page.
/// </summary>
public static class CurrentRaceGate
{
    /// <summary>True if the current race already has some real content (a crew, a sail plan,
    /// or a start time set) — the page can open normally. False otherwise, in which case this
    /// pops itself off the stack and takes the user to Race Calendar instead,
    /// with an explanation.</summary>
    public static async Task<bool> EnsureAsync(Page page)
    {
        WatchSystemConfig cfg = WatchSystemConfig.LoadFromPreferences();
        int crewCount = FileManager.LoadRaceCrew().Count;
        bool hasSail = FileManager.LoadSchedule().Count > 0;
        // Crew count and whether any sail schedule exists both feed the check, so either alone can
        // open the page.
        if (cfg.HasCurrentRace(crewCount, hasSail)) return true;

        // No navigation until they dismiss — popping the full-screen page while the modal alert
        // is still on screen can throw underneath it; do the redirect only once Dialogs.ShowAlert's Task
        // resolves and its modal page has actually gone away.
        await Dialogs.ShowAlert(page, "No race yet", "There's no race saved or started yet, so there's nothing to do here. Set up the race on the Race Calendar instead — everything picked there carries across once it starts.", "OK");
        // Only pops when something sits beneath this page; popping the root would leave no page to
        // pop to.
        if (page.Navigation.NavigationStack.Count > 1) await page.Navigation.PopAsync();
        // The absolute route replaces the current Shell location, so Race Calendar becomes the
        // visible page even if the pop did nothing.
        await Shell.Current.GoToAsync("//racecalendar");
        // Callers should stop loading the page when this returns false, since navigation has
        // already moved away.
        return false;
    }
}
