/*
 * Defines SDK value types and a helper that runs async work on a chosen synchronization context.
 * ExternalSourceDispatch runs the delegate inline when no context is given or the caller is
 * already on it; otherwise it posts the work and reports the outcome through a task completion
 * source. GenerationContext trims the prompt and reference path, and turns a blank path into null.
 * RealtimeCamera holds either no device id, for the system default, or a specific non-blank one.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Alnovia.SDK
{
    public sealed record DownlinkVideoStatistics(
        string UserId,
        int? Width,
        int? Height,
        int? DecodeFrameRate,
        int? RenderFrameRate,
        int? BitrateKbps,
        int? PacketLossPercent,
        int? EndToEndDelayMs);

    internal static class ExternalSourceDispatch
    {
        /// <summary>
        /// Wraps the action so it returns true and can reuse the generic path; the true is never
        /// read.
        /// </summary>
        internal static Task InvokeAsync(
            SynchronizationContext? context,
            Func<Task> action) => InvokeAsync(context,
                async () =>
                {
                    await action();
                    return true;
                });

        internal static Task<T> InvokeAsync<T>(
            SynchronizationContext? context,
            Func<Task<T>> action)
        {
            // Running inline here skips a needless post and keeps any exception on the task the
            // action returns.
            if (context is null || ReferenceEquals(context, SynchronizationContext.Current))
                return action();

            // Asynchronous continuations keep awaiters from resuming inside the posted callback
            // when the result is set.
            var completion = new TaskCompletionSource<T>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            context.Post(async _ =>
            {
                try
                {
                    var work = completion;
                    T result = await action();
                    work.SetResult(result);
                }
                catch (OperationCanceledException ex)
                {
                    // Cancellation gives a canceled task carrying the exception's token, not a
                    // faulted one.
                    completion.SetCanceled(ex.CancellationToken);
                }
                catch (Exception ex)
                {
                    completion.SetException(ex);
                }
            }, null);
            return completion.Task;
        }
    }

    public sealed record GenerationContext
    {
        public string Prompt { get; }
        public string? ReferencePath { get; }

        public GenerationContext(string prompt, string? referencePath = null)
        {
            ArgumentNullException.ThrowIfNull(prompt);
            Prompt = Normalize(prompt);

            if (referencePath is not null)
            {
                string normalizedReferencePath = Normalize(referencePath);
                ReferencePath = normalizedReferencePath.Length == 0 ? null : normalizedReferencePath;
            }
        }

        private static string Normalize(string value)
        {
            var start = 0;
            var end = value.Length;
            while (start < end && IsWhitespace(value[start]))
                start++;
            while (end > start && IsWhitespace(value[end - 1]))
                end--;

            return value[start..end];
        }

        // Treat the zero-width space as whitespace as well.
        private static bool IsWhitespace(char value) => char.IsWhiteSpace(value) ||
                                                        value == '\u200B';
    }

    public sealed record RealtimeCamera
    {
        /// <summary>
        /// Uses the system's discretion for choosing the camera.
        /// </summary>
        public static RealtimeCamera SystemDefault { get; } = new((string?)null);

        /// <summary>
        /// Null means the system picks the camera.
        /// </summary>
        internal string? DeviceId { get; }

        private RealtimeCamera(string? deviceId)
        {
            DeviceId = deviceId;
        }

        public static RealtimeCamera Device(string deviceId)
        {
            // Rejects null, empty and whitespace-only ids, so a device camera never has a blank
            // id.
            ArgumentException.ThrowIfNullOrWhiteSpace(deviceId);
            return new(deviceId);
        }
    }
}
