// Stand-in for Android's main looper: one UI thread, its dispatcher (MAUI's IDispatcher) and its
// SynchronizationContext, so awaits in the app come back to this thread as they do on the device.
using System.Collections.Concurrent;
using Microsoft.Maui.Dispatching;

namespace GeoCampus.Host;

public sealed class UiThread : SynchronizationContext, IDispatcher, IDispatcherProvider
{
    private readonly BlockingCollection<(Action Action, bool IsAppWork)> _queue = new();
    private readonly Thread _thread;
    private long _lastActivity = Environment.TickCount64;

    /// <summary>Called with every exception that escapes a work item (the app would crash on a device).</summary>
    public Action<Exception> OnError { get; set; }

    public UiThread()
    {
        _thread = new Thread(Loop) { Name = "UI", IsBackground = true };
        _thread.Start();
    }

    public bool IsUiThread => Thread.CurrentThread == _thread;

    private int _appItems;

    /// <summary>No app work queued or running, and none queued for <paramref name="quiet"/>.</summary>
    public bool IsQuiet(TimeSpan quiet) =>
        Volatile.Read(ref _appItems) == 0
        && Environment.TickCount64 - Interlocked.Read(ref _lastActivity) >= quiet.TotalMilliseconds;

    /// <summary>Queues app work (posted continuations, dispatches, typed commands): it delays quiet.</summary>
    public void Enqueue(Action action) => Enqueue(action, isAppWork: true);

    private bool Enqueue(Action action, bool isAppWork)
    {
        if (isAppWork)
        {
            Interlocked.Increment(ref _appItems);
            Interlocked.Exchange(ref _lastActivity, Environment.TickCount64);
        }
        try
        {
            _queue.Add((action, isAppWork));
            return true;
        }
        catch (InvalidOperationException) // stopped
        {
            if (isAppWork) Interlocked.Decrement(ref _appItems);
            return false;
        }
    }

    /// <summary>Runs <paramref name="func"/> on the UI thread and returns its result (exceptions are rethrown here).
    /// With <paramref name="isAppWork"/> false (the host only looking), it does not count as activity.</summary>
    public T Invoke<T>(Func<T> func, bool isAppWork = false)
    {
        if (IsUiThread)
            return func();
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        var queued = Enqueue(() =>
        {
            try { done.SetResult(func()); }
            catch (Exception ex) { done.SetException(ex); }
        }, isAppWork);
        if (!queued) throw new ObjectDisposedException(nameof(UiThread), "The app host was stopped.");
        return done.Task.GetAwaiter().GetResult();
    }

    public void Invoke(Action action, bool isAppWork = false) => Invoke(() => { action(); return true; }, isAppWork);

    public void Stop() => _queue.CompleteAdding();

    private void Loop()
    {
        SetSynchronizationContext(this);
        DispatcherProvider.SetCurrent(this);
        foreach (var (action, isAppWork) in _queue.GetConsumingEnumerable())
        {
            try { action(); }
            catch (Exception ex) { OnError?.Invoke(ex); }
            finally
            {
                if (isAppWork)
                {
                    Interlocked.Exchange(ref _lastActivity, Environment.TickCount64);
                    Interlocked.Decrement(ref _appItems);
                }
            }
        }
    }

    // SynchronizationContext
    public override void Post(SendOrPostCallback d, object state) => Enqueue(() => d(state));
    public override void Send(SendOrPostCallback d, object state) => Invoke(() => d(state), isAppWork: true);
    public override SynchronizationContext CreateCopy() => this;

    // IDispatcherProvider: only the UI thread has a dispatcher, as on the device.
    IDispatcher IDispatcherProvider.GetForCurrentThread() => IsUiThread ? this : null;

    // IDispatcher
    public bool IsDispatchRequired => !IsUiThread;
    public bool Dispatch(Action action) { Enqueue(action); return true; }
    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        Task.Delay(delay).ContinueWith(_ => Enqueue(action), TaskScheduler.Default);
        return true;
    }
    public IDispatcherTimer CreateTimer() => new UiTimer(this);

    private sealed class UiTimer(UiThread ui) : IDispatcherTimer
    {
        private Timer _timer;
        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning => _timer != null;
        public event EventHandler Tick;

        public void Start()
        {
            Stop();
            var interval = Interval > TimeSpan.Zero ? Interval : TimeSpan.FromMilliseconds(1);
            Timer timer = null;
            timer = new Timer(_ => ui.Enqueue(() =>
            {
                if (_timer != timer) return; // stopped or restarted since
                if (!IsRepeating) Stop();
                Tick?.Invoke(this, EventArgs.Empty);
            }));
            _timer = timer;
            timer.Change(interval, IsRepeating ? interval : Timeout.InfiniteTimeSpan);
        }

        public void Stop()
        {
            _timer?.Dispose();
            _timer = null;
        }
    }
}
