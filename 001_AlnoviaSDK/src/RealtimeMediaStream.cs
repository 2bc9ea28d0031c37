namespace Alnovia.SDK;

/// <summary>Descriptor of one published realtime media stream.</summary>
public sealed class RealtimeMediaStream
{
    /// <summary>Gets the stable stream identifier.</summary>
    public string Id { get; }

    /// <summary>Gets the video track.</summary>
    public RealtimeVideoTrack VideoTrack { get; }

    internal AlnoviaRealtime Owner { get; }
    internal ulong Revision { get; }
    internal bool IsLocal { get; }

    internal RealtimeMediaStream(
        AlnoviaRealtime owner,
        bool isLocal,
        ulong revision,
        bool cameraPreview = false)
    {
        Owner = owner;
        IsLocal = isLocal;
        Revision = revision;
        // Ids combine direction and revision, so "local-3" and "remote-3" stay distinct for the
        // same revision.
        Id = (isLocal ? "local" : "remote") + "-" + revision;
        // Remote playback is the inverse of local capture; the track shares the stream's id and
        // revision.
        VideoTrack = new RealtimeVideoTrack(owner, Id, !isLocal, revision, cameraPreview);
    }
}
