using System.Net;

namespace Shared.Utility.Url;

public static class DNSLookup
{
    /// <summary>
    /// Resolves a host name, waiting at most timeoutSeconds. A failed lookup throws an
    /// AggregateException around the SocketException; a timeout throws IOException.
    /// </summary>
    public static void Resolve(string host, int timeoutSeconds, out IPHostEntry hostInfo)
    {
        var lookup = Dns.GetHostEntryAsync(host);
        if (!lookup.Wait(TimeSpan.FromSeconds(timeoutSeconds)))
            throw new IOException($"Lookup of '{host}' timed out after {timeoutSeconds} seconds.");
        hostInfo = lookup.Result;
    }
}
