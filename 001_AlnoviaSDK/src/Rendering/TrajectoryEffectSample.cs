/*
 * Snapshot of one gesture point, with Stopwatch-based time in seconds.
 */
namespace Alnovia.SDK.Rendering;

public readonly record struct TrajectoryEffectSample(
  Guid Id,
  TrajectoryPoint Location,
  TrajectoryPoint NormalizedLocation,
  double TimestampSeconds);
