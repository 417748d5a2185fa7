namespace Shared.Base.Types;

/// <summary>
/// A duration in seconds; ints and doubles convert to it implicitly.
/// </summary>
public readonly struct TimePassed
{
    public TimePassed(double seconds)
    {
        Seconds = seconds;
    }

    public double Seconds { get; }

    public static implicit operator TimePassed(double seconds) => new(seconds);

    public override string ToString() => $"{Seconds:F1}s";
}
