/*
 * Holds the two nested row models behind the race jobs page. RaceJobRow wraps a RaceJob: its text,
 * completion, opacity and added/done captions read through to the job live. Its permissions,
 * assignment colours and move/edit highlight are fixed when the row is built, so a row must be
 * rebuilt to show a change in them. CrewAssignOption keeps one crew member's checkbox state and
 * raises PropertyChanged only when that state really changes, so a bound checkbox updates in place
 * without rebuilding the list.
 */
using Microsoft.Maui.Controls;

namespace SyneVan;

public partial class RaceJobsPage : ContentPage
{
    // ─── Row view-model (also carries the edit/move visual state) ─────────────
    private class RaceJobRow : IRowMode
    {
        private readonly RaceJob job;
        public Guid Id => job.Id;
        public string Text => job.Text;
        /// <summary>
        /// The setter writes straight into the wrapped job, so ticking the row changes the shared
        /// RaceJob itself, while BuiltDone keeps the value seen when the row was built.
        /// </summary>
        public bool IsDone { get => job.IsDone; set => job.IsDone = value; }
        // Completion at build time.
        public bool BuiltDone { get; }
        public string GroupTitle { get; set; } = ""; public bool HasGroupTitle => GroupTitle.Length > 0;
        public bool IsRecurring => job.Recurring;
        public string ToggleLabel => job.ToggleLabel;
        public TextDecorations TextDecorationsValue => job.TextDecorationsValue;
        public double RowOpacity => job.RowOpacity;
        public bool HasAssigned { get; }
        public Thickness GroupGap { get; set; } = new(0);
        public bool CanEdit { get; }
        public bool CanAssignAndEdit => CanAssign && CanEdit;
        public bool CanTick { get; }
        public bool CanReorder { get; }
        public string AddedByText => job.AddedByText;
        public string DoneByText => job.DoneByText;
        public bool HasAddedBy => AddedByText.Length > 0;
        public bool HasDoneBy => DoneByText.Length > 0;
        public Color AssignButtonBg { get; }
        /// <summary>
        /// Each read creates a new brush from the colour fixed in the constructor.
        /// </summary>
        public Brush AssignButtonBrush => new SolidColorBrush(AssignButtonBg);
        public Color AssignButtonTextColor { get; }
        public bool CanAssign { get; }
        public bool IsEditing => false;       // edit is an overlay now, not per-row
        public bool IsBeingEdited { get; }    // this row's text is loaded into the pencil editor
        public bool IsAssigning => false;     // assign is an overlay now, not per-row
        public bool IsMoving { get; }                       // this row is the one being moved
        public string MoveButtonText => IsMoving ? "Moving…" : "Move";
        public Color MoveButtonBg { get; }
        public Brush MoveButtonBrush => new SolidColorBrush(MoveButtonBg);
        public Color RowHighlightBg { get; }   // tint behind move / edit targets

        public RaceJobRow(RaceJob job, bool isBeingEdited, bool isMoving, bool canAssign,
                          List<CrewMember> raceCrew, Dictionary<Guid, string> names, ChecklistActor? actor)
        {
            this.job = job;
            // A null actor passes the "is not { }" test, so with no actor every right is granted;
            // otherwise ChecklistRights decides.
            CanEdit = actor is not { } a || ChecklistRights.MayEdit(job, a);
            // An unfinished job can always be ticked; only un-ticking a finished job is checked,
            // through MayUndoFinish.
            CanTick = !job.IsDone || actor is not { } b || ChecklistRights.MayUndoFinish(job, b);
            CanReorder = actor is not { } c || ChecklistRights.MayReorder(c);
            BuiltDone = job.IsDone;
            CanAssign = canAssign;
            IsBeingEdited = isBeingEdited;
            IsMoving = isMoving;
            // The moving row gets a semi-transparent teal over the surface colour; the edit target
            // shares only the fainter row tint below.
            MoveButtonBg = isMoving
                ? Color.FromRgba(23, 190, 176, 102) // teal highlight on top of the muted surface
                : (Color)Application.Current!.Resources["BrandSurface"];
            // Tint the whole row (not just the button) for the move and edit targets.
            RowHighlightBg = (isMoving || isBeingEdited)
                ? Color.FromRgba(23, 190, 176, 34)
                : Colors.Transparent;
            // The assign button counts as assigned only if the names text built from the job's
            // crew ids, the race crew and the name map is non-empty.
            HasAssigned = AssignedNamesText(job.AssignedCrewIds, raceCrew, names).Length > 0;
            AssignButtonBg = HasAssigned ? Color.FromArgb("#A5DDB0") : (Color)Application.Current!.Resources["BrandSurface"];
            AssignButtonTextColor = HasAssigned ? Color.FromArgb("#06202E") : (Color)Application.Current!.Resources["BrandOffWhite"];
        }
    }

    // ─── Crew-assign option (checkbox state live-updated in place) ────────────
    private class CrewAssignOption : System.ComponentModel.INotifyPropertyChanged
    {
        bool _isSelected;
        public Guid Id { get; }
        public string Name { get; }
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // Skipping equal values keeps the event from firing when a binding writes back the
                // value it just read.
                if (_isSelected == value) return;
                _isSelected = value;
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsSelected)));
            }
        }
        public CrewAssignOption(Guid id, string name, bool isSelected)
        { Id = id; Name = name; _isSelected = isSelected; }
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    }
}
