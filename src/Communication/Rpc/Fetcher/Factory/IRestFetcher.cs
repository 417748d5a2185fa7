namespace Shared.Communication.Rpc.Fetcher.Factory;

/// <summary>
/// JSON over HTTPS to one server. A status outside 2xx throws the matching
/// Shared.Http.Exceptions type with the body; a network failure throws IOException; a server
/// certificate that does not chain to the pinned CA throws CertificateInvalidException; an
/// unreadable answer throws FormatException.
/// </summary>
public interface IRestFetcher : IDisposable
{
    /// <summary>
    /// Opens a TLS connection once to check that the server is reachable and trusted.
    /// </summary>
    void Connect();

    /// <summary>
    /// Drops the pooled connections; the next request connects again.
    /// </summary>
    void ResetConnection();

    /// <summary>
    /// location is "METHOD:/path?query". A null data sends no body, a null header no
    /// Authorization; extraTimeout adds seconds to the request timeout. An empty answer gives
    /// default(TOut).
    /// </summary>
    TOut Fetch<TOut, TIn>(string location, TIn data, AuthorizationHeader header, int extraTimeout) where TOut : new();

    /// <summary>
    /// Posts the file as the request body.
    /// </summary>
    void Upload(string uri, string filePath, AuthorizationHeader header);
}
