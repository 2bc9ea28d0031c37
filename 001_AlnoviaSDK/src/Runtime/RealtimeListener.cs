/*
 * Delivers values published from any thread to a single registered callback by queueing them per
 * registration and draining the queue on the captured synchronization context or the thread pool.
 * Publish records the latest value and enqueues it under the shared gate, and the Scheduled flag
 * keeps one drain pending per registration. Set swaps the registration and can replay the latest
 * value. After Close, Set throws.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Alnovia.SDK.Runtime;

/// <summary>Publishes the latest native snapshot to one managed delegate without busy polling.</summary>
internal sealed class RealtimeListener<T>
{
    private readonly bool coalesce;
    private readonly Func<T, bool>? isReset;
    private readonly object gate = new();
    private Registration? registration;
    private T latest = default!;
    private bool closed;

    public RealtimeListener(bool coalesce = false, Func<T, bool>? isReset = null)
    {
        this.coalesce = coalesce;
        this.isReset = isReset;
    }

    /// <summary>Installs one live listener and optionally replays the most recent snapshot once.</summary>
    internal void Set(Action<T>? listener, Action<Exception> report, bool replay = false, SynchronizationContext? callbackContext = null, TaskCompletionSource? replayCompletion = null)
    {
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(closed, this);
            // A replay still awaited by the replaced registration is cancelled, not completed.
            registration?.ReplayCompletion?.TrySetCanceled();
            registration = listener is null ? null : new Registration(listener, callbackContext ?? SynchronizationContext.Current, report)
            {
                ReplayCompletion = replayCompletion
            };
            // Replay enqueues latest, which is default if nothing has been published yet.
            if (replay && registration is { } current) Enqueue(current, latest);
            else replayCompletion?.TrySetResult();
        }
    }

    internal void Close()
    {
        lock (gate)
        {
            closed = true;
            // A caller still waiting on a replay observes the closure as an exception.
            registration?.ReplayCompletion?.TrySetException(new ObjectDisposedException(nameof(RealtimeListener<T>)));
            registration = null;
        }
    }

    internal void Publish(T value)
    {
        lock (gate)
        {
            latest = value;
            if (registration is { } current) Enqueue(current, value);
        }
    }

    private void Enqueue(Registration current, T value)
    {
        if (coalesce)
        {
            T replay = default!;
            // Coalescing drops intermediate values. Only the head entry kept for an undelivered
            // replay survives, plus the value now arriving.
            bool hasReplay = current.ReplayCompletion is not null && current.Pending.TryDequeue(out replay);
            T pendingReset = default!;
            // A reset is kept only when the new value is not itself a reset. With queue [replay,
            // reset, x] and new value y, the result is [replay, reset, y].
            bool hasPendingReset = isReset is not null && !isReset(value) && current.Pending.TryPeek(out pendingReset) && isReset(pendingReset);
            current.Pending.Clear();
            if (hasReplay) current.Pending.Enqueue(replay);
            if (hasPendingReset) current.Pending.Enqueue(pendingReset);
        }
        // Pending state is strictly bounded; preserving arrival order also preserves the receiver-published reset phase.
        if (current.Pending.Count == 256) current.Pending.Dequeue();
        current.Pending.Enqueue(value);
        // A drain is already pending and will dequeue this value in its loop.
        if (current.Scheduled) return;
        current.Scheduled = true;
        if (current.Context is { } context) context.Post(_ => Drain(current), null);
        else ThreadPool.QueueUserWorkItem(_ => Drain(current));
    }

    private void Drain(Registration current)
    {
        while (true)
        {
            Exception? failure = null;
            TaskCompletionSource? replayCompletion;
            lock (gate)
            {
                // Once the registration is replaced or closed, its leftover values are discarded.
                // Clearing Scheduled lets a later Enqueue start a new drain.
                if (!ReferenceEquals(registration, current) || !current.Pending.TryDequeue(out var value)) { current.Pending.Clear(); current.Scheduled = false; return; }
                replayCompletion = current.ReplayCompletion;
                current.ReplayCompletion = null;
                // The listener runs while holding the gate, so Publish and Set wait for it.
                // Failures are reported after the lock is released.
                try { current.Listener(value); }
                catch (Exception ex) { failure = ex; }
            }
            if (failure is not null) current.Report(failure);
            replayCompletion?.TrySetResult();
        }
    }

    private sealed record Registration(Action<T> Listener, SynchronizationContext? Context, Action<Exception> Report)
    {
        internal Queue<T> Pending { get; } = new();
        internal bool Scheduled { get; set; }
        internal TaskCompletionSource? ReplayCompletion { get; set; }
    }
}
