/*
 * Sends JSON requests to one host over HTTPS and turns every failure into the exception types
 * IRestFetcher promises. One HttpClient serves all calls, and ResetConnection swaps it under a
 * lock. Its handler and Connect both open sockets through ConnectSocketAsync, so the optional
 * source-address binding applies to each connection, and both check the server through
 * ValidateServerCertificate. That callback records a pinned-CA rejection in _caRejected, and
 * MapException reads it to tell a CA mismatch from other TLS failures.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Shared.Communication.Rpc.Fetcher.Factory;
using Shared.Debug;
using Shared.Http;
using Shared.Http.Exceptions;
using Shared.Ssl.Exceptions;

namespace Shared.Communication.Rpc.Fetcher;

/// <summary>
/// IRestFetcher over HttpClient, pinned to one CA: the server certificate must chain to it.
/// </summary>
public class RestFetcher : IRestFetcher
{
    private const string ApiVersionHeader = "Api-Version";

    /// <summary>
    /// camelCase names, case-insensitive reading, enums as camelCase names (numbers accepted).
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) }
    };

    private readonly string _host;
    private readonly int _port;
    /// <summary>
    /// Null when the CA string is null or empty.
    /// </summary>
    private readonly X509Certificate2? _caCertificate;
    private readonly int _apiVersion;
    private readonly TimeSpan _timeout;
    private readonly Func<string?> _sourceIp;
    private readonly object _lock = new();
    /// <summary>
    /// Replaced by ResetConnection; read and written only under _lock.
    /// </summary>
    private HttpClient _client;
    /// <summary>
    /// Set by the validation callback when the chain fails against the pinned CA; cleared by
    /// MapException when it reports that failure.
    /// </summary>
    private bool _caRejected;

    public RestFetcher(string host, int port, string? caCertificate, int apiVersion, int timeoutSeconds, Func<string?> sourceIp)
    {
        _host = host;
        _port = port;
        // A malformed CA string throws here, from LoadCertificate.
        _caCertificate = string.IsNullOrEmpty(caCertificate) ? null : LoadCertificate(caCertificate);
        _apiVersion = apiVersion;
        // Zero or a negative value falls back to 30 seconds; e.g. 0 gives 30 s, 10 gives 10 s.
        _timeout = TimeSpan.FromSeconds(timeoutSeconds > 0 ? timeoutSeconds : 30);
        _sourceIp = sourceIp;
        _client = CreateClient();
    }

    public void Connect()
    {
        try
        {
            using var cts = new CancellationTokenSource(_timeout);
            // Uses its own socket, not the HttpClient pool, so nothing is sent and no connection
            // is kept; one token bounds DNS lookup, TCP connect and handshake together.
            using var socket = ConnectSocketAsync(new DnsEndPoint(_host, _port), cts.Token).AsTask().GetAwaiter().GetResult();
            // ownsSocket is false because the socket's own using disposes it.
            using var stream = new SslStream(new NetworkStream(socket, ownsSocket: false));
            stream.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
            {
                TargetHost = _host,
                RemoteCertificateValidationCallback = ValidateServerCertificate
            }, cts.Token).GetAwaiter().GetResult();
        }
        catch (Exception e)
        {
            // Timeouts, socket errors and TLS rejections are mapped the same way as in Send.
            throw MapException(e);
        }
    }

    public void ResetConnection()
    {
        lock (_lock)
        {
            // Disposing the old client closes its pooled connections; the new client starts with
            // an empty pool.
            _client.Dispose();
            _client = CreateClient();
        }
    }

    public TOut Fetch<TOut, TIn>(string location, TIn data, AuthorizationHeader header, int extraTimeout) where TOut : new()
    {
        // Splits at the first colon, e.g. "GET:/api/items?x=1" gives method GET and
        // "/api/items?x=1", resolved against BaseAddress.
        var separator = location.IndexOf(':');
        var method = new HttpMethod(location[..separator]);
        using var request = new HttpRequestMessage(method, location[(separator + 1)..]);
        if (data != null)
        {
            // Serialized by the runtime type, so a derived contract keeps its own fields.
            request.Content = new StringContent(JsonSerializer.Serialize(data, data.GetType(), JsonOptions),
                Encoding.UTF8, "application/json");
        }

        var body = Send(request, header, extraTimeout);
        if (string.IsNullOrWhiteSpace(body))
        {
            // An empty or whitespace body yields default(TOut), null for reference types, without
            // parsing.
            return default;
        }

        try
        {
            return JsonSerializer.Deserialize<TOut>(body, JsonOptions);
        }
        catch (JsonException e)
        {
            throw new FormatException($"Answer of '{location}' is not valid JSON. {e.Message}", e);
        }
    }

    public void Upload(string uri, string filePath, AuthorizationHeader header)
    {
        // The file stream is the request body and is disposed after the send; the answer body is
        // read but not used.
        using var file = File.OpenRead(filePath);
        using var request = new HttpRequestMessage(HttpMethod.Post, uri)
        {
            Content = new StreamContent(file)
        };
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
        Send(request, header, 0);
    }

    public void Dispose()
    {
        _client.Dispose();
    }

    private string Send(HttpRequestMessage request, AuthorizationHeader? header, int extraTimeout)
    {
        // TryAddWithoutValidation adds the value as given, without parsing the header.
        if (header?.Authorization != null)
        {
            request.Headers.TryAddWithoutValidation("Authorization", header.Authorization);
        }

        HttpClient client;
        lock (_lock)
        {
            // Only the reference is taken under the lock, so a request keeps the client it started
            // with.
            client = _client;
        }

        try
        {
            // HttpClient.Timeout is infinite, so this token is the only limit and covers both
            // sending and reading the body; e.g. 30 s plus an extraTimeout of 15 gives 45 s.
            using var cts = new CancellationTokenSource(_timeout + TimeSpan.FromSeconds(extraTimeout));
            using var response = client.Send(request, cts.Token);
            using var reader = new StreamReader(response.Content.ReadAsStream(cts.Token));
            // The body is read before the status check so error answers can supply their message.
            var body = reader.ReadToEnd();
            if (response.IsSuccessStatusCode)
            {
                return body;
            }

            throw CreateHttpException(response, body);
        }
        catch (HttpException)
        {
            // Status exceptions pass through unchanged instead of going through MapException.
            throw;
        }
        catch (Exception e)
        {
            throw MapException(e);
        }
    }

    private static HttpException CreateHttpException(HttpResponseMessage response, string body)
    {
        var status = (int)response.StatusCode;
        // Message precedence: the JSON "message" field, then the reason phrase, then text such as
        // "HTTP 418".
        var message = ReadErrorMessage(body) ?? response.ReasonPhrase ?? $"HTTP {status}";
        Log.Debug($"Request '{response.RequestMessage?.RequestUri?.AbsolutePath}' answered {status}: {message}");
        // Statuses not listed here, such as 3xx codes other than 303, become a generic
        // HttpResponseException with the code and the response.
        return status switch
        {
            303 => new HttpSeeOtherException(message, body, response.Headers.Location?.ToString()),
            401 => new HttpUnauthorizedException(message, body),
            402 => new HttpLicenseException(message, body),
            403 => new HttpForbiddenException(message, body),
            404 => new HttpNotFoundException(message, body),
            405 => new HttpNotAllowedException(message, body),
            406 => new HttpNotAcceptableException(message, body),
            409 => new HttpConflictException(message, body),
            412 => new HttpPreconditionFailedException(message, body),
            422 => new HttpUnprocessableEntityException(message, body),
            500 => new HttpInternalServerError(message, body),
            502 => new HttpBadGatewayException(message, body),
            503 => new HttpServiceUnavailableException(message, body),
            _ => new HttpResponseException(new HttpResponseCode(status), response, body)
        };
    }

    /// <summary>
    /// The "message" of a JSON error body, or null.
    /// </summary>
    private static string? ReadErrorMessage(string body)
    {
        try
        {
            // An empty or non-JSON body makes Parse throw JsonException, which gives null.
            using var document = JsonDocument.Parse(body);
            return document.RootElement.ValueKind == JsonValueKind.Object &&
                   document.RootElement.TryGetProperty("message", out var message) &&
                   message.ValueKind == JsonValueKind.String
                ? message.GetString()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private Exception MapException(Exception e)
    {
        // Only one level of AggregateException is unwrapped.
        if (e is AggregateException { InnerException: not null } aggregate)
        {
            e = aggregate.InnerException;
        }

        // A TLS failure after the callback rejected the chain becomes
        // CertificateInvalidException(true), and the flag is cleared so the next failure is judged
        // afresh.
        if (_caRejected && HasInner<AuthenticationException>(e))
        {
            _caRejected = false;
            return new CertificateInvalidException(true);
        }

        // Other TLS failures, such as a name mismatch or no certificate, give
        // CertificateInvalidException(false). This check runs before the type switch because the
        // AuthenticationException can arrive wrapped in HttpRequestException, which would
        // otherwise become IOException.
        if (HasInner<AuthenticationException>(e))
        {
            return new CertificateInvalidException(false);
        }

        // OperationCanceledException covers both the per-request and the connect timeouts; any
        // other exception type is returned unchanged.
        return e switch
        {
            OperationCanceledException => new IOException($"Connection to '{_host}:{_port}' timed out.", e),
            HttpRequestException or SocketException or IOException => new IOException(
                $"Connection to '{_host}:{_port}' failed. {e.Message}", e),
            _ => e
        };
    }

    private static bool HasInner<T>(Exception? e) where T : Exception
    {
        // Walks e and its InnerException chain; a null start gives false.
        for (; e != null; e = e.InnerException)
        {
            if (e is T)
            {
                return true;
            }
        }

        return false;
    }

    private HttpClient CreateClient()
    {
        // ConnectCallback sends every new pooled connection through ConnectSocketAsync, so source
        // binding and family filtering apply to HTTP requests too.
        var handler = new SocketsHttpHandler
        {
            ConnectTimeout = _timeout,
            ConnectCallback = (context, token) => ConnectSocketStreamAsync(context.DnsEndPoint, token),
            SslOptions = new SslClientAuthenticationOptions
            {
                RemoteCertificateValidationCallback = ValidateServerCertificate
            }
        };
        // BaseAddress lets Fetch pass relative paths; the infinite Timeout leaves Send's token as
        // the only limit.
        var client = new HttpClient(handler)
        {
            BaseAddress = new UriBuilder(Uri.UriSchemeHttps, _host, _port).Uri,
            Timeout = Timeout.InfiniteTimeSpan
        };
        client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        // A new client is built after each ResetConnection, so these default headers are set again
        // each time.
        client.DefaultRequestHeaders.Add(ApiVersionHeader, _apiVersion.ToString());
        return client;
    }

    private async ValueTask<Stream> ConnectSocketStreamAsync(DnsEndPoint endPoint, CancellationToken token)
    {
        return new NetworkStream(await ConnectSocketAsync(endPoint, token), ownsSocket: true);
    }

    private async ValueTask<Socket> ConnectSocketAsync(DnsEndPoint endPoint, CancellationToken token)
    {
        // The source address is read at each connect; null or unparsable text means no binding.
        IPAddress.TryParse(_sourceIp?.Invoke(), out var source);
        var addresses = await Dns.GetHostAddressesAsync(endPoint.Host, token);
        if (source != null)
        {
            // Only addresses of the source's family are kept, e.g. an IPv4 source drops IPv6
            // results; if none remain, HostNotFound is thrown, which MapException reports as
            // IOException.
            addresses = addresses.Where(address => address.AddressFamily == source.AddressFamily).ToArray();
        }

        if (addresses.Length == 0)
        {
            throw new SocketException((int)SocketError.HostNotFound);
        }

        // The socket takes the family of the first address; NoDelay turns off Nagle's algorithm.
        var socket = new Socket(addresses[0].AddressFamily, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
        try
        {
            if (source != null)
            {
                // Port 0 lets the system pick the local port.
                socket.Bind(new IPEndPoint(source, 0));
            }

            // Given the address array, ConnectAsync tries the addresses in order until one
            // connects.
            await socket.ConnectAsync(addresses, endPoint.Port, token);
            return socket;
        }
        catch
        {
            // A failed connect disposes the socket before rethrowing.
            socket.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Without a pinned CA any certificate passes. With one, the server certificate must chain to
    /// it alone (system roots are not consulted) and name the host.
    /// </summary>
    private bool ValidateServerCertificate(object sender, X509Certificate? certificate, X509Chain? chain, SslPolicyErrors errors)
    {
        if (_caCertificate == null)
        {
            return true;
        }

        if (certificate == null)
        {
            return false;
        }

        using var pinnedChain = new X509Chain();
        // Revocation is not checked, so no revocation lists are fetched during the handshake.
        pinnedChain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        pinnedChain.ChainPolicy.CustomTrustStore.Add(_caCertificate);
        pinnedChain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        if (chain != null)
        {
            // Extra certificates of the platform's chain are copied in so intermediates it holds
            // can complete the path to the pinned CA.
            pinnedChain.ChainPolicy.ExtraStore.AddRange(chain.ChainPolicy.ExtraStore);
        }

        // Builds from a new X509Certificate2 made from the raw bytes, which the using disposes.
        using var serverCertificate = X509CertificateLoader.LoadCertificate(certificate.GetRawCertData());
        if (!pinnedChain.Build(serverCertificate))
        {
            Log.Warn($"Server certificate of '{_host}' does not chain to the pinned CA: " +
                     string.Join(", ", pinnedChain.ChainStatus.Select(status => status.Status)));
            // Only this failure sets the flag; the name mismatch below does not, so it maps to
            // CertificateInvalidException(false).
            _caRejected = true;
            return false;
        }

        // Other policy errors, such as the platform's own chain errors, are not consulted because
        // the pinned chain took over that check.
        if ((errors & SslPolicyErrors.RemoteCertificateNameMismatch) != 0)
        {
            Log.Warn($"Server certificate does not name '{_host}'.");
            return false;
        }

        return true;
    }

    private static X509Certificate2 LoadCertificate(string certificate)
    {
        // Text with a PEM marker is read as PEM; anything else is read as base64 DER, where bad
        // base64 throws FormatException.
        return certificate.Contains("-----BEGIN", StringComparison.Ordinal)
            ? X509Certificate2.CreateFromPem(certificate)
            : X509CertificateLoader.LoadCertificate(Convert.FromBase64String(certificate));
    }
}
