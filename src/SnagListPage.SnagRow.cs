/*
 * Wraps a snag item as a list row for the page's template, computing the actor's edit, toggle and
 * reorder rights once in the constructor. Display properties read through to the item on each
 * access, while the rights and the editing flag are fixed for the row's lifetime.
 */
using System.ComponentModel;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Controls.Shapes;

namespace SyneVan;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class SnagListPage : ContentPage
{
    /// <summary>Row da lista. A cascade di autorizzazione è calcolata qui, UNA volta,
    /// così il DataTemplate resta dichiarativo (zero when::su ogni render).</summary>
    private class SnagRow : INotifyPropertyChanged, IRowMode
    {
        private readonly SnagItem item;

        public SnagRow(SnagItem item, bool isEditing, ChecklistActor actor)
        {
            this.item      = item;
            CanEdit        = ChecklistRights.MayEdit(item, actor);
            // An open item can always be marked done, but a finished one can be reopened only if
            // the actor may undo the finish.
            CanToggle      = !item.IsDone || ChecklistRights.MayUndoFinish(item, actor);
            CanReorder     = ChecklistRights.MayReorder(actor);
            IsEditing      = isEditing;
            // Edits go into these settable copies, so the item's own description is left
            // untouched.
            EditDescription = item.Description;
            // Maps priority to an index with High first: High gives 0, Low gives 2, and any other
            // priority gives 1.
            EditPriorityIndex = item.Priority == SnagPriority.Low ? 2
                              : item.Priority == SnagPriority.High ? 0 : 1;
        }

        public Guid Id => item.Id;
        public string Description => item.Description;
        public string PriorityLabel => item.PriorityLabel;
        public Color PriorityColor => item.PriorityColor;
        public string ToggleLabel => item.ToggleLabel;
        /// <summary>
        /// A done item shows a rotate icon for reopening, and an open item shows a check icon.
        /// </summary>
        public MenuIcon ToggleIcon => item.IsDone ? MenuIcon.Rotate : MenuIcon.Check;
        public TextDecorations DescriptionDecorations => item.DescriptionDecorations;
        public double RowOpacity => item.RowOpacity;

        public bool CanEdit { get; }
        public bool CanToggle { get; }
        public bool CanReorder { get; }
        public string AddedByText => item.AddedByText;
        public string DoneByText => item.DoneByText;
        /// <summary>
        /// An empty attribution text hides its line.
        /// </summary>
        public bool HasAddedBy => AddedByText.Length > 0;
        public bool HasDoneBy => DoneByText.Length > 0;

        public bool IsEditing { get; }
        public bool IsViewMode => !IsEditing;
        /// <summary>
        /// Rows on this page never enter assigning mode.
        /// </summary>
        public bool IsAssigning => false;

        public string EditDescription { get; set; }
        public int EditPriorityIndex { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
