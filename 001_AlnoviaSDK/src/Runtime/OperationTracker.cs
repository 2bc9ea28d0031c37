/*
 * Tracks work that borrows one native handle, so the handle is released only after every accepted
 * operation ends. Run starts work on the thread pool under a lease and records the task;
 * DisposeAsync marks the tracker closing, repeatedly calls close until the recorded tasks finish,
 * then disposes the handle.
 */
using Alnovia.SDK.Interop;

namespace Alnovia.SDK.Runtime;

internal sealed class OperationTracker
{
    NativeHandle handle;
    readonly object gate = new();
    readonly HashSet<Task> pending = [];
    bool closing;
    Task? disposal;

    public OperationTracker(NativeHandle handle) => this.handle = handle;

    internal Task<T> Run<T>(Func<nint, T> operation, CancellationToken token = default)
    {
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(closing, this);
            token.ThrowIfCancellationRequested();
            var lease = handle.Borrow();
            Task<T> task;
            try
            {
                // Closing is checked again inside the task because disposal may begin while it is
                // queued; the lease is disposed however the operation ends.
                task = Task.Run(() => { using (lease) { lock (gate) ObjectDisposedException.ThrowIf(closing, this); token.ThrowIfCancellationRequested(); return operation(lease.Value); } });
            }
            catch
            {
                lease.Dispose();
                throw;
            }
            pending.Add(task);
            // Removes each finished task so the set holds only running work.
            _ = task.ContinueWith(completed => { lock (gate) pending.Remove(completed); }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            return task;
        }
    }

    internal Task DisposeAsync(Action<nint> close, Func<Task>? drain = null)
    {
        Task[] active;
        lock (gate)
        {
            // Repeated calls share the first disposal task.
            if (disposal is not null)
                return disposal;
            closing = true;
            active = [.. pending];
            disposal = Task.Run(async () =>
            {
                Exception? failure = null;
                var completion = Task.WhenAll(active);
                do
                {
                    // Only the first close failure is kept, and it does not stop the loop; the 10
                    // ms wait gives operations time to finish between close calls.
                    try { using var lease = handle.Borrow(); close(lease.Value); }
                    catch (Exception exception) { failure ??= exception; }
                    if (!completion.IsCompleted)
                        await Task.WhenAny(completion, Task.Delay(10)).ConfigureAwait(false);
                }
                while (!completion.IsCompleted);
                // Operation faults are ignored here, since callers see them on their own tasks;
                // the handle is disposed even if drain throws.
                try { await completion.ConfigureAwait(false); } catch { }
                try { if (drain is not null) await drain().ConfigureAwait(false); }
                finally { handle.Dispose(); }
                if (failure is not null)
                    System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
            });
            return disposal;
        }
    }
}
