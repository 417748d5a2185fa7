namespace Shared.Client.App.Interfaces;

public class TimeoutSettings
{
    /// <summary>
    /// Seconds the connecting status may last before it is reported.
    /// </summary>
    public int ConnectingStatusTimeout { get; set; } = 60;
}
