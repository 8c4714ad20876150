// Stands in for the platform's UI thread and its dispatcher (Android Looper, UIKit main queue, WinUI DispatcherQueue).
using System.Collections.Concurrent;
using Microsoft.Maui.Dispatching;

namespace Microsoft.Maui.Hosting;

/// <summary>One dedicated UI thread that runs queued work in order; the same dispatcher serves every thread.</summary>
sealed class UiDispatcher : SynchronizationContext, IDispatcher, IDispatcherProvider
{
    /// <summary>
    /// Runs all dispatched work in order on one background thread that drains a blocking queue,
    /// logging and swallowing any exception. Invoke and Send block the caller until that thread has
    /// run the work, and timers post their ticks through the same queue.
    /// </summary>
    readonly BlockingCollection<Action> _queue = new();
    readonly Thread _thread;

    public UiDispatcher()
    {
        _thread = new Thread(Loop) { IsBackground = true, Name = "MauiHost UI" };
        _thread.Start();
    }

    void Loop()
    {
        SetSynchronizationContext(this);
        foreach (var work in _queue.GetConsumingEnumerable())
        {
            try { work(); }
            catch (Exception ex) { Console.Error.WriteLine("[MauiHost] UI thread: " + ex); }
        }
    }

    public bool IsDispatchRequired => Thread.CurrentThread != _thread;
    public bool Dispatch(Action action) { _queue.Add(action); return true; }
    public bool DispatchDelayed(TimeSpan delay, Action action) { Task.Delay(delay).ContinueWith(_ => Dispatch(action)); return true; }
    public IDispatcherTimer CreateTimer() => new UiTimer(this);
    public IDispatcher GetForCurrentThread() => this;
    public override void Post(SendOrPostCallback d, object? state) => Dispatch(() => d(state));
    public override void Send(SendOrPostCallback d, object? state) => Invoke(() => { d(state); return 0; });

    /// <summary>Runs <paramref name="func"/> on the UI thread and waits for its result.</summary>
    public T Invoke<T>(Func<T> func)
    {
        if (!IsDispatchRequired) return func();
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        Dispatch(() => { try { done.SetResult(func()); } catch (Exception ex) { done.SetException(ex); } });
        return done.Task.GetAwaiter().GetResult();
    }

    sealed class UiTimer(UiDispatcher dispatcher) : IDispatcherTimer
    {
        Timer? _timer;
        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning => _timer != null;
        public event EventHandler? Tick;

        public void Start()
        {
            Stop();
            var period = IsRepeating && Interval > TimeSpan.Zero ? Interval : Timeout.InfiniteTimeSpan;
            _timer = new Timer(_ => dispatcher.Dispatch(Fire), null, Interval, period);
        }

        void Fire()
        {
            if (!IsRunning) return;
            if (!IsRepeating) Stop();
            Tick?.Invoke(this, EventArgs.Empty);
        }

        public void Stop() { _timer?.Dispose(); _timer = null; }
    }
}
