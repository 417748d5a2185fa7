/*
 * Bridges System.Diagnostics tracing to Log. Every overload reduces its input to one text line
 * tagged with the link name, and the event type picks the log level.
 */
using System.Diagnostics;
using Shared.Debug;

namespace Shared.Communication.Rpc.Factory;

/// <summary>
/// Writes StreamJsonRpc trace events to Log, prefixed with the link's name.
/// </summary>
public class LogTraceListener : TraceListener
{
    private readonly string _name;

    public LogTraceListener(string name)
    {
        _name = name;
    }

    public override void TraceEvent(TraceEventCache? eventCache, string source, TraceEventType eventType, int id, string? message)
    {
        var line = $"[{_name}] {message}";
        switch (eventType)
        {
            // Critical and Error map to Error, Warning to Warn, Information to Debug; Verbose and
            // activity events such as Start and Stop fall through to Trace.
            case TraceEventType.Critical:
            case TraceEventType.Error:
                Log.Error(line);
                break;
            case TraceEventType.Warning:
                Log.Warn(line);
                break;
            case TraceEventType.Information:
                Log.Debug(line);
                break;
            default:
                Log.Trace(line);
                break;
        }
    }

    public override void TraceEvent(TraceEventCache? eventCache, string source, TraceEventType eventType, int id,
        string? format, params object?[]? args)
    {
        // With no arguments the format is passed through unformatted, so braces in a plain message
        // cannot make string.Format throw; a null format with arguments formats as empty text.
        TraceEvent(eventCache, source, eventType, id, args == null || args.Length == 0 ? format : string.Format(format ?? "", args));
    }

    public override void TraceData(TraceEventCache? eventCache, string source, TraceEventType eventType, int id, object? data)
    {
        // Data is logged through ToString; null data logs only the prefix.
        TraceEvent(eventCache, source, eventType, id, data?.ToString());
    }

    /// <summary>
    /// Raw writes carry no event type, so they always log at Trace.
    /// </summary>
    public override void Write(string? message)
    {
        Log.Trace($"[{_name}] {message}");
    }

    public override void WriteLine(string? message)
    {
        Log.Trace($"[{_name}] {message}");
    }
}
