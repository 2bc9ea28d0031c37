/*
 * Holds only the newest video frame between a publisher and a taker, disposing any frame it
 * displaces outside the lock. Take hands the frame over to the caller and empties the slot, and
 * after Dispose any frame published is disposed at once.
 */
namespace Alnovia.SDK.Rendering;

internal sealed class LatestFrameSlot : IDisposable
{
  private readonly object gate = new();
  private AlnoviaVideoFrame? latest;
  private bool stopped;
  private ulong revision;

  internal void Publish(AlnoviaVideoFrame? frame, ulong contentRevision)
  {
    AlnoviaVideoFrame? stale;
    lock (gate)
    {
      // A null publish under an unchanged revision keeps the stored frame; with a new revision it
      // clears and disposes it.
      if (!stopped && frame is null && revision == contentRevision) return;
      stale = stopped ? frame : latest;
      if (!stopped)
      {
        latest = frame;
        revision = contentRevision;
      }
    }

    stale?.Dispose();
  }

  internal AlnoviaVideoFrame? Take(out ulong contentRevision)
  {
    lock (gate)
    {
      contentRevision = revision;
      AlnoviaVideoFrame? frame = latest;
      latest = null;
      return frame;
    }
  }

  public void Dispose()
  {
    AlnoviaVideoFrame? frame;
    lock (gate)
    {
      stopped = true;
      frame = latest;
      latest = null;
    }

    frame?.Dispose();
  }
}
