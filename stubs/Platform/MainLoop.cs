// Stand-in for the Android main thread (Looper) and MAUI's dispatcher on it.
using System.Collections.Concurrent;

namespace DrasaRo.Platform;

/// <summary>One thread running posted work, as the phone's UI thread; awaits on it resume on it.</summary>
public sealed class MainLoop : SynchronizationContext
{
    readonly BlockingCollection<(SendOrPostCallback, object)> queue = new();
    int pending, operations;

    public Thread Thread { get; }
    public bool IsMainThread => Thread.CurrentThread == Thread;

    public MainLoop()
    {
        Thread = new Thread(() =>
        {
            SetSynchronizationContext(this);
            foreach (var (callback, state) in queue.GetConsumingEnumerable())
            {
                try { callback(state); }
                catch (Exception e) { Console.Error.WriteLine($"[main] unhandled: {e}"); }
                Interlocked.Decrement(ref pending);
            }
        }) { Name = "main" };
        Thread.Start();
    }

    public override void Post(SendOrPostCallback d, object state)
    {
        try
        {
            Interlocked.Increment(ref pending);
            queue.Add((d, state));
        }
        catch (InvalidOperationException) { } // the loop has ended
    }

    public override void Send(SendOrPostCallback d, object state)
    {
        if (IsMainThread) { d(state); return; }
        Run(() => d(state));
    }

    // async void methods started on the loop count here until they end
    public override void OperationStarted() => Interlocked.Increment(ref operations);
    public override void OperationCompleted() => Interlocked.Decrement(ref operations);

    /// <summary>Runs f on the loop and waits for it; its exception is thrown here.</summary>
    public T Run<T>(Func<T> f)
    {
        if (IsMainThread) return f();
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        Post(_ => { try { done.SetResult(f()); } catch (Exception e) { done.SetException(e); } }, null);
        return done.Task.GetAwaiter().GetResult();
    }

    public void Run(Action a) => Run(() => { a(); return 0; });

    /// <summary>Waits until the loop has had nothing to do and no async void method started on it has been
    /// running for two seconds; false if that took longer than max.</summary>
    public bool WaitIdle(TimeSpan max)
    {
        var end = DateTime.UtcNow + max;
        for (var quiet = 0; quiet < 20; Thread.Sleep(100))
        {
            if (DateTime.UtcNow > end) return false;
            quiet = Volatile.Read(ref pending) == 0 && Volatile.Read(ref operations) == 0 ? quiet + 1 : 0;
        }
        return true;
    }

    public void Stop()
    {
        queue.CompleteAdding();
        if (!IsMainThread) Thread.Join();
    }
}

public sealed class LoopDispatcher(MainLoop loop) : IDispatcher, IDispatcherProvider
{
    public bool IsDispatchRequired => !loop.IsMainThread;

    public bool Dispatch(Action action)
    {
        loop.Post(_ => action(), null);
        return true;
    }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        Task.Delay(delay).ContinueWith(_ => Dispatch(action));
        return true;
    }

    public IDispatcherTimer CreateTimer() => new LoopTimer(this);

    // as on Android, only the main thread has a dispatcher
    public IDispatcher GetForCurrentThread() => loop.IsMainThread ? this : null;
}

public sealed class LoopTimer(LoopDispatcher dispatcher) : IDispatcherTimer
{
    Timer timer;

    public TimeSpan Interval { get; set; }
    public bool IsRepeating { get; set; } = true;
    public bool IsRunning { get; private set; }
    public event EventHandler Tick;

    public void Start()
    {
        if (IsRunning) return;
        IsRunning = true;
        timer = new Timer(_ => dispatcher.Dispatch(OnTick), null, Interval, IsRepeating ? Interval : Timeout.InfiniteTimeSpan);
    }

    public void Stop()
    {
        IsRunning = false;
        timer?.Dispose();
    }

    void OnTick()
    {
        if (!IsRunning) return;
        if (!IsRepeating) Stop();
        Tick?.Invoke(this, EventArgs.Empty);
    }
}
