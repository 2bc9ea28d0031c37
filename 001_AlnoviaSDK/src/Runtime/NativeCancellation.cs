/*
 * Runs a blocking native operation so a token can interrupt it: once the token fires, a background
 * loop calls cancel every 10 ms until the operation returns. A shared lock and active flag stop
 * the loop, and finally waits for it, so cancel never runs after Run returns.
 */
namespace Alnovia.SDK.Runtime;

internal static class NativeCancellation
{
    internal static T Run<T>(CancellationToken token, Func<T> operation, Action cancel)
    {
        token.ThrowIfCancellationRequested();
        object gate = new();
        bool active = true;
        Task? cancellation = null;
        using var registration = token.Register(() =>
        {
            lock (gate)
                if (active)
                    cancellation = Task.Run(() =>
                    {
                        while (true)
                        {
                            lock (gate) if (!active) break;
                            cancel();
                            lock (gate) if (!active) break;
                            Thread.Sleep(10);
                        }
                    });
        });
        try
        {
            token.ThrowIfCancellationRequested();
            var result = operation();
            token.ThrowIfCancellationRequested();
            return result;
        }
        catch (Exception exception) when (token.IsCancellationRequested)
        {
            throw new OperationCanceledException("Native operation cancelled after cleanup.", exception, token);
        }
        finally
        {
            Task? current;
            lock (gate) { active = false; current = cancellation; }
            current?.GetAwaiter().GetResult();
        }
    }
}
