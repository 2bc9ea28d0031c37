namespace Alnovia.SDK;

/// <summary>Normalized image-plane point used by remote interaction.</summary>
public readonly record struct TrajectoryPoint(double X, double Y);
