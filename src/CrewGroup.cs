using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace SyneVan
{
    // Crew rows grouped under a single letter.
    public class CrewGroup : ObservableCollection<CrewViewModel>
    {
        public string Letter { get; }
        /// <summary>
        /// The group keeps the initial list of rows given here; later changes go through the
        /// collection's own notifications.
        /// </summary>
        public CrewGroup(string letter, IEnumerable<CrewViewModel> items) : base(items) { Letter = letter; }
    }
}
