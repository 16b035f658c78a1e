/*
 * Holds one crew-suggested contact for JSON storage; the JsonIgnore properties are display strings
 * rebuilt from the stored fields on every read and are never serialized.
 */
using System.Text.Json.Serialization;

namespace SyneVan;

public class SuggestedContact
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public string Surname { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Email { get; set; } = "";
    public string Notes { get; set; } = "";
    public string SuggestedByName { get; set; } = "";
    public Guid SuggestedByCrewId { get; set; }
    public DateTime SuggestedAt { get; set; } = DateTime.Now;

    [JsonIgnore]
    public string DisplayName
    {
        get
        {
            string n = (Name + " " + Surname).Trim();
            // Trimming the joined pair means a lone Surname "Lee" shows as "Lee", and two blanks
            // fall back to "(unnamed)".
            return n.Length > 0 ? n : "(unnamed)";
        }
    }

    [JsonIgnore]
    public string DetailLine
    {
        get
        {
            List<string> parts = new();
            if (!string.IsNullOrWhiteSpace(Phone)) parts.Add(Phone.Trim());
            if (!string.IsNullOrWhiteSpace(Email)) parts.Add(Email.Trim());
            if (!string.IsNullOrWhiteSpace(Notes)) parts.Add(Notes.Trim());
            // Blank fields are dropped before joining, so all three blank gives an empty string,
            // which HasDetail reads as false.
            return string.Join(" · ", parts);
        }
    }

    [JsonIgnore]
    public bool HasDetail => DetailLine.Length > 0;

    [JsonIgnore]
    public string SuggestedLine
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(SuggestedByName))
                return $"Suggested by {SuggestedByName} · {SuggestedAt:d MMM}";
            return $"Suggested {SuggestedAt:d MMM}";
        }
    }
}
