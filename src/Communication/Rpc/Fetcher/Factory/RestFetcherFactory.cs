namespace Shared.Communication.Rpc.Fetcher.Factory;

public static class RestFetcherFactory
{
    /// <summary>
    /// A fetcher for https://host:port. With a CA certificate (base64 DER or PEM) the server must
    /// chain to it; without one any server certificate is accepted, for the first CA download
    /// whose fingerprint the caller checks. sourceIp is read at each new connection; null lets the
    /// system choose.
    /// </summary>
    public static IRestFetcher Create(string host, int port, string? caCertificate, int apiVersion,
        int timeoutSeconds, Func<string?> sourceIp)
    {
        return new RestFetcher(host, port, caCertificate, apiVersion, timeoutSeconds, sourceIp);
    }
}
