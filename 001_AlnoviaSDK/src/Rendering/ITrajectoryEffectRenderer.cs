namespace Alnovia.SDK.Rendering;

/// <summary>
/// Custom drawing target for the touch trail, used instead of the built-in DefaultTrajectoryEffect.
/// RenderEnded follows only a RenderBegan with the same id.
/// </summary>
public interface ITrajectoryEffectRenderer
{
  void RenderBegan(TrajectoryEffectSample sample);
  void RenderMoved(TrajectoryEffectSample sample);
  void RenderEnded(Guid id);
  void Reset();
}
