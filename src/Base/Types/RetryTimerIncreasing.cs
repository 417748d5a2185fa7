namespace Shared.Base.Types;

/// <summary>
/// A retry timer whose wait doubles on each restart, from minTimeSec up to maxTimeSec; Reset
/// starts again from minTimeSec.
/// </summary>
public class RetryTimerIncreasing : RetryTimer
{
    private readonly double _minSeconds;
    private readonly double _maxSeconds;
    private bool _restarted;

    public RetryTimerIncreasing(TimePassed minTimeSec, TimePassed maxTimeSec, Behavior behavior = Behavior.Inactive)
        : base(minTimeSec, behavior)
    {
        _minSeconds = minTimeSec.Seconds;
        _maxSeconds = Math.Max(minTimeSec.Seconds, maxTimeSec.Seconds);
    }

    public override void RestartTimer(Time currentTime, Behavior behavior = Behavior.Normal)
    {
        // The first restart after construction or Reset waits the minimum; each further one doubles.
        TimeoutSeconds = _restarted ? Math.Min(TimeoutSeconds * 2, _maxSeconds) : _minSeconds;
        _restarted = true;
        base.RestartTimer(currentTime, behavior);
    }

    public override void Reset()
    {
        TimeoutSeconds = _minSeconds;
        _restarted = false;
        base.Reset();
    }
}
