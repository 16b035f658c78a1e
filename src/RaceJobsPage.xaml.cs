/*
 * Runs the interactive side of a jobs page: an inline editor for each job template, loading and
 * unloading a template's texts onto the job list, and adding, ticking, reordering, editing and
 * deleting jobs. Most handlers follow the same sequence: change the in-memory `jobs` or
 * `templates` list, save with SaveJobs or SaveTemplates, then redraw with Rebuild or
 * RebuildTemplates. The handlers share state through fields. movingJobId holds a pending move,
 * editingJobId and editReturnY hold the open edit card, and expandedTemplateId holds the one
 * expanded template. The `building` flag stops checkbox handlers from reacting while the list is
 * redrawn. MayDelete, MayEdit, MayUndoTick and MayReorder decide whether the current user may
 * change a job.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace SyneVan;

public partial class RaceJobsPage : ContentPage
{
    /// <summary>
    /// Builds one row per template text, each with its own remove button, then an add row, then
    /// Rename and Delete buttons. The add entry is stored in the templateAddJobEntry field, so each
    /// call replaces the previous one. OnAddTemplateJobClicked reads only the entry from the most
    /// recently built editor, which fits with only one template being expanded at a time.
    /// </summary>
    View BuildTemplateEditor(JobTemplate t)
    {
        var editor = new VerticalStackLayout { Spacing = 6 };

        foreach (var text in t.JobTexts)
        {
            var row = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = GridLength.Star },
                    new ColumnDefinition { Width = GridLength.Auto },
                },
                ColumnSpacing = 6,
            };
            row.Add(new Label
            {
                Text = text,
                VerticalOptions = LayoutOptions.Center,
                LineBreakMode = LineBreakMode.WordWrap,
            }, 0, 0);

            var remove = new Button
            {
                Text = "✕",
                Padding = 0,
                WidthRequest = 30,
                HeightRequest = 30,
                MinimumHeightRequest = 30,
            };
            HubStatusCard.ApplyStyle(remove, "DangerButton");
            var capturedText = text;
            // Removal is by text value, not by position, so if the template holds the same text
            // twice, one matching entry is removed and it may not be the one in this row.
            remove.Clicked += (_, _) => OnDeleteTemplateJobClicked(t, capturedText);
            row.Add(remove, 1, 0);

            editor.Children.Add(row);
        }

        // The placeholder wording switches between items and jobs depending on whether the list is
        // personal.
        templateAddJobEntry = new Entry
        {
            Placeholder = "Add " + (personal ? "an item" : "a job") + " to this template",
        };
        var addRow = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = GridLength.Auto },
            },
            ColumnSpacing = 6,
        };
        addRow.Add(templateAddJobEntry, 0, 0);
        var add = new Button { Text = "Add" };
        add.Clicked += (_, _) => OnAddTemplateJobClicked(t);
        addRow.Add(add, 1, 0);
        editor.Children.Add(addRow);

        var rename = new Button { Text = "Rename" };
        HubStatusCard.ApplyStyle(rename, "SecondaryButton");
        rename.Clicked += (_, _) => OnRenameTemplateClicked(t);

        var delete = new Button { Text = "Delete template" };
        HubStatusCard.ApplyStyle(delete, "DangerButton");
        delete.Clicked += (_, _) => OnDeleteTemplateClicked(t);

        editor.Children.Add(new HorizontalStackLayout
        {
            Spacing = 8,
            Children = { rename, delete },
        });

        return editor;
    }

    void OnToggleTemplateExpandClicked(Guid id)
    {
        // Clicking the expanded template collapses it, and clicking any other template expands
        // that one instead, so at most one editor is open.
        expandedTemplateId = expandedTemplateId == id ? null : id;
        RebuildTemplates();
    }

    async void OnLoadTemplateClicked(JobTemplate t)
    {
        try
        {
            // The same button loads or unloads, depending on whether the template's texts are
            // already on the visible list.
            if (IsTemplateLoaded(t))
            {
                await UnloadTemplateAsync(t);
                return;
            }

            // Each text is added as a new recurring job as it stands, with no check for jobs that
            // already have the same text.
            foreach (var text in t.JobTexts)
                jobs.Add(new RaceJob { Text = text, Recurring = true });

            SaveJobs();
            Rebuild(false);
        }
        catch (Exception ex)
        {
            // This is an async void event handler, so exceptions are logged here rather than
            // escaping to the UI thread.
            CrashLog.Record("Jobs: load/unload template", ex);
        }
    }

    async Task UnloadTemplateAsync(JobTemplate t)
    {
        var confirmed = await Dialogs.ShowAlert(this, "Unload \"" + t.Name + "\"?",
            $"This takes the {NounCount(t.JobTexts.Count)} from \"{t.Name}\" off your {(personal ? "list" : "checklist")}, "
            + "including any you have ticked or given to someone. Anything you added yourself is not touched, and the template stays so you can load it again.",
            "Unload", "Cancel");
        if (!confirmed)
            return;

        var kept = 0;
        foreach (var text in t.JobTexts)
        {
            // For each template text, the first visible job whose trimmed text matches
            // case-insensitively is taken. For example, a template text " check oil " matches a
            // job "Check Oil". Hidden jobs are never removed.
            var key = (text ?? "").Trim();
            var job = jobs.FirstOrDefault(j => !j.Hidden
                && string.Equals((j.Text ?? "").Trim(), key, StringComparison.OrdinalIgnoreCase));
            if (job == null)
                continue;

            // Jobs the user may not delete stay on the list and are counted, so the user can be
            // told afterwards.
            if (MayDelete(job))
                jobs.Remove(job);
            else
                kept++;
        }

        SaveJobs();
        Rebuild(false);

        // The follow-up dialog appears only when something was kept. The wording adapts to the
        // count, for example kept = 1 gives "was … it." and kept = 2 gives "were … them.".
        if (kept > 0)
        {
            await Dialogs.ShowAlert(this, "Unload \"" + t.Name + "\"",
                NounCount(kept) + " from it " + (kept == 1 ? "was" : "were")
                + " added by somebody else, so only they, the owner or an admin can remove "
                + (kept == 1 ? "it." : "them."),
                "OK");
        }
    }

    /// <summary>
    /// Passes only the texts of non-hidden jobs, so this check and the unload matching both ignore
    /// hidden jobs.
    /// </summary>
    bool IsTemplateLoaded(JobTemplate t) =>
        t.IsLoadedOnto(jobs.Where(j => !j.Hidden).Select(j => j.Text));

    void ShowLoadState(Button button, JobTemplate t)
    {
        var loaded = IsTemplateLoaded(t);
        button.Text = loaded ? "Unload" : "Load";
        // Resets InputTransparent so the button always accepts taps again after a refresh.
        button.InputTransparent = false;

        if (loaded)
        {
            // Both BackgroundColor and the Background brush are set to the same fill so the loaded
            // highlight shows whichever property the style uses.
            var fill = Color.FromArgb("#A5DDB0");
            button.BackgroundColor = fill;
            button.Background = new SolidColorBrush(fill);
            button.TextColor = Color.FromArgb("#06202E");
            return;
        }

        // Clearing the values puts the button back on its style defaults, which undoes the
        // highlight when a template goes from loaded to unloaded.
        button.ClearValue(VisualElement.BackgroundColorProperty);
        button.ClearValue(VisualElement.BackgroundProperty);
        button.ClearValue(Button.TextColorProperty);
    }

    void RefreshTemplateLoadStates()
    {
        // Only templates with a registered load button are refreshed, and the others are skipped
        // silently.
        foreach (var template in templates)
        {
            if (templateLoadButtons.TryGetValue(template.Id, out var button))
                ShowLoadState(button, template);
        }
    }

    void OnAddTemplateJobClicked(JobTemplate t)
    {
        // A blank or missing entry adds nothing.
        var text = (templateAddJobEntry?.Text ?? "").Trim();
        if (text.Length == 0)
            return;

        // The template is looked up again by Id in the current list, so a template deleted since
        // its editor was built is ignored.
        var template = templates.FirstOrDefault(x => x.Id == t.Id);
        if (template == null)
            return;

        template.JobTexts.Add(AutoCapitalize.CapitalizeSentence(text));
        SaveTemplates();
        RebuildTemplates();
    }

    void OnDeleteTemplateJobClicked(JobTemplate t, string text)
    {
        var template = templates.FirstOrDefault(x => x.Id == t.Id);
        if (template == null)
            return;

        // The change goes to the stored template object from the current list, not to the instance
        // the editor captured.
        template.JobTexts.Remove(text);
        SaveTemplates();
        RebuildTemplates();
    }

    async void OnRenameTemplateClicked(JobTemplate t)
    {
        var name = await Dialogs.ShowPrompt(this, "Rename template", "", "OK", "Cancel", null, 60, null, t.Name);
        // A cancelled prompt or a blank name leaves the template unchanged.
        if (string.IsNullOrWhiteSpace(name))
            return;

        var template = templates.FirstOrDefault(x => x.Id == t.Id);
        if (template == null)
            return;

        template.Name = AutoCapitalize.CapitalizeSentence(name.Trim());
        SaveTemplates();
        RebuildTemplates();
    }

    async void OnDeleteTemplateClicked(JobTemplate t)
    {
        var confirmed = await Dialogs.ShowAlert(this, "Delete template?",
            $"Remove the \"{t.Name}\" template? This won't touch anything already on your {(personal ? "list" : "checklist")}.",
            "Delete", "Cancel");
        if (!confirmed)
            return;

        // If the deleted template was expanded, expandedTemplateId is cleared so it doesn't point
        // at a template that no longer exists. Jobs loaded from the template stay on the list.
        templates.RemoveAll(x => x.Id == t.Id);
        if (expandedTemplateId == t.Id)
            expandedTemplateId = null;

        SaveTemplates();
        RebuildTemplates();
    }

    void OnShowAddTemplateClicked(object sender, EventArgs e)
    {
        // The name entry is cleared each time the card opens so no earlier text carries over.
        NewTemplateNameEntry.Text = "";
        SetAddTemplateOpen(true);
    }

    void OnCancelAddTemplateClicked(object sender, EventArgs e)
    {
        NewTemplateNameEntry.Text = "";
        SetAddTemplateOpen(false);
    }

    void SetAddTemplateOpen(bool open)
    {
        // The add card and its open button are always shown opposite to each other.
        AddTemplateCard.IsVisible = open;
        AddTemplateButton.IsVisible = !open;
    }

    void OnAddTemplateClicked(object sender, EventArgs e)
    {
        var name = (NewTemplateNameEntry.Text ?? "").Trim();
        if (name.Length == 0)
            return;

        var template = new JobTemplate { Name = AutoCapitalize.CapitalizeSentence(name) };
        templates.Add(template);
        SaveTemplates();

        // The new template is expanded straight away so its job editor is ready for its first
        // texts.
        expandedTemplateId = template.Id;
        NewTemplateNameEntry.Text = "";
        SetAddTemplateOpen(false);
        RebuildTemplates();
    }

    void OnAddClicked(object sender, EventArgs e)
    {
        var text = NewJobEntry.Text?.Trim();
        // A null entry gives a null text, which this check also rejects.
        if (string.IsNullOrWhiteSpace(text))
            return;

        jobs.Add(new RaceJob
        {
            Text = AutoCapitalize.CapitalizeSentence(text),
            Recurring = NewRecurringCheck.IsChecked,
        });
        SaveJobs();
        ClearNewJobFields();
        SetAddFormOpen(false);
        Rebuild(false);
    }

    void SetAddFormOpen(bool open)
    {
        AddJobCard.IsVisible = open;
        AddJobButton.IsVisible = !open;
    }

    void OnShowAddFormClicked(object sender, EventArgs e)
    {
        SetAddFormOpen(true);
    }

    void OnCancelAddClicked(object sender, EventArgs e)
    {
        ClearNewJobFields();
        SetAddFormOpen(false);
    }

    void ClearNewJobFields()
    {
        NewJobEntry.Text = "";
        // The form goes back to its defaults, with Recurring checked.
        NewRecurringCheck.IsChecked = true;
    }

    void OnToggleChanged(object sender, CheckedChangedEventArgs e)
    {
        // Checkbox changes raised while the list is being rebuilt are ignored.
        if (building)
            return;

        if ((sender as CheckBox)?.BindingContext is not RaceJobRow row)
            return;

        // If the value matches the state the row was built with, nothing has really changed.
        if (e.Value == row.BuiltDone)
            return;

        var job = jobs.FirstOrDefault(j => j.Id == row.Id);
        // This reads the job's IsDone as already changed by the checkbox. A job now not done whose
        // row was built done is an untick, and it is allowed only when MayUndoTick agrees.
        if (job != null && !job.IsDone && row.BuiltDone && !MayUndoTick(job))
        {
            // Only the ticker, the owner or an admin may untick; put the tick back.
            job.IsDone = true;
            Rebuild(false);
            return;
        }

        // Any other tick or untick is accepted as it stands and saved.
        SaveJobs();
        Rebuild(false);
    }

    void OnOnlyMineChanged(object sender, CheckedChangedEventArgs e)
    {
        if (building)
            return;

        onlyMineFilter = e.Value;
        Rebuild(false);
    }

    void OnMoveClicked(object sender, EventArgs e)
    {
        if ((sender as Button)?.BindingContext is not RaceJobRow row)
            return;

        if (!MayReorder)
            return;

        // Moving takes two steps. The first move click marks a job and a second click on the same
        // job cancels. A move click on another row, or a tap on another row, finishes the move.
        if (movingJobId == row.Id)
        {
            movingJobId = null;
            Rebuild(false);
            return;
        }

        if (!movingJobId.HasValue)
        {
            movingJobId = row.Id;
            Rebuild(false);
            return;
        }

        CompleteMove(row.Id);
    }

    void OnRowTapped(object sender, EventArgs e)
    {
        if (!movingJobId.HasValue)
            return;

        if ((sender as Grid)?.BindingContext is not RaceJobRow row)
            return;

        // Tapping the row that is being moved does nothing, and move mode stays on.
        if (row.Id == movingJobId)
            return;

        CompleteMove(row.Id);
    }

    void CompleteMove(Guid targetId)
    {
        var moving = movingJobId is Guid id ? jobs.FirstOrDefault(j => j.Id == id) : null;
        var target = jobs.FirstOrDefault(j => j.Id == targetId);
        // Move mode is cleared before the checks, so any rejected move also leaves move mode.
        movingJobId = null;

        if (moving == null || target == null)
        {
            Rebuild(false);
            return;
        }

        // A job only moves within its own group: same done state and same assignees.
        if (moving.IsDone != target.IsDone)
        {
            Rebuild(false);
            return;
        }

        // Assignees are compared by their display text without regard to case, so jobs with the
        // same set of names count as the same group.
        var names = CrewNames.Disambiguate(raceCrew);
        var movingAssignees = AssignedNamesText(moving.AssignedCrewIds, raceCrew, names);
        var targetAssignees = AssignedNamesText(target.AssignedCrewIds, raceCrew, names);
        if (!string.Equals(movingAssignees, targetAssignees, StringComparison.OrdinalIgnoreCase))
        {
            Rebuild(false);
            return;
        }

        jobs.Remove(moving);
        // The index is taken after the removal, so the moved job always lands directly below the
        // target. For example, moving A onto C in [A,B,C] gives [B,C,A], and moving C onto A in
        // [A,B,C] gives [A,C,B].
        jobs.Insert(jobs.IndexOf(target) + 1, moving);
        SaveJobs();
        Rebuild(false);
    }

    async void OnDeleteClicked(object sender, EventArgs e)
    {
        try
        {
            // Deletion works only while an edit card is open, and it acts on the job being edited.
            if (editingJobId is not Guid id)
                return;

            var job = jobs.FirstOrDefault(j => j.Id == id);
            // If the job has disappeared, the card is closed and nothing else happens.
            if (job == null)
            {
                CloseEditCard();
                return;
            }

            if (!MayDelete(job))
            {
                await Dialogs.ShowAlert(this, "Delete " + Noun, NotYoursRefusal(job), "OK");
                CloseEditCard();
                return;
            }

            if (!await Dialogs.ShowAlert(this, "Delete " + Noun + "?", "Remove \"" + job.Text + "\"?", "Delete", "Cancel"))
                return;

            jobs.RemoveAll(j => j.Id == id);
            // A pending move of the deleted job is cancelled.
            if (movingJobId == id)
                movingJobId = null;

            SaveJobs();
            // CloseEditCard redraws the list and restores the scroll position.
            CloseEditCard();
        }
        catch (Exception ex)
        {
            CrashLog.Record("Pre-race jobs delete", ex);
        }
    }

    void OnEditClicked(object sender, EventArgs e)
    {
        try
        {
            if ((sender as Button)?.BindingContext is not RaceJobRow row)
                return;

            var job = jobs.FirstOrDefault(j => j.Id == row.Id);
            if (job == null || !MayEdit(job))
                return;

            // The scroll position is saved only when no edit is already open, so moving from one
            // edit to another keeps the first return point.
            if (!editingJobId.HasValue)
                editReturnY = PageScroll.ScrollY;

            editingJobId = job.Id;
            if (movingJobId == job.Id)
                movingJobId = null;

            EditJobEntry.Text = job.Text;
            EditRecurringCheck.IsChecked = job.Recurring;
            EditAllCrewCheck.IsChecked = false;

            var names = CrewNames.Disambiguate(raceCrew);
            // Personal lists get no crew choices. Otherwise each crew member is shown by a
            // disambiguated name, falling back to their own name, and is preselected if already
            // assigned.
            editCrewOptions = personal
                ? new List<CrewAssignOption>()
                : raceCrew.Select(c => new CrewAssignOption(
                        c.Id,
                        names.TryGetValue(c.Id, out var name) ? name : c.Name,
                        job.AssignedCrewIds.Contains(c.Id)))
                    .ToList();
            BindableLayout.SetItemsSource(EditCrewFlex, editCrewOptions);

            EditAssignBlock.IsVisible = !personal;
            EditJobCard.IsVisible = true;
            Rebuild(false);
            // This runs in the background and is not awaited. It waits for the layout to settle
            // and then scrolls the card into view.
            _ = RevealEditCardAsync();
        }
        catch (Exception ex)
        {
            CrashLog.Record("Pre-race jobs edit", ex);
        }
    }

    void OnCancelEditClicked(object sender, EventArgs e)
    {
        try
        {
            CloseEditCard();
        }
        catch (Exception ex)
        {
            CrashLog.Record("Pre-race jobs cancel edit", ex);
        }
    }

    void DropEditCard()
    {
        editingJobId = null;
        editReturnY = null;
        EditJobCard.IsVisible = false;
        EditJobEntry.Text = "";
        BindableLayout.SetItemsSource(EditCrewFlex, null);
        editCrewOptions = new List<CrewAssignOption>();
    }

    void CloseEditCard()
    {
        // The saved position is read before DropEditCard clears it.
        var returnY = editReturnY;
        DropEditCard();
        // A null position compares as false, so Rebuild receives true only when a position above
        // 0.5 was saved. For example, 120 gives true, while 0 or null gives false.
        Rebuild(returnY > 0.5);
        if (returnY is double y)
            _ = ScrollBackAsync(y);
    }

    async Task RevealEditCardAsync()
    {
        try
        {
            await Task.Delay(ScrollSettleMilliseconds);
            // The card may have closed during the delay, and in that case it is not scrolled to.
            if (!EditJobCard.IsVisible)
                return;

            await PageScroll.ScrollToAsync(EditJobCard, ScrollToPosition.Start, false);
        }
        catch (Exception ex)
        {
            CrashLog.Record("Pre-race jobs edit card scroll", ex);
        }
    }

    async Task ScrollBackAsync(double y)
    {
        try
        {
            await Task.Delay(ScrollSettleMilliseconds);
            await PageScroll.ScrollToAsync(0, y, false);
        }
        catch (Exception ex)
        {
            CrashLog.Record("Pre-race jobs scroll back", ex);
        }
    }

    async void OnSaveEditClicked(object sender, EventArgs e)
    {
        try
        {
            if (editingJobId is not Guid id)
                return;

            var text = (EditJobEntry.Text ?? "").Trim();
            if (string.IsNullOrWhiteSpace(text))
            {
                await Dialogs.ShowAlert(this, "Edit " + Noun, "Describe the " + Noun + " first.", "OK");
                return;
            }

            var job = jobs.FirstOrDefault(j => j.Id == id);
            // A job deleted in the meantime is not saved, and the card just closes.
            if (job != null && !MayEdit(job))
            {
                await Dialogs.ShowAlert(this, "Edit " + Noun, NotYoursRefusal(job), "OK");
                CloseEditCard();
                return;
            }

            if (job != null)
            {
                job.Text = AutoCapitalize.CapitalizeSentence(text);
                job.Recurring = EditRecurringCheck.IsChecked;
                // Crew assignments change only on shared lists, so personal jobs keep whatever
                // they had.
                if (!personal)
                    job.AssignedCrewIds = editCrewOptions.Where(o => o.IsSelected).Select(o => o.Id).ToList();
                SaveJobs();
            }

            CloseEditCard();
        }
        catch (Exception ex)
        {
            CrashLog.Record("Pre-race jobs save edit", ex);
        }
    }

    async void OnClearAllClicked(object sender, EventArgs e)
    {
        if (jobs.Count == 0)
            return;

        // On shared lists only an admin may clear everything.
        if (!personal && !actor.IsAdmin)
            return;

        var confirmed = await Dialogs.ShowAlert(this, "Clear all " + Noun + "s?",
            $"Remove all {NounCount(jobs.Count)} from this {(personal ? "list" : "checklist")}? This can't be undone.",
            "Clear all", "Cancel");
        if (!confirmed)
            return;

        jobs.Clear();
        // DropEditCard is used instead of CloseEditCard because Rebuild follows here and no scroll
        // position needs restoring. The pending move is dropped because its job no longer exists.
        DropEditCard();
        movingJobId = null;
        SaveJobs();
        Rebuild(false);
    }
}
