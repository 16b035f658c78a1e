/*
 * Tracks whether an edit has unsaved changes and, before leaving, asks the user to keep editing,
 * discard or save; leaving is allowed when nothing is unsaved, after a discard, or when the save
 * callback returns true.
 */
namespace SyneVan;

public sealed class DirtyGuard
{
    public bool IsDirty { get; private set; }

    public void MarkDirty() => IsDirty = true;
    public void Clear() => IsDirty = false;

    public async Task<bool> ConfirmLeaveAsync(Page page, Func<Task<bool>> save)
    {
        if (!IsDirty)
            return true;

        var action = await Dialogs.ShowSheet(
            page,
            "You have unsaved changes",
            "Keep editing",
            "Discard changes",
            "Save");

        if (action == "Save")
            return await save();

        if (action == "Discard changes")
        {
            Clear();
            return true;
        }

        // Any other answer, including Keep editing, blocks leaving and leaves the changes marked
        // unsaved.
        return false;
    }
}
