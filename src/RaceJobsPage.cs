using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;

namespace SyneVan;

/// <summary>
/// The "Before the race" checklist: a pre-race job list with the same add / tick / delete flow
/// as the passage checklist. A job is a job to tick off.
///
/// A job left recurring is a standing order which comes round each race. For that, "Start
/// again" clears every tick and brings back anything hidden.
/// </summary>
public partial class RaceJobsPage : ContentPage
{
    /// <summary>
    /// True when this is the personal preparation list rather than the shared race checklist.
    /// It shares the screen and ticking behaviour, but uses its own saved jobs and its own word
    /// ("item" where a race list says "job").
    /// </summary>
    private readonly bool personal;

    /// <summary>
    /// Who you are in the race state right now. This decides which toolbar buttons offer
    /// each tick. In the personal preparation list nothing is another person's and every
    /// button stays.
    /// </summary>
    private ChecklistActor actor;

    /// <summary>Whether the tick buttons may change this job.</summary>
    private bool MayEdit(RaceJob job) =>
        personal || ChecklistRights.MayEdit(job, actor);

    /// <summary>Whether the Delete button may show.</summary>
    private bool MayDelete(RaceJob job) =>
        personal || ChecklistRights.MayDelete(job, actor);

    /// <summary>Whether the Undo button for a done job may show.</summary>
    private bool MayUndoTick(RaceJob job) =>
        personal || ChecklistRights.MayUndoFinish(job, actor);

    /// <summary>
    /// Whether the move mode is offered at all. The personal preparation list always keeps it.
    /// </summary>
    private bool MayReorder => personal || ChecklistRights.MayReorder(actor);

    private bool building;
    private List<RaceJob> jobs = new();
    private List<CrewMember> raceCrew = new();

    /// <summary>
    /// The rows last shown, the waiting ones first and then the assigned ones, in the order
    /// they are drawn.
    /// </summary>
    private List<RaceJobRow> currentRows = new();

    /// <summary>The saved templates, each rebuilt into a row on the template card.</summary>
    private List<JobTemplate> templates = new();

    /// <summary>The Load button of each template row, by template.</summary>
    private readonly Dictionary<Guid, Button> templateLoadButtons = new();

    /// <summary>The template whose editor is open under its row, or null.</summary>
    private Guid? expandedTemplateId;

    /// <summary>Whether the templates card is open.</summary>
    private bool templatesOpen;

    /// <summary>The entry for adding a job to the open template.</summary>
    private Entry templateAddJobEntry;

    /// <summary>The crew choices on the edit card.</summary>
    private List<CrewAssignOption> editCrewOptions = new();

    /// <summary>
    /// The job which is open for editing (its own small card), or null. Only one is open at a
    /// time — starting another edit puts the first back.
    /// </summary>
    private Guid? editingJobId;

    /// <summary>The job being moved, or null.</summary>
    private Guid? movingJobId;

    /// <summary>
    /// The vertical pixel the EDIT card was opened at, so putting the edit down can return the
    /// screen to it rather than jump. Null when there is no such return to make.
    /// </summary>
    private double? editReturnY;

    /// <summary>How long the screen is given to stop scrolling before it is put back.</summary>
    private const int ScrollSettleMilliseconds = 150;

    private const double GroupGapTop = 4;

    /// <summary>Only rows on behalf of this crew, while the filter is on and it is one of ours.</summary>
    private bool onlyMineFilter;

    /// <summary>Whether the hidden-jobs drawer is open, so toggling refreshes it in place.</summary>
    private bool hiddenJobsOpen;

    // The waiting and the assigned rows, each drawn by its own list.
    readonly ProgressiveList<RaceJobRow> jobList;
    readonly ProgressiveList<RaceJobRow> assignedJobList;

    public RaceJobsPage() : this(false)
    {
    }

    internal RaceJobsPage(bool personal)
    {
        this.personal = personal;
        InitializeComponent();
        jobList = new ProgressiveList<RaceJobRow>(JobsList, null);
        assignedJobList = new ProgressiveList<RaceJobRow>(AssignedJobsList, null);
        FloatingAdd.Attach(this, AddJobButton, AddJobCard);
        IconDecor.Decorate(AddJobConfirmButton, MenuIcon.Plus, null, 16);
        IconDecor.Decorate(ShareButton, MenuIcon.Share, "BrandOffWhite", 16);

        if (personal)
        {
            ApplyPersonalWording();
        }
    }

