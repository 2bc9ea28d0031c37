/*
 * Seconds divides Value by Timescale, e.g. 1500 over 1000 is 1.5; a non-positive timescale gives
 * null.
 */
namespace Alnovia.SDK;

public readonly record struct MediaTime(long Value, int Timescale)
{
    public double? Seconds => Timescale > 0 ? (double)Value / Timescale : null;
}
