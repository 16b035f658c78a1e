/*
 * Defines the contract shared by checklist entries: identity, creator and completion fields, a
 * change time, a deleted flag, and content comparison, cloning and sanitising.
 */
using System;

namespace SyneVan;

internal interface IChecklistItem
{
    Guid Id { get; }
    Guid? CreatedByCrewId { get; set; }
    string CreatedByName { get; set; }
    DateTime ChangedAt { get; set; }
    bool Deleted { get; set; }
    bool IsFinished { get; }
    Guid? DoneByCrewId { get; set; }
    string DoneByName { get; set; }
    DateTime? DoneAt { get; set; }

    bool SameContent(IChecklistItem other);
    IChecklistItem CloneItem();
    void Sanitise();
}