    /// <summary>Swap the race words for the personal preparation ones.</summary>
    private void ApplyPersonalWording()
    {
        Title = "Preparation";
        TitleBar.PageTitle = "Preparation";
        AddJobButton.Text = "+ Add an item";
        AddJobHeader.Text = "ADD AN ITEM";
        NewJobEntry.Placeholder = "e.g. head torch";
        RecurringCaption.Text = "Recurring — keep it on your list each time you press Start again (untick for a one-off that drops off once it's done)";
        AddJobConfirmButton.Text = "Add item";
        EditJobHeader.Text = "EDIT ITEM";
        EditRecurringCaption.Text = RecurringCaption.Text;
        TemplatesIntroLabel.Text = "Load a ready-made list onto yours below. Load more than one if you like — nothing already on your list is touched, and a template that is already on your list shows Unload, which takes it off again.";
        HiddenJobsHeader.Text = "HIDDEN ITEMS";
    }

    /// <summary>The word for one job here.</summary>
    private string Noun => personal ? "item" : "job";

    /// <summary>
    /// For example, 1 gives "1 job" and 3 gives "3 jobs"; 0 takes the plural, "0 items".
    /// </summary>
    private string NounCount(int n) => $"{n} {Noun}{(n == 1 ? "" : "s")}";

    private void SaveJobs()
    {
        if (personal) FileManager.SavePreparation(jobs);
        else FileManager.SaveRaceJobs(jobs);
    }

    /// <summary>Put the template list back to disk after an edit.</summary>
    private void SaveTemplates()
    {
        if (personal) FileManager.SavePreparationTemplates(templates);
        else FileManager.SaveJobTemplates(templates);
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Both lists are reloaded on every appearance, so edits made on another screen show here.
        jobs = personal ? FileManager.LoadPreparation() : FileManager.LoadRaceJobs();
        // The personal list has no crew, so names and assignments there are always empty.
        raceCrew = personal ? new() : FileManager.LoadRaceCrew();
        // The personal preparation list keeps its own templates.
        templates = personal ? FileManager.LoadPreparationTemplates() : FileManager.LoadJobTemplates();

        // The open card belonged to the last screen visit — if that job has since gone,
        // put the card away so it cannot edit something already removed.
        if (editingJobId is { } open && jobs.All((j) => j.Id != open)) DropEditCard();

        Rebuild();
        RebuildTemplates();

        // The race list can change from elsewhere while it is open — a sync or an applied
        // boat state — so follow those. The preparation list is only ever yours.
        if (!personal)
        {
            // Each appearance adds the handler again, so the matching removal on disappearing is
            // what keeps one subscription per visit rather than a growing pile.
            ChecklistSync.Changed += OnListChangedElsewhere;
            BoatStateExport.Applied += OnListChangedElsewhere;
        }
    }

    protected override void OnDisappearing()
    {
        // Unsubscribing is done whether or not the page is personal; removing a handler that was
        // never added does nothing, so both kinds of page can share this.
        ChecklistSync.Changed -= OnListChangedElsewhere;
        BoatStateExport.Applied -= OnListChangedElsewhere;
        base.OnDisappearing();
    }

