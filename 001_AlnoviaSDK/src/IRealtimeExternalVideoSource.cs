namespace Alnovia.SDK;

/// <summary>Supplies externally owned video frames for realtime processing.</summary>
public interface IRealtimeExternalVideoSource
{
    /// <summary>Gets the video format the source produces.</summary>
    VideoFormat VideoFormat { get; }

    /// <summary>Whether the source can also supply audio.</summary>
    bool HasAudio => false;

    /// <summary>Begins sending captured frames to the realtime model.</summary>
    Task StartAsync(IRealtimeExternalFrameSink sink, CancellationToken cancellationToken);

    /// <summary>Stops capture and waits until in-flight callbacks have returned.</summary>
    Task StopAsync();
}
