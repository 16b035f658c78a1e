namespace SyneVan;

/// <summary>
/// Entry gate for the administrator-only pages.
/// </summary>
public static class AdminGate
{
    /// <summary>
    /// Checks whether this session may open an administrator page; if not, it
    /// explains why and returns false. This returns rather than navigates, so
    /// the caller decides when and where to move on.
    /// </summary>
    public static async Task<bool> EnsureAllowedAsync(Page page)
    {
        // An allowed session passes straight through with no dialog.
        if (Capabilities.CanOpenAdminPages)
            return true;
        await Dialogs.ShowAlert(page, "Read-only", CrewReadOnly.Explanation, "OK");
        return false;
    }

    /// <summary>
    /// Entry guard for an administrator-only page. Returns false when this
    /// session may not have it open; the page is then taken back off the stack,
    /// or the app returns home when there is nothing to go back to.
    /// </summary>
    public static async Task<bool> GuardAsync(Page page)
    {
        // On refusal, the explanation has already been shown before the page is moved away.
        if (await EnsureAllowedAsync(page))
            return true;
        // Go back to where we came from, or home when there is nothing beneath.
        if (page.Navigation.NavigationStack.Count > 1)
            await page.Navigation.PopAsync();
        else
            await Shell.Current.GoToAsync("//home");
        return false;
    }
}
