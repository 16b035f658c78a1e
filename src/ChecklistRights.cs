// The rights on a checklist item, kept in one place so they can be unit tested.
//
// "Admin" means boat-admin-or-better: the boat owner's phone or a device an
// admin added. They are NOT section admins, whose lists are already theirs to run.

namespace SyneVan;

/// <summary>Who is acting on a checklist item, captured once at the point of use.</summary>
internal readonly record struct ChecklistActor(Guid? CrewId, string Name, bool IsAdmin);

internal static class ChecklistRights
{
    /// <summary>
    /// With both ids known, only the recorded creator counts. An item with no creator is anyone's.
    /// A recorded creator and an actor with no id is not the author.
    /// </summary>
    private static bool IsAuthor(IChecklistItem item, ChecklistActor who)
        => item.CreatedByCrewId is { } author && who.CrewId is { } me
           ? author == me
           // Legacy local item with no recorded creator: anyone may tidy it
           : item.CreatedByCrewId is null;

    /// <summary>Notes can be edited by their author, and by any admin.</summary>
    public static bool MayEdit(IChecklistItem item, ChecklistActor who)
        => who.IsAdmin || IsAuthor(item, who);

    /// <summary>Deleting follows edit: the author's own, or any admin's.</summary>
    public static bool MayDelete(IChecklistItem item, ChecklistActor who)
        => MayEdit(item, who);

    /// <summary>Jobs are shared crew work: anyone may tick one off.</summary>
    public static bool MayFinish(IChecklistItem item, ChecklistActor who)
        => true;

    /// <summary>Anyone may put back their own stroke; an admin may put anything back.</summary>
    public static bool MayUndoFinish(IChecklistItem item, ChecklistActor who)
        => who.IsAdmin
           || item.DoneByCrewId is { } done && who.CrewId is { } me && done == me
           || item.DoneByCrewId is null; // legacy: done before attribution existed

    /// <summary>Order is the boat's shared agreement, so only an admin moves items.</summary>
    public static bool MayReorder(ChecklistActor who) => who.IsAdmin;
}
