using System.Text.Json;

namespace SyneVan;

// Contact book: phone and email for people, kept apart from the race crew list.

public class ContactEntry
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public string Surname { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Email { get; set; } = "";
    public string Notes { get; set; } = "";

    /// <summary>
    /// Whether this entry is shared rather than private.
    /// </summary>
    public bool Shared { get; set; }

    /// <summary>
    /// The crew row this contact was created from, if any.
    /// </summary>
    public Guid? SourceCrewId { get; set; }

    [System.Text.Json.Serialization.JsonIgnore]
    public string DisplayName
    {
        get
        {
            // Either part may be blank; trimming drops the joining space, so "Ann" plus "" gives
            // "Ann".
            var n = (Name + " " + Surname).Trim();
            // Every contact gets a non-empty label, even with both name fields blank.
            return n.Length == 0 ? "(unnamed)" : n;
        }
    }

    [System.Text.Json.Serialization.JsonIgnore]
    public string DetailLine
    {
        get
        {
            // Blank fields are skipped, so no separator is ever doubled or left trailing; all
            // blank gives "".
            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(Phone)) parts.Add(Phone.Trim());
            if (!string.IsNullOrWhiteSpace(Email)) parts.Add(Email.Trim());
            if (!string.IsNullOrWhiteSpace(Notes)) parts.Add(Notes.Trim());
            return string.Join(" · ", parts);
        }
    }

    // The contact pickers' detail label shows only when there is a detail line.
    [System.Text.Json.Serialization.JsonIgnore]
    public bool HasDetail => DetailLine.Length > 0;
}
