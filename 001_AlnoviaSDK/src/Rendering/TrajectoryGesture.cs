/*
 * Follows one pointer gesture over a video viewport. Begin starts it only inside the viewport,
 * Move records the latest point, and the periodic Update sends the clamped point to the remote
 * track at most every 1/30 s. Update then reports the point to a custom renderer if one is set, or
 * feeds the default trail effect. A track change, an invalid viewport or a failed submission
 * resets everything.
 */
using System.Diagnostics;

namespace Alnovia.SDK.Rendering;

internal sealed class TrajectoryGesture
{
  private TrajectoryPoint? active;
  private Guid activeId;
  private TrajectoryPoint? previous;
  private long lastSample;
  /// <summary>
  /// If the track's InteractionRevision no longer matches this, Update cancels the gesture.
  /// </summary>
  private long interactionRevision;

  internal bool Active => active is not null;
  internal DefaultTrajectoryEffect Effect { get; } = new();
  internal ITrajectoryEffectRenderer? Renderer { get; set; }

  internal bool Begin(TrajectoryPoint point, VideoViewport viewport, long revision)
  {
    // A point outside the viewport is rejected and leaves the current state untouched.
    if (!viewport.Contains(point)) return false;
    Effect.Reset();
    active = point;
    activeId = Guid.NewGuid();
    previous = null;
    // A zero timestamp makes the elapsed time huge, so the first Update submits at once.
    lastSample = 0;
    interactionRevision = revision;
    return true;
  }

  internal void Move(TrajectoryPoint point)
  {
    if (Active) active = point;
  }

  internal void End()
  {
    // previous is set only when RenderBegan was sent, so RenderEnded is sent only after a matching
    // begin.
    bool rendered = previous is not null;
    active = previous = null;
    Effect.End();
    if (rendered) Renderer?.RenderEnded(activeId);
  }

  internal void Reset()
  {
    End();
    Effect.Reset();
    Renderer?.Reset();
  }

  internal unsafe bool Update(RealtimeVideoTrack? track, VideoViewport viewport, bool force = false)
  {
    long now = Stopwatch.GetTimestamp();
    bool hasEffect = Effect.Advance(now);
    // Returns false only when there is neither a gesture nor a fading trail.
    if (!Active && !hasEffect) return false;
    if (track is null or { IsRemote: false } || !viewport.IsValid ||
        track.InteractionRevision != interactionRevision)
    {
      Reset();
      return true;
    }

    // After End only the trail remains, so nothing is submitted or sampled.
    if (active is not { } point) return hasEffect;
    point = viewport.Clamp(point);
    if (force || Stopwatch.GetElapsedTime(lastSample, now).TotalSeconds >= 1.0 / 30)
    {
      TrajectoryPoint* values = stackalloc TrajectoryPoint[1];
      values[0] = point;
      if (!track.TrySubmitInteraction(new ReadOnlySpan<TrajectoryPoint>(values, 1),
        viewport.Width, viewport.Height, viewport.VideoWidth, viewport.VideoHeight,
        viewport.Mirrored, viewport.Mode))
      {
        Reset();
        return true;
      }

      lastSample = now;
    }

    if (Renderer is { } renderer)
    {
      TrajectoryEffectSample sample = new(
        activeId, point, viewport.Normalize(point), (double)now / Stopwatch.Frequency);
      TrajectoryPoint? previousPoint = previous;
      previous = point;
      // With a renderer set, the default effect receives no samples. Unchanged points send no
      // RenderMoved.
      if (previousPoint is null) renderer.RenderBegan(sample);
      else if (previousPoint.Value != point) renderer.RenderMoved(sample);
      return true;
    }

    Effect.Sample(point, now);
    return true;
  }
}
