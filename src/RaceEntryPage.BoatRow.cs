/*
 * A boat row model for the race entry page; only InThisRace and IsMain raise PropertyChanged, so
 * bindings on those two flags follow later changes while Id, Name, SailNumber and Class do not.
 */
using System.ComponentModel;

namespace SyneVan;

public partial class RaceEntryPage : ContentPage
{
    private sealed class BoatRow : INotifyPropertyChanged
    {
        private bool _inThisRace;
        private bool _isMain;

        public event PropertyChangedEventHandler? PropertyChanged;

        public Guid Id { get; set; }
        public string Name { get; set; } = "";
        public string SailNumber { get; set; } = "";
        public string Class { get; set; } = "";

        /// <summary>
        /// Read from CrewReadOnly.IsReadOnly each time it is evaluated, with no change notification
        /// of its own.
        /// </summary>
        public bool CanEdit => !CrewReadOnly.IsReadOnly;

        public bool InThisRace
        {
            get => _inThisRace;
            set
            {
                // Assigning the current value returns early, so no event is raised.
                if (_inThisRace == value) return;
                _inThisRace = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(InThisRace)));
            }
        }

        public bool IsMain
        {
            get => _isMain;
            set
            {
                if (_isMain == value) return;
                _isMain = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsMain)));
            }
        }
    }
}
