/*
 * Holds per-row state for a crew list, where each CrewViewModel wraps a CrewMember with role
 * choices, inline name editing and derived display values. Several flags read app-wide statics on
 * every access. Name setters mark NameEdited, while SeedName resets the values without that mark.
 * Callers therefore seed first, then check NameEdited to learn whether the user changed the name.
 * NewRoleOption announces IsSelected changes, and RoleOption does not.
 */
using CommunityToolkit.Maui.Core;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using System.Collections.Generic;

namespace SyneVan
{
    public class RoleOption
    {
        public bool IsSelected { get; set; }
        public string Name { get; set; } = "";
    }

    /// <summary>One role box on the add-crew form; raises PropertyChanged so clearing the form unticks it.</summary>
    public class NewRoleOption : System.ComponentModel.INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        public string Name { get; set; } = "";
        private bool _isSelected;
        public bool IsSelected
        {
            get => _isSelected;
            set { if (_isSelected != value) { _isSelected = value; PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsSelected))); } }
        }
    }

    public class CrewViewModel : System.ComponentModel.INotifyPropertyChanged
    {
        public bool CanInvite => Capabilities.CanIssueBoatInvite;
        
        /// <summary>
        /// True only when a crew id is stored and equals Member.Id, and false when none is stored.
        /// </summary>
        public bool IsMe => AppSettings.MyCrewId is { } id && id == Member.Id;
        public bool CanEditCrew => !CrewReadOnly.IsReadOnly;

        public bool AlreadyInMyContacts { get; set; }
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        public CrewMember Member { get; set; } = new CrewMember();
        public List<RoleOption> RoleOptions { get; set; } = new List<RoleOption>();

        // Inline-editable fields. NameEdited records whether the user changed the name
        // since it was last seeded.
        private string _editName = "";
        /// <summary>
        /// Null is turned into an empty string, so the field never holds null. A real change sets
        /// NameEdited and raises PropertyChanged, and an unchanged value does neither.
        /// </summary>
        public string EditName { get => _editName; set { if (value == null) value = ""; if (_editName != value) { _editName = value; NameEdited = true; PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(EditName))); } } }

        private string _editSurname = "";
        public string EditSurname { get => _editSurname; set { if (value == null) value = ""; if (_editSurname != value) { _editSurname = value; NameEdited = true; PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(EditSurname))); } } }

        public bool NameEdited { get; set; }
        /// <summary>
        /// Writes the backing fields directly, so no PropertyChanged is raised and NameEdited ends
        /// false.
        /// </summary>
        public void SeedName(string name, string surname) { _editName = name; _editSurname = surname; NameEdited = false; }

        public bool NameAlsoInContacts => AlreadyInMyContacts && !IsMe;

        public string AddContactLabel => AlreadyInMyContacts ? "In your contacts" : "Add to my contacts";

        public bool CanAddToMyContacts => !AlreadyInMyContacts;
        public bool ShowAddToMyContacts => !IsMe;

        private bool _isEditing;
        public bool IsEditing
        {
            get => _isEditing;
            set { if (_isEditing != value) { _isEditing = value; PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsEditing))); } }
        }

        /// <summary>
        /// A null or empty Roles list gives "No roles". For example, roles Skipper and Cook with
        /// InWatch false give "Skipper · Cook · Excluded from watches".
        /// </summary>
        public string SummaryLine => (Member.Roles != null && Member.Roles.Count > 0 ? string.Join(" · ", Member.Roles) : "No roles")
            + (Member.InWatch ? "" : " · Excluded from watches");

        /// <summary>
        /// Uses one fixed colour when the member's ID docs are complete and another otherwise. The
        /// brush below wraps a new SolidColorBrush on every read.
        /// </summary>
        public Color IdDocsBackground => Color.FromArgb(Member.IsIdDocsComplete ? "#A5DDB0" : "#F2A5A5");
        public Brush IdDocsBackgroundBrush => new SolidColorBrush(IdDocsBackground);
        public Color IdDocsTextColor => Color.FromArgb("#06202E");
    }
}
