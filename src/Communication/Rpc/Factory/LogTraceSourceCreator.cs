using System.Diagnostics;
using Shared.Debug;

namespace Shared.Communication.Rpc.Factory;

public static class LogTraceSourceCreator
{
    /// <summary>
    /// A trace source for JsonRpc.TraceSource whose events go to Log. Its level follows the log
    /// level at creation: message-level detail only when tracing.
    /// </summary>
    public static TraceSource CreateDefaultTraceSource(string name)
    {
        var level = Log.IsTraceEnabled ? SourceLevels.Verbose
            : Log.IsDebugEnabled ? SourceLevels.Information
            : SourceLevels.Warning;
        var traceSource = new TraceSource(name, level);
        traceSource.Listeners.Clear();
        traceSource.Listeners.Add(new LogTraceListener(name));
        return traceSource;
    }
}
