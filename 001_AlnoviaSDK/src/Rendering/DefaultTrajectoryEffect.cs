/*
 * Draws a fading trail behind a moving point, plus a head marker with pulsing rings and orbiting
 * particles. Sample turns successive points into strokes and moves the head, Advance drops strokes
 * older than TrailLifetime, End removes the head and Reset also clears the trail. Stroke opacity
 * and the head's ring and particle sprites are computed on demand from Stopwatch timestamps, so
 * each draw passes in the current time.
 */
using System.Diagnostics;

namespace Alnovia.SDK.Rendering;

internal sealed class DefaultTrajectoryEffect
{
  internal const byte GreenBlue = 100;
  internal const double CoreWidth = 3;
  internal const double CoreOpacity = 0.82;
  internal const double OuterRadius = 15;
  internal const double InnerRadius = 8;
  internal const double RingWidth = 2;
  internal const double HeadRadius = 5;
  internal const double HeadGlowRadius = 16;
  /// <summary>
  /// At this age Opacity gives 0.95^64, about 0.037, so strokes are almost invisible when Advance
  /// removes them.
  /// </summary>
  internal const double TrailLifetime = 1.0666666666666667;
  /// <summary>
  /// Each stop is an offset and opacity pair, and the two band glows peak at the midpoint offset
  /// 0.5.
  /// </summary>
  private static readonly GradientStop[] OuterGlowStops = [new(0, 0), new(0.2, 0.06), new(0.5, 0.22), new(0.8, 0.06), new(1, 0)];
  private static readonly GradientStop[] InnerGlowStops = [new(0, 0), new(0.2, 0.16), new(0.5, 0.52), new(0.8, 0.16), new(1, 0)];
  private static readonly GradientStop[] HeadGlowStops = [new(0, 0.9), new(0.4, 0.54), new(1, 0)];
  private static readonly GradientStop[] ParticleGlowStops = [new(0, 1), new(1, 0)];

  internal static ReadOnlySpan<GradientStop> OuterGlow => OuterGlowStops;
  internal static ReadOnlySpan<GradientStop> InnerGlow => InnerGlowStops;
  internal static ReadOnlySpan<GradientStop> HeadGlow => HeadGlowStops;
  internal static ReadOnlySpan<GradientStop> ParticleGlow => ParticleGlowStops;

  private readonly List<Stroke> strokes = [];
  internal IReadOnlyList<Stroke> Strokes => strokes;
  internal Pointer? Head { get; private set; }

  internal void Sample(TrajectoryPoint point, long now)
  {
    // The first sample only places the head and records its start time, so no stroke is made.
    if (Head is not { } head) { Head = new(point, now); return; }
    Stroke stroke = new(head.Center, point, now);
    double dx = point.X - head.Center.X;
    double dy = point.Y - head.Center.Y;
    // Steps shorter than half a unit (squared distance 0.25) are dropped and the head stays, so
    // small steps add up until they make a stroke.
    if (dx * dx + dy * dy < 0.25) return;
    strokes.Add(stroke);
    // The with expression keeps Started, so the ring and particle animations keep their phase as
    // the head moves.
    Head = head with { Center = point };
  }

  internal bool Advance(long now)
  {
    int index = 0;
    // Removal stops at the first stroke that is still young, so it relies on strokes arriving in
    // time order.
    while (index < strokes.Count &&
      Stopwatch.GetElapsedTime(strokes[index].Time, now).TotalSeconds >= TrailLifetime) index++;
    if (index > 0) strokes.RemoveRange(0, index);
    // Returns true also on the call that removes the last strokes, so the caller still sees a
    // change then.
    return index > 0 || strokes.Count > 0;
  }

  internal void End() => Head = null;

  internal void Reset()
  {
    End();
    strokes.Clear();
  }

  internal readonly record struct Stroke(TrajectoryPoint From, TrajectoryPoint To, long Time)
  {
    internal double Length
    {
      get
      {
        double dx = To.X - From.X;
        double dy = To.Y - From.Y;
        return Math.Sqrt(dx * dx + dy * dy);
      }
    }

    /// <summary>
    /// Angle is in degrees, from -180 to 180.
    /// </summary>
    internal double Angle => Math.Atan2(To.Y - From.Y, To.X - From.X) * 180 / Math.PI;
    /// <summary>
    /// Opacity falls by a factor of 0.95 every 1/60 s; after 0.5 s it is 0.95^30, about 0.21.
    /// </summary>
    internal double Opacity(long now) => Math.Pow(0.95, Stopwatch.GetElapsedTime(Time, now).TotalSeconds * 60);
  }

  internal readonly record struct Sprite(TrajectoryPoint Center, double Radius, double Opacity);

  internal readonly record struct GradientStop(double Offset, double Opacity);

  internal readonly record struct Pointer(TrajectoryPoint Center, long Started)
  {
    internal Sprite Ring(int index, long now)
    {
      // The cycle runs from 0 to 1 with a period of 1/1.2 s, and each ring is half a period apart.
      // Ring 0 spans radius 14 to 22 and opacity 0.25 to 0.5, and ring 1 spans 32 to 40 and 0.2 to
      // 0.4.
      double cycle = (Math.Sin((Stopwatch.GetElapsedTime(Started, now).TotalSeconds * 1.2 + index * 0.5) * Math.Tau) + 1) / 2;
      return new(Center, 14 + index * 18 + cycle * 8, 0.5 * (1 - index * 0.2) * (0.5 + cycle * 0.5));
    }

    internal Sprite Particle(int index, long now)
    {
      double elapsed = Stopwatch.GetElapsedTime(Started, now).TotalSeconds;
      // Indices 0 to 3 start a quarter turn apart at radius 22, even ones turning one way and odd
      // ones the other at 0.06 rad/s.
      double angle = index / 4.0 * Math.Tau + elapsed * 0.06 * (index % 2 == 0 ? 1 : -1);
      return new(new(Center.X + Math.Cos(angle) * 22, Center.Y + Math.Sin(angle) * 22), 6,
        0.6 * (0.6 + Math.Sin(elapsed * 3 + index) * 0.4));
    }
  }
}
