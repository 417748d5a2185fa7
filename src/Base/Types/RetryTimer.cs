namespace Shared.Base.Types;

/// <summary>
/// Decides when a periodic or retried step is due. Inactive: always due. Normal: due once the
/// timeout (plus any buffer) has passed since the last restart. ForceNeverTimeout: never due.
/// Reset returns to the behaviour given at construction and starts the wait again from now.
/// </summary>
public class RetryTimer
{
    public enum Behavior
    {
        Inactive,
        Normal,
        ForceNeverTimeout
    }

    private readonly Behavior _initialBehavior;
    private double _startSeconds;
    private double _bufferSeconds;

    public RetryTimer(TimePassed timeoutSec, Behavior behavior = Behavior.Inactive)
    {
        TimeoutSeconds = timeoutSec.Seconds;
        _initialBehavior = behavior;
        TimeoutBehavior = behavior;
        _startSeconds = Time.GetTimeInSecondsSinceStart().Seconds;
    }

    public Behavior TimeoutBehavior { get; set; }

    /// <summary>
    /// The wait of the current round, without the buffer.
    /// </summary>
    protected double TimeoutSeconds { get; set; }

    public bool HasTimedOut(Time currentTime)
    {
        return TimeoutBehavior switch
        {
            Behavior.Inactive => true,
            Behavior.ForceNeverTimeout => false,
            _ => currentTime.Seconds >= _startSeconds + TimeoutSeconds + _bufferSeconds
        };
    }

    public virtual void RestartTimer(Time currentTime, Behavior behavior = Behavior.Normal)
    {
        _startSeconds = currentTime.Seconds;
        _bufferSeconds = 0;
        TimeoutBehavior = behavior;
    }

    public virtual void Reset()
    {
        _startSeconds = Time.GetTimeInSecondsSinceStart().Seconds;
        _bufferSeconds = 0;
        TimeoutBehavior = _initialBehavior;
    }

    /// <summary>
    /// Lengthens the current wait. On an Inactive timer it starts a wait of just the buffer.
    /// </summary>
    public void AddTimeoutBuffer(TimePassed extra)
    {
        if (TimeoutBehavior == Behavior.Inactive)
        {
            TimeoutBehavior = Behavior.Normal;
            _startSeconds = Time.GetTimeInSecondsSinceStart().Seconds - TimeoutSeconds;
            _bufferSeconds = 0;
        }

        _bufferSeconds += extra.Seconds;
    }
}
