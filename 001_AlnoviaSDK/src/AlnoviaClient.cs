/*
 * Wraps a native client behind a managed API. The constructor loads the native library, builds an
 * options struct from AlnoviaConfiguration and keeps the returned pointer in a NativeHandle.
 * Instance methods borrow that handle for one native call, pass size-stamped structs by pointer,
 * send each status through NativeError.Check and copy the results into managed records. Realtime
 * and storage creation give a new NativeHandle to the object they construct. GetModelInfo is
 * static and needs only the library. The credit query runs on the thread pool and lets native code
 * poll a CancellationToken through an unmanaged callback.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Alnovia.SDK.Interop;

namespace Alnovia.SDK;

public sealed record AlnoviaCreditBalance(double CurrentBalance);

/// <summary>
/// The defaults select X2_1 with adaptive quality on, and CreateRealtimeManager uses a default
/// instance when it is passed null.
/// </summary>
public sealed record RealtimeConfiguration
{
    public RealtimeModel Model { get; init; } = RealtimeModel.X2_1;
    public bool AdaptiveQualityEnabled { get; init; } = true;
}
/// <summary>
/// The client constructor uses a default instance when it receives null, which means an empty key,
/// the China environment, a 15 s HTTP timeout and logger options 0.
/// </summary>
public sealed record AlnoviaConfiguration
{
    public string ApiKey { get; init; } = "";

    public AlnoviaEnvironment Environment { get; init; } = AlnoviaEnvironment.China;

    public uint HttpTimeoutMilliseconds { get; init; } = 15_000;

    public uint LoggerOptions { get; init; } = 0;

    /// <summary>
    /// Replaces the record's generated ToString, so only Environment is printed and ApiKey never
    /// appears in the text.
    /// </summary>
    public override string ToString() =>
        $"AlnoviaConfiguration {{ Environment = {Environment} }}";
}

public sealed partial class AlnoviaClient : IDisposable
{
    /// <summary>
    /// Holds the native client pointer; each method borrows it for one call, and Dispose releases
    /// it.
    /// </summary>
    private readonly NativeHandle handle;

    public Task<AlnoviaCreditBalance> GetCreditBalanceAsync(
        CancellationToken cancellationToken = default)
    {
        // A token that is already cancelled throws here, synchronously, before a lease is taken or
        // a task is queued.
        cancellationToken.ThrowIfCancellationRequested();

        // The lease is taken on the caller's thread, and ownership moves to the queued work item,
        // which disposes it when the read finishes.
        var lease = handle.Borrow();

        try
        {
            return Task.Run(
                () =>
                {
                    using (lease)
                    {
                        return ReadCreditBalance(lease.Value, cancellationToken);
                    }
                });
        }
        catch
        {
            // Reached only if queuing the task throws, so the lease is released here instead of by
            // the work item.
            lease.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Native code calls this with the GCHandle pointer as context; it returns 1 for cancelled and
    /// 0 to continue. Any exception, such as one from a freed or wrong-typed handle, is reported as
    /// cancelled so that nothing propagates out of an UnmanagedCallersOnly method.
    /// </summary>
    [UnmanagedCallersOnly(
        CallConvs = new[] { typeof(CallConvCdecl) })]
    private static unsafe int IsCreditQueryCancelled(
        void* context)
    {
        try
        {
            var tokenHandle =
                GCHandle.FromIntPtr((IntPtr)context);

            var token =
                (CancellationToken)tokenHandle.Target!;

            return token.IsCancellationRequested ? 1 : 0;
        }
        catch
        {
            return 1;
        }
    }

    private static unsafe AlnoviaCreditBalance ReadCreditBalance(
        nint client,
        CancellationToken cancellationToken)
    {
        // struct_size tells the native side which layout the caller built, and every struct passed
        // in this file is stamped the same way.
        var balance = new alnovia_credit_balance
        {
            struct_size = (uint)sizeof(alnovia_credit_balance)
        };

        // The token handle must stay allocated until the native call returns, because native code
        // polls IsCreditQueryCancelled with it during the request.
        var tokenHandle = GCHandle.Alloc(cancellationToken);
        try
        {
            // The native side receives the callback pointer together with the boxed-token handle
            // to pass back into it.
            var cancellation = new alnovia_request_cancellation
            {
                struct_size = (uint)sizeof(alnovia_request_cancellation),
                is_cancelled = &IsCreditQueryCancelled,
                context = (void*)GCHandle.ToIntPtr(tokenHandle)
            };

            NativeError.Check(
                NativeMethods.alnovia_client_get_credit_balance(
                    client,
                    &balance,
                    &cancellation));
        }
        finally
        {
            tokenHandle.Free();
        }

        // Reached only when Check returns, so the balance field is read after a completed native
        // call.
        return new AlnoviaCreditBalance(balance.current_balance);
    }

    public unsafe AlnoviaClient(AlnoviaConfiguration? configuration = null)
    {
        NativeLibraryLoader.Initialize();

        configuration ??= new();

        // The UTF-8 buffer lives until the constructor ends, which covers the native create call
        // that reads api_key.
        using var apiKey = new Utf8(configuration.ApiKey);

        // abi_version 2 is the same value GetCapabilities requires from the native side.
        var options = new alnovia_client_options
        {
            struct_size = (uint)sizeof(alnovia_client_options),
            abi_version = 2u,
            api_key = apiKey.Pointer,
            environment = (int)configuration.Environment,
            logger_options = configuration.LoggerOptions,
            http_timeout_ms = configuration.HttpTimeoutMilliseconds
        };

        IntPtr value = 0;
        NativeError.Check(
            NativeMethods.alnovia_client_create_with_options(
                &options,
                &value));

        // The pointer is wrapped only after Check returns, so a failed create leaves no handle
        // behind.
        handle = new NativeHandle(value, HandleKind.Client);

    }

    public unsafe AlnoviaCapabilities GetCapabilities()
    {
        using var lease = handle.Borrow();

        var value = new alnovia_capabilities
        {
            struct_size =
                (uint)sizeof(alnovia_capabilities)
        };

        NativeError.Check(
            NativeMethods.alnovia_client_get_capabilities(
                lease.Value,
                &value));

        // The native side reports its own ABI; anything other than 2 means the flags may not match
        // AlnoviaCapabilities.
        if (value.abi_version != 2)
            throw new NotSupportedException(
                $"Unsupported native ABI {value.abi_version}.");

        // The flags are cast straight to the enum, so their bit meanings must line up with
        // AlnoviaCapabilities.
        return (AlnoviaCapabilities)value.flags;
    }

    public static unsafe ModelInfo GetModelInfo(RealtimeModel model = RealtimeModel.X2_1)
    {
        NativeLibraryLoader.Initialize();

        using var identifier = new Utf8(GetModelIdentifier(model));

        var value = new alnovia_model_info
        {
            struct_size = (uint)sizeof(alnovia_model_info)
        };

        NativeError.Check(NativeMethods.alnovia_model_get_info(identifier.Pointer, &value));

        // Treats supported_formats_0 as the first of consecutive native format structs and indexes
        // up to format_count.
        var pointer = &value.supported_formats_0;

        var formats =
            new VideoFormat[checked((int)value.format_count)];

        // Counts above 5 are rejected before any entry past supported_formats_0 is read, and
        // checked throws OverflowException when a count does not fit in int.
        if (formats.Length > 5)
            throw new NotSupportedException(
                "Invalid model format count.");

        for (var index = 0;
             index < formats.Length;
             index++)
        {
            formats[index] =
                VideoFormat.From(pointer[index]);
        }

        return new ModelInfo(
            NativeError.Text(value.identifier),
            NativeError.Text(value.display_name),
            formats,
            VideoFormat.From(value.default_camera_format),
            value.minimum_input_pixels,
            value.maximum_input_pixels,
            value.input_size_alignment);
    }

    public IAlnoviaRealtimeManaging CreateRealtimeManager(RealtimeConfiguration? configuration = null)
    {
        // Captures the caller's SynchronizationContext, which is null on threads that have none
        // installed.
        return CreateRealtimeManager(configuration, SynchronizationContext.Current);
    }

    public unsafe IAlnoviaRealtimeManaging CreateRealtimeManager(RealtimeConfiguration? configuration, SynchronizationContext? callbackContext)
    {
        configuration ??= new();

        using var client = handle.Borrow();
        using var model = new Utf8(
            GetModelIdentifier(configuration.Model));

        var options = new alnovia_realtime_options
        {
            struct_size =
                (uint)sizeof(alnovia_realtime_options),
            model = model.Pointer,
            adaptive_quality_enabled =
                configuration.AdaptiveQualityEnabled
                    ? 1
                    : 0
        };

        IntPtr value = 0;

        NativeError.Check(
            NativeMethods.alnovia_realtime_create_with_options(
                client.Value,
                &options,
                &value));

        var nativeHandle =
            new NativeHandle(
                value,
                HandleKind.Realtime);

        try
        {
            return new AlnoviaRealtime(
                nativeHandle,
                configuration,
                callbackContext);
        }
        catch
        {
            // Runs only if the wrapper's constructor throws, so the native realtime object is
            // released here; on success the wrapper owns nativeHandle.
            nativeHandle.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Maps the enum to the native model string, for example X2_1Flash to "x2.1-flash". Any other
    /// value, including an undefined cast, throws ArgumentOutOfRangeException.
    /// </summary>
    internal static string GetModelIdentifier(
        RealtimeModel model) =>
        model switch
        {
            RealtimeModel.X2_1 =>
                "x2.1",

            RealtimeModel.X2_1Flash =>
                "x2.1-flash",

            _ =>
                throw new ArgumentOutOfRangeException(
                    nameof(model))
        };

public IMediaServicing CreateMediaService(
    RealtimeModel model = RealtimeModel.X2_1)
{
    NativeLibraryLoader.Initialize();

    // Called only to validate model: the string is discarded, so an unknown model throws before
    // the service is built.
    GetModelIdentifier(model);

    return new AlnoviaMediaService(model);
}

    public unsafe IAlnoviaStorageManaging CreateStorageManager()
    {
        using var lease = handle.Borrow();

        IntPtr value = 0;

        NativeError.Check(
            NativeMethods.alnovia_storage_create(
                lease.Value,
                &value));

        // The storage wrapper takes ownership of the new handle.
        return new AlnoviaStorage(
            new NativeHandle(
                value,
                HandleKind.Storage));
    }

    public void Dispose()
    {
        handle.Dispose();
    }
}
