using System.Collections.ObjectModel;

namespace SyneVan;

// Hands a long list to a bindable layout a few rows at a time, each pass on its
// own dispatcher tick so input and paint can land between passes.
public sealed class ProgressiveList<T>
{
    static readonly TimeSpan PassGap = TimeSpan.FromMilliseconds(16); // about a frame
    const int FirstPassRows = 14;  // roughly a screenful
    const int PassRows = 6;

    readonly Layout _host;
    readonly Func<T, int> _weight;
    ObservableCollection<T> _shown = new();
    IReadOnlyList<T> _all = Array.Empty<T>();
    int _next;
    int _generation;

    public ProgressiveList(Layout host, Func<T, int>? weight = null)
    {
        _host = host;
        _weight = weight ?? (_ => 1);
    }

    /// <summary>Told the views each pass added.</summary>
    public Action<IReadOnlyList<View>>? Added { get; set; }

    /// <summary>Shows the items, in passes unless allAtOnce.</summary>
    public void Show(IReadOnlyList<T> items, bool allAtOnce = false)
    {
        // Bumping the generation makes passes already queued for an earlier list stop.
        int generation = ++_generation;
        _all = items;
        _next = 0;
        _shown = new ObservableCollection<T>();
        if (allAtOnce)
        {
            while (!IsComplete) _shown.Add(_all[_next++]);
        }
        else
        {
            AddPass(FirstPassRows);
        }
        // The source is bound after the first pass, so the layout builds those rows in one go.
        BindableLayout.SetItemsSource(_host, _shown);
        if (!IsComplete) ScheduleNext(generation);
    }

    public bool IsComplete => _next >= _all.Count;

    /// <summary>Adds every remaining row now.</summary>
    public void Complete()
    {
        if (IsComplete) return;
        // Rows from here on are the new ones to report.
        int from = _shown.Count;
        while (!IsComplete) _shown.Add(_all[_next++]);
        Notify(from);
    }

    void ScheduleNext(int generation)
    {
        var loop = _host.Dispatcher;
        bool posted = false;
        try { posted = loop?.DispatchDelayed(PassGap, () => NextPass(generation)) ?? false; }
        catch { posted = false; }
        // If nothing could be posted, every remaining row is shown now rather than the list
        // stopping partway.
        if (!posted) Complete(); // no loop here: finish in one go rather than leaving it cut off
    }

    void NextPass(int generation)
    {
        // Stale callbacks from a replaced list, or one already finished by Complete, do nothing.
        if (generation != _generation || IsComplete) return; // a newer list replaced this one
        try
        {
            int from = _shown.Count;
            AddPass(PassRows);
            Notify(from);
        }
        catch (Exception ex)
        {
            // Record the failure and stop the schedule.
            CrashLog.Record("Progressive list", ex);
            // After a failure no further pass is scheduled, so the list stays partial.
            return;
        }
        if (!IsComplete) ScheduleNext(generation);
    }

    // Adds rows until their weights reach the budget, at least one row.
    void AddPass(int budget)
    {
        int units = 0;
        // The units == 0 test guarantees at least one row per pass, even when one weight exceeds
        // the budget.
        while (!IsComplete && (units == 0 || units < budget))
        {
            var item = _all[_next++];
            _shown.Add(item);
            // Weights below 1 count as 1, so a pass always ends.
            units += Math.Max(1, _weight(item));
        }
    }

    void Notify(int from)
    {
        if (Added == null) return;
        var added = new List<View>();
        var children = _host.Children;
        // Rows are only reported once the layout has built their children; indices line up with
        // _shown.
        for (int i = from; i < _shown.Count && i < children.Count; i++)
            if (children[i] is View v) added.Add(v);
        if (added.Count > 0) Added(added);
    }
}
