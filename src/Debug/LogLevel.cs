namespace Shared.Debug;

/// <summary>
/// Log levels, from the most verbose to the least. The numbers are also the native proxy's levels.
/// </summary>
public enum LogLevel
{
    Trace = 0,
    Dump = 1,
    Debug = 2,
    Info = 3,
    Warn = 4,
    Error = 5,
    Fatal = 6
}
