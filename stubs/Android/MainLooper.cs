// Stand-in for the Android main thread that MAUI's Android layer runs the app on: one thread with
// a queue, its dispatcher and timers, and a SynchronizationContext so that awaits in UI code come
// back to it. An exception that escapes a queued piece of work is printed, and the loop goes on.
using System.Collections.Concurrent;

namespace Android.Headless;

sealed class MainLooper : IDispatcher
{
    readonly BlockingCollection<Action> queue = new();
    readonly Thread thread;
    int busy;
    long lastWork = Environment.TickCount64;

    public MainLooper()
    {
        thread = new Thread(Loop) { IsBackground = true, Name = "main" };
        thread.Start();
    }

    public bool IsDispatchRequired => Thread.CurrentThread != thread;

    public bool Dispatch(Action action)
    {
        if (queue.IsAddingCompleted)
            return false;
        Interlocked.Increment(ref busy);
        try
        {
            queue.Add(action);
            return true;
        }
        catch (InvalidOperationException)
        {
            Interlocked.Decrement(ref busy);
            return false;
        }
    }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        // Returns true even after Quit, when the delayed action is then refused, while Android's
        // Handler.postDelayed returns false once its looper is quitting.
        Task.Delay(delay).ContinueWith(_ => Dispatch(action));
        return true;
    }

    public IDispatcherTimer CreateTimer() => new LooperTimer(this);

    // True once nothing has been queued or run for the given time.
    public bool IdleFor(TimeSpan time) => Volatile.Read(ref busy) == 0 && Environment.TickCount64 - Interlocked.Read(ref lastWork) >= time.TotalMilliseconds;

    public void Quit() => queue.CompleteAdding();

    public T Invoke<T>(Func<T> work)
    {
        if (!IsDispatchRequired)
            return work();
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (!Dispatch(() =>
        {
            try { done.SetResult(work()); }
            catch (Exception e) { done.SetException(e); }
        }))
            throw new InvalidOperationException("The app has stopped.");
        return done.Task.GetAwaiter().GetResult();
    }

    void Loop()
    {
        SynchronizationContext.SetSynchronizationContext(new LooperContext(this));
        foreach (var action in queue.GetConsumingEnumerable())
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("main thread: " + e.GetType().Name + ": " + e.Message);
            }
            Interlocked.Exchange(ref lastWork, Environment.TickCount64);
            Interlocked.Decrement(ref busy);
        }
    }

    sealed class LooperContext(MainLooper looper) : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object? state) => looper.Dispatch(() => d(state));
        public override void Send(SendOrPostCallback d, object? state) => looper.Invoke(() => { d(state); return 0; });
        public override SynchronizationContext CreateCopy() => this;
    }

    sealed class LooperTimer(MainLooper looper) : IDispatcherTimer
    {
        Timer? timer;

        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning => timer != null;
        public event EventHandler? Tick;

        public void Start() =>
            timer ??= new Timer(_ => looper.Dispatch(OnTick), null, Interval, IsRepeating ? Interval : Timeout.InfiniteTimeSpan);

        public void Stop()
        {
            timer?.Dispose();
            timer = null;
        }

        void OnTick()
        {
            if (timer == null)
                return;
            if (!IsRepeating)
                Stop();
            Tick?.Invoke(this, EventArgs.Empty);
        }
    }
}
