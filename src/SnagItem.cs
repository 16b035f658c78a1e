/*
 * A checklist entry with a description, a priority, a done state and who created or finished it,
 * which plugs into the shared checklist code through IChecklistItem. The stored properties go to
 * JSON, while the JsonIgnore display properties are worked out from them on each read to drive a
 * list row's text, colour, strikethrough and opacity.
 */
using System;
using System.Text.Json.Serialization;
using Microsoft.Maui;
using Microsoft.Maui.Graphics;

namespace SyneVan;

public class SnagItem : IChecklistItem
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Description { get; set; } = "";
    public SnagPriority Priority { get; set; } = SnagPriority.Medium;
    public bool IsDone { get; set; }
    public DateTime Created { get; set; } = DateTime.Now;
    public string CreatedByName { get; set; } = "";
    public string DoneByName { get; set; } = "";

    public Guid? CreatedByCrewId { get; set; }
    public DateTime ChangedAt { get; set; }
    public bool Deleted { get; set; }
    public Guid? DoneByCrewId { get; set; }
    public DateTime? DoneAt { get; set; }

    // ---- IChecklistItem ----
    [JsonIgnore] bool IChecklistItem.IsFinished => IsDone;
    /// <summary>
    /// Only Description and Priority count as content, so a change to done state, names or times
    /// never makes two entries differ, and any non-SnagItem never matches.
    /// </summary>
    bool IChecklistItem.SameContent(IChecklistItem other) =>
        other is SnagItem s && Description == s.Description && Priority == s.Priority;
    /// <summary>
    /// The copy is made by a JSON round trip, so only serialised properties carry over.
    /// </summary>
    IChecklistItem IChecklistItem.CloneItem() =>
        System.Text.Json.JsonSerializer.Deserialize<SnagItem>(System.Text.Json.JsonSerializer.Serialize(this));
    void IChecklistItem.Sanitise()
    {
        // The limits are 1000 characters for the description and 80 for each name.
        Description = ChecklistText.Clip(Description, 1000);
        CreatedByName = ChecklistText.Clip(CreatedByName, 80);
        DoneByName = ChecklistText.Clip(DoneByName, 80);
    }

    [JsonIgnore] public string AddedByText => ChecklistText.AddedBy(CreatedByName);
    [JsonIgnore] public string DoneByText => IsDone ? ChecklistText.DoneBy(DoneByName, DoneAt) : "";
    /// <summary>
    /// Medium, and any value other than Low or High, shows as "MED".
    /// </summary>
    [JsonIgnore] public string PriorityLabel => Priority switch { SnagPriority.Low => "LOW", SnagPriority.High => "HIGH", _ => "MED" };
    /// <summary>
    /// Colours are looked up by key in the running app's resources on each read, and Low and any
    /// other value fall to BrandMuted.
    /// </summary>
    [JsonIgnore] public Color PriorityColor => Priority switch
    {
        SnagPriority.Medium => (Color)Microsoft.Maui.Controls.Application.Current.Resources["BrandAmber"],
        SnagPriority.High => (Color)Microsoft.Maui.Controls.Application.Current.Resources["BrandCoral"],
        _ => (Color)Microsoft.Maui.Controls.Application.Current.Resources["BrandMuted"]
    };
    [JsonIgnore] public string ToggleLabel => IsDone ? "Reopen" : "Mark done";
    [JsonIgnore] public TextDecorations DescriptionDecorations => IsDone ? TextDecorations.Strikethrough : TextDecorations.None;
    [JsonIgnore] public double RowOpacity => IsDone ? 0.5 : 1;
}