    /// <summary>
    /// Show the list again as it now is — unless an edit, a move or the add card is open,
    /// which a rebuild would throw away.
    /// </summary>
    private void OnListChangedElsewhere()
    {
        // Sync and boat-state events may arrive off the UI thread, so the reload and redraw are
        // marshalled onto the main thread.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            try
            {
                // Reloading here would rebuild rows under an open edit card, a move in progress or
                // a half-typed new job and lose them, so a change from elsewhere is skipped until
                // they are put down.
                if (editingJobId is not null || movingJobId is not null || AddJobCard.IsVisible) return;
                // Always the race files: this handler is only subscribed when the page is not the
                // personal list.
                jobs = FileManager.LoadRaceJobs();
                raceCrew = FileManager.LoadRaceCrew();
                Rebuild();
                RebuildTemplates();
            }
            catch (Exception ex)
            {
                // A failed refresh is only logged: an exception escaping a main-thread callback
                // could bring the app down while the list already on screen is still usable.
                CrashLog.Record("Pre-race jobs (refresh after a sync)", ex);
            }
        });
    }

    /// <param name="whole">
    /// Lay out every row at once, as is also done while the page is scrolled.
    /// </param>
    private void Rebuild(bool whole = false)
    {
        // The flag marks that rows are being rebuilt, so handlers that fire while controls are
        // being set can tell the change is not the user's.
        building = true;
        // The actor is read afresh on each rebuild, because rights can change between visits or
        // after a sync.
        actor = FileManager.CurrentChecklistActor();

        var names = CrewNames.Disambiguate(raceCrew);

        var visible = jobs.Where((j) => !j.Hidden).ToList();

        // The filter lists only YOUR held jobs. Without a crew on your phone there is no
        // honest "mine", so the control is not offered.
        var me = AppSettings.MyCrewId;
        OnlyMineRow.IsVisible = me != null && !personal;
        // The filter only narrows when it is switched on, this is the race list and a crew id is
        // set; otherwise mine stays null and every assigned row shows.
        var mine = onlyMineFilter && !personal && me is Guid myId ? myId : (Guid?)null;
        var ordered = OrderJobs(visible, raceCrew, names).ToList();
        // Rows are built for every visible job first, so rowsAll and ordered share indexes; the
        // loop below relies on rowsAll[k] belonging to ordered[k].
        var rowsAll = ordered.Select((j) => new RaceJobRow(
            j, editingJobId == j.Id, movingJobId == j.Id, !personal, raceCrew, names,
            personal ? null : actor)).ToList();
        var pending = new List<RaceJob>();
        var pendingRows = new List<RaceJobRow>();
        var taken = new List<RaceJob>();
        var takenRows = new List<RaceJobRow>();
        // Counted before the filter is applied, so the assigned card stays visible when the filter
        // hides all its rows; the hint below then explains the empty card.
        var assignedCount = 0;
        for (int k = 0; k < rowsAll.Count; k++)
        {
            if (rowsAll[k].HasAssigned)
            {
                assignedCount++;
                // The filter only ever drops assigned rows; waiting rows have nobody to match, so
                // they are always kept.
                if (mine != null && !ordered[k].AssignedCrewIds.Contains(mine.Value)) continue;
                taken.Add(ordered[k]);
                takenRows.Add(rowsAll[k]);
            }
            else
            {
                pending.Add(ordered[k]);
                pendingRows.Add(rowsAll[k]);
            }
        }

        // The rows in the order drawn: the waiting ones first, then the assigned ones.
        currentRows = pendingRows.Concat(takenRows).ToList();

        // Mark where each group starts, in each card.
        MarkGroups(pending, pendingRows, raceCrew, names);
        MarkGroups(taken, takenRows, raceCrew, names);

        // Once the page has been scrolled even slightly, every row is laid out at once, so the
        // content height does not shift under the current scroll position.
        var layOutAll = whole || PageScroll.ScrollY > 0.5;
        jobList.Show(pendingRows, layOutAll);
        assignedJobList.Show(takenRows, layOutAll);
        AssignedJobsCard.IsVisible = assignedCount > 0;

        // An empty ASSIGNED JOBS card — because the filter is on and names none of yours —
        // would look like the screen is broken, so a hint says so.
        AssignedNoneMineHint.IsVisible = assignedCount > 0 && taken.Count == 0;

        EmptyHint.IsVisible = visible.Count == 0;
        EmptyHint.Text = visible.Count > 0 ? ""
            : personal
                ? (jobs.Count == 0
                    ? "Nothing on your list yet. Add what you pack and sort before a race — or open Templates below and load the Packing list. Tick things off as you go, then press Start again ready for the next race."
                    : "Everything's ticked off and tucked away. Press Start again to bring your recurring items back for the next race.")
                : "No jobs yet. Add the things to sort before the gun — recurring jobs come round each race with the ticks cleared.";

        OutstandingCaption.Text = Tally(pending);
        AssignedCaption.Text = Tally(taken);

        AllAssignedHint.IsVisible = pending.Count == 0 && assignedCount > 0;

        AllAssignedHint.Text = "Every job has someone assigned — they are all in ASSIGNED JOBS below.";

        // Clearing the whole list is left to an admin on the race list; the personal list is yours
        // alone, so it always offers it.
        ClearAllButton.IsVisible = jobs.Count > 0 && (personal || actor.IsAdmin);
        // Shown only when at least one visible done job is one this actor may change, so the
        // button never offers a clear that would touch nothing.
        ClearDoneButton.IsVisible = visible.Any((j) => j.IsDone && MayEdit(j));
        // Start again is offered only on the personal list, and only once something is ticked or
        // hidden, so there is something for it to reset.
        StartAgainButton.IsVisible = personal && jobs.Any((j) => j.IsDone || j.Hidden);

        // The job being moved is looked up among visible jobs only; if it has since been hidden or
        // removed, the moving hint is not shown.
        var movr = movingJobId is Guid mid ? visible.FirstOrDefault((j) => j.Id == mid) : null;
        MovingHintLabel.IsVisible = movr != null;
        MovingHintLabel.Text = movr != null
            ? $"Moving “{movr.Text}” — tap another {Noun} to drop it below that one, or tap Move again to cancel." : "";

        // Cleared before the hidden jobs and template states are redrawn; those parts set no
        // inputs whose change handlers need guarding.
        building = false;

        RebuildHiddenJobs(names);
        RefreshTemplateLoadStates();
    }

    /// <summary>
    /// Rebuild just the hidden-jobs block. Each hidden job gets a row with its own 'Bring back'
    /// button — restoring it without clearing anything else. The toggle's count caption and
    /// the drawer's visibility are applied by the shared helper below, so a redraw does not
    /// close a drawer someone has open.
    /// </summary>
    private void RebuildHiddenJobs(Dictionary<Guid, string> names)
    {
        var hidden = jobs.Where((j) => j.Hidden).ToList();
        HiddenJobsContainer.Children.Clear();
        foreach (var j in hidden) HiddenJobsContainer.Children.Add(BuildHiddenJobRow(j, names));
        // The drawer's open state is re-applied rather than reset, so a rebuild keeps an open
        // drawer open. It still closes by itself once the last hidden job is brought back, because
        // the count reaches zero.
        SetHiddenJobsOpen(hiddenJobsOpen);
    }

    /// <summary>
    /// Apply the hidden-jobs block's state: show the toggle (now carrying the count) only when
    /// there are hidden jobs, and show the drawer only while it is open — so opening the
    /// toggle is what reveals it and a redraw never closes an open drawer.
    /// </summary>
    private void SetHiddenJobsOpen(bool open)
    {
        var hiddenCount = jobs.Count((j) => j.Hidden);
        hiddenJobsOpen = open;
        HiddenJobsToggleButton.IsVisible = hiddenCount > 0;
        HiddenJobsCard.IsVisible = open && hiddenCount > 0;
        // For example, three hidden jobs on the race list give "Show hidden jobs (3)"; the count
        // is only shown while the drawer is closed.
        HiddenJobsToggleButton.Text = open ? "Hide hidden " + Noun + "s" : $"Show hidden {Noun}s ({hiddenCount})";
    }

    /// <summary>Show or hide the hidden-jobs drawer, counting hidden jobs on the button.</summary>
    private void OnToggleHiddenJobsClicked(object sender, EventArgs e) =>
        SetHiddenJobsOpen(!hiddenJobsOpen);

    /// <summary>A hidden job as a single line with its own 'Bring back' button.</summary>
    private View BuildHiddenJobRow(RaceJob job, Dictionary<Guid, string> names)
    {
        var row = new Grid { ColumnSpacing = 8 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var niceText = AssignedNamesText(job.AssignedCrewIds, raceCrew, names);
        var content = new Label
        {
            Text = niceText.Length > 0 ? job.Text + " — " + niceText : job.Text,
            VerticalOptions = LayoutOptions.Center,
            LineBreakMode = LineBreakMode.WordWrap,
        };
        row.Add(content, 0);

        // The button is hidden rather than disabled when the actor may not change the job, and the
        // click handler checks the right again.
        var restore = new Button { Text = "Bring back", IsVisible = MayEdit(job) };
        HubStatusCard.ApplyStyle(restore, "SecondaryButton");
        restore.Clicked += (_, _) => OnBringBackClicked(job.Id);
        row.Add(restore, 1);

        return row;
    }

    /// <summary>Restore a hidden job to the visible list, keeping its order. No confirmation — it is non-destructive.</summary>
    private void OnBringBackClicked(Guid jobId)
    {
        var job = jobs.FirstOrDefault((j) => j.Id == jobId);
        // The right is checked again here because the row may be stale: a sync can change the job
        // or the actor's rights after the button was drawn.
        if (job == null || !MayEdit(job)) return;

        job.Hidden = false;
        SaveJobs();
        Rebuild();
    }

    /// <summary>
    /// Rebuild the templates card: one row per template, and the toggle with the count.
    /// </summary>
    private void RebuildTemplates()
    {
        TemplatesContainer.Children.Clear();
        // The Load buttons are collected again while the rows are rebuilt, so a button from a
        // removed row can never be updated by a later load-state refresh.
        templateLoadButtons.Clear();
        TemplatesEmptyHint.IsVisible = templates.Count == 0;
        foreach (var t in templates) TemplatesContainer.Children.Add(BuildTemplateRow(t));
        // The card's open state is kept across rebuilds, and the toggle's count is refreshed to
        // match the current templates.
        SetTemplatesOpen(templatesOpen);
    }

    /// <summary>Show or hide the templates card, updating the toggle label with the count.</summary>
    private void SetTemplatesOpen(bool open)
    {
        templatesOpen = open;
        TemplatesCard.IsVisible = open;
        TemplatesToggleButton.Text = open ? "Hide templates" : $"Show templates ({templates.Count})";
    }

    /// <summary>Show or hide the templates card as a whole.</summary>
    private void OnToggleTemplatesClicked(object sender, EventArgs e) =>
        SetTemplatesOpen(!templatesOpen);

    /// <summary>
    /// One template as a pale row: its name and a count of how many jobs it holds, with a 'Load'
    /// button which shows whether the template is already on the list, and 'Edit', which opens
    /// the template's editor underneath. Opening that same row again puts it away.
    /// </summary>
    private View BuildTemplateRow(JobTemplate t)
    {
        var open = expandedTemplateId == t.Id;

        var row = new Border
        {
            StrokeShape = new RoundRectangle { CornerRadius = 10 },
            Padding = new Microsoft.Maui.Thickness(10),
        };
        row.SetDynamicResource(VisualElement.BackgroundColorProperty, "BrandSurfaceAlt");
        row.SetDynamicResource(Border.StrokeProperty, "BrandStrokeBrush");

        var stack = new VerticalStackLayout { Spacing = 8 };

        var grid = new Grid { ColumnSpacing = 8 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var jobCount = t.JobTexts.Count;
        var label = new Label
        {
            Text = t.Name + " · " + NounCount(jobCount),
            VerticalOptions = LayoutOptions.Center,
            FontFamily = "OpenSansSemibold",
            LineBreakMode = LineBreakMode.TailTruncation,
        };
        var loadButton = new Button { Text = "Load" };
        HubStatusCard.ApplyStyle(loadButton, "SecondaryButton");
        loadButton.Clicked += (_, _) => OnLoadTemplateClicked(t);
        // Recorded by id so the Load or Unload label can be refreshed after each list rebuild
        // without rebuilding the whole template card.
        templateLoadButtons[t.Id] = loadButton;
        ShowLoadState(loadButton, t);
        var editButton = new Button { Text = open ? "Done" : "Edit" };
        HubStatusCard.ApplyStyle(editButton, "SecondaryButton");
        editButton.Clicked += (_, _) => OnToggleTemplateExpandClicked(t.Id);

        grid.Add(label, 0);
        grid.Add(loadButton, 1);
        grid.Add(editButton, 2);
        stack.Children.Add(grid);
        // Only the expanded template gets its editor built, so at most one editor exists at a
        // time.
        if (open) stack.Children.Add(BuildTemplateEditor(t));

        row.Content = stack;
        return row;
    }
}
