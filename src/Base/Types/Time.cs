using System.Diagnostics;

namespace Shared.Base.Types;

/// <summary>
/// A point on the process's monotonic clock, in seconds since the clock was first read.
/// </summary>
public readonly struct Time
{
    private static readonly long _start = Stopwatch.GetTimestamp();

    public Time(double seconds)
    {
        Seconds = seconds;
    }

    public double Seconds { get; }

    public static Time GetTimeInSecondsSinceStart() => new(Stopwatch.GetElapsedTime(_start).TotalSeconds);

    public override string ToString() => $"{Seconds:F1}s";
}
