// Part of stubs/Host, which stands in for the platform (device + screen) that runs SyneVan.
// The UI thread: one thread whose queue runs everything the app posts to it, as a platform's
// message loop does. It is the app's Dispatcher (DispatcherProvider.SetCurrent), its
// SynchronizationContext (so awaits come back to it), and its dispatcher timers.
using System.Collections.Concurrent;
using Microsoft.Maui.Dispatching;

namespace SyneVan.Host;

sealed class UiThread : SynchronizationContext, IDispatcher
{
    readonly BlockingCollection<Action> queue = new();
    readonly Thread thread;
    long lastWork = Environment.TickCount64;
    /// <summary>Called with an exception that escaped something the UI thread ran.</summary>
    public Action<Exception>? Unhandled;

    public UiThread()
    {
        thread = new Thread(() =>
        {
            SetSynchronizationContext(this);
            Provider.Loops[Thread.CurrentThread] = this;
            try { foreach (var work in queue.GetConsumingEnumerable()) Run(work); }
            finally { Provider.Loops.TryRemove(Thread.CurrentThread, out _); }
        }) { Name = "UI", IsBackground = true };
    }

    public void Start() => thread.Start();
    public bool IsUiThread => Thread.CurrentThread == thread;
    public void Finish() { queue.CompleteAdding(); if (!IsUiThread) thread.Join(); }

    void Run(Action work)
    {
        Interlocked.Exchange(ref lastWork, Environment.TickCount64);
        try { work(); }
        catch (Exception ex) when (Unhandled is not null) { Unhandled(ex); }
        Interlocked.Exchange(ref lastWork, Environment.TickCount64);
    }

    public void Post(Action work)
    {
        try { queue.Add(work); } catch (InvalidOperationException) { } // finished: the app is gone
    }

    /// <summary>Runs <paramref name="work"/> on the UI thread and waits for it.</summary>
    public T Invoke<T>(Func<T> work)
    {
        if (IsUiThread) return work();
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        Post(() => { try { done.SetResult(work()); } catch (Exception ex) { done.SetException(ex); } });
        return done.Task.GetAwaiter().GetResult();
    }

    /// <summary>Waits (off the UI thread) until the UI thread has run nothing for
    /// <paramref name="quietMs"/>, or <paramref name="maxMs"/> has passed.</summary>
    public void WaitQuiet(int quietMs, int maxMs)
    {
        var end = Environment.TickCount64 + maxMs;
        while (Environment.TickCount64 < end)
        {
            Thread.Sleep(10);
            if (Quiet(quietMs)) return;
        }
    }

    /// <summary>True when the UI thread has run nothing for <paramref name="quietMs"/>.</summary>
    public bool Quiet(int quietMs) => queue.Count == 0 && Environment.TickCount64 - Interlocked.Read(ref lastWork) >= quietMs;

    // SynchronizationContext
    public override void Post(SendOrPostCallback d, object? state) => Post(() => d(state));
    public override void Send(SendOrPostCallback d, object? state) => Invoke(() => { d(state); return 0; });
    public override SynchronizationContext CreateCopy() => this;

    // IDispatcher
    public bool IsDispatchRequired => !IsUiThread;
    public bool Dispatch(Action action) { Post(action); return true; }
    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        Timer? t = null;
        t = new Timer(_ => { t!.Dispose(); Post(action); }, null, delay, Timeout.InfiniteTimeSpan);
        return true;
    }
    public IDispatcherTimer CreateTimer() => new UiTimer(this);

    sealed class UiTimer(UiThread ui) : IDispatcherTimer
    {
        Timer? timer;
        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning => timer is not null;
        public event EventHandler? Tick;

        public void Start()
        {
            Stop();
            var interval = Interval <= TimeSpan.Zero ? TimeSpan.FromMilliseconds(1) : Interval;
            Timer? mine = null;
            mine = timer = new Timer(_ => ui.Post(() =>
            {
                if (timer != mine) return;                       // stopped or restarted since
                if (!IsRepeating) Stop();
                Tick?.Invoke(this, EventArgs.Empty);
            }), null, interval, IsRepeating ? interval : Timeout.InfiniteTimeSpan);
        }

        public void Stop() { timer?.Dispose(); timer = null; }
    }

    /// <summary>DispatcherProvider.Current: each UI thread's dispatcher, none elsewhere.</summary>
    public sealed class Provider : IDispatcherProvider
    {
        public static readonly ConcurrentDictionary<Thread, UiThread> Loops = new();
        public IDispatcher? GetForCurrentThread() => Loops.TryGetValue(Thread.CurrentThread, out var ui) ? ui : null;
    }
}
