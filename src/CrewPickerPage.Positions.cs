/*
 * Holds the crew picker's starting-position rules and its per-member row model. Static sets name
 * the single-occupant positions, the required positions and one paired entry. PositionOrDash turns
 * a blank position into a dash, and StartingPositionRank turns a position into a sort key that
 * places dashes last.
 */
using System.ComponentModel;
using Microsoft.Maui;

namespace SyneVan;

public partial class CrewPickerPage : ContentPage
{
   private static readonly HashSet<string> SingletonStartPositions = new(StringComparer.OrdinalIgnoreCase)
        {
            "Helm","Navigator","Tactician","Main Trim","Pit","Mast"
        };

    /// <summary>
    /// The required list is the six singletons followed by Jib Trim and Bow, eight entries in all;
    /// the singletons' order follows HashSet enumeration.
    /// </summary>
    private static readonly string[] RequiredStartPositions = SingletonStartPositions
        .Concat(["Jib Trim", "Bow"])
        .ToArray();


    private static readonly (string A, string B)[] EitherOrStartPositions =
    [
        ("Navigator", "Tactician")
    ];

    public class RaceCrewViewModel : INotifyPropertyChanged
    {
        private CrewMember _member = new CrewMember();

        public CrewMember Member
        {
            get => _member;
            // Assigning a member resets InWatchActedOn to that member's InWatch value.
            set
            {
                _member = value;
                InWatchActedOn = value.InWatch;
            }
        }

        public bool InWatchActedOn { get; set; }

        public bool IsSick { get; set; }

        public Microsoft.Maui.Graphics.Color IdDocsBackground =>
            Member.IsIdDocsComplete
                ? Microsoft.Maui.Graphics.Color.FromArgb("#A5DDB0") // Brass3 green
                : Microsoft.Maui.Graphics.Color.FromArgb("#F2A5A5"); // Red3 red

        /// <summary>
        /// A new brush is built on every read.
        /// </summary>
        public Brush IdDocsBackgroundBrush => new SolidColorBrush(IdDocsBackground);

        public Microsoft.Maui.Graphics.Color IdDocsTextColor => Microsoft.Maui.Graphics.Color.FromArgb("#06202E");

        public string Initials => IconDecor.InitialsOf(Member.DisplayName);

        public bool CanEdit => !CrewReadOnly.IsReadOnly;

        public event PropertyChangedEventHandler? PropertyChanged;
    }

    /// <summary>
    /// "—" ranks int.MaxValue and a name absent from CrewStartPositions.All ranks int.MaxValue - 1,
    /// so unknown positions sort just before dashes; a listed name ranks by its index, for example
    /// 0 for the first entry.
    /// </summary>
    internal static int StartingPositionRank(string pos) =>
        pos == "—"
            ? int.MaxValue
            : CrewStartPositions.All.IndexOf(pos) is var i && i < 0
                ? int.MaxValue - 1
                : i;

    internal static string PositionOrDash(CrewMember c) =>
        string.IsNullOrWhiteSpace(c.StartingPosition) ? "—" : c.StartingPosition;
}
