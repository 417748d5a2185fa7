// Stand-in for the native TLS/tunnel shim (OpenSSL-based gateway tunnels, zlib packing, multi-user filter). A tunnel
// is a plain TCP connection to the gateway (no TLS, no SPA knock, TCP only) carrying frames of a 4-byte header
// (type, subtype, big-endian length of the rest) and their payload.
using System.Net.Sockets;
using Shared.Base.Utility;
using Shared.Vpn;

namespace Shared.Ssl
{
    public static class SslWrapper
    {
        public delegate void LogCallback(string text);

        public enum ShimLogLevel
        {
            Level0,
            Level1,
            Level2,
            Level3
        }

        public enum ShimMumResult
        {
            OK,
            NO_DLL,
            FAILED
        }

        private const byte Uncompressed = 0x00;
        private const byte ZlibCompression = 0x02;

        private static readonly object _lock = new object();
        private static LogCallback? _logCallback;
        private static ShimLogLevel _logLevel;
        private static readonly Dictionary<uint, TcpClient> _tunnels = new Dictionary<uint, TcpClient>();
        private static uint _lastTunnel;

        public static void shim_set_log_callback(LogCallback callback, ShimLogLevel level)
        {
            lock (_lock)
            {
                _logCallback = callback;
                _logLevel = level;
            }
        }

        public static string shim_get_ssl_version()
        {
            return "managed stand-in TLS shim (plain TCP tunnels)";
        }

        public static void shim_log_device(string message)
        {
            LogCallback? callback;
            lock (_lock)
            {
                callback = _logCallback;
            }

            callback?.Invoke(message);
        }

        /// <summary>
        /// There is no multi-user filter here.
        /// </summary>
        public static ShimMumResult shim_mum_enable()
        {
            return ShimMumResult.NO_DLL;
        }

        public static void shim_mum_add_mapping(string ip)
        {
        }

        public static void shim_mum_remove_mapping()
        {
        }

        public static uint shim_connect(string siteName, string host, string ip, int port, int timeoutSeconds,
            bool verifyHost, bool useDtls, bool useQuic, string p12, string ca, string? spaMode, string? spaName,
            string? spaKey, string? challengeResponseType, string clientVersion, out VpnDriverError error)
        {
            error = default;
            var client = new TcpClient();
            try
            {
                if (useDtls || useQuic)
                {
                    throw new NotSupportedException("only TLS over TCP is supported");
                }

                if (!client.ConnectAsync(ip == "" ? host : ip, port).Wait(TimeSpan.FromSeconds(timeoutSeconds)))
                {
                    throw new TimeoutException("timed out");
                }
            }
            catch (Exception e) when (e is AggregateException or SocketException or TimeoutException or NotSupportedException)
            {
                client.Dispose();
                shim_log_device($"connect of '{siteName}' to {ip}:{port} failed: {e.GetBaseException().Message}");
                error.VpnErrorCode = VpnErrorCode.ConnectionFailed;
                return 0;
            }

            lock (_lock)
            {
                _tunnels[++_lastTunnel] = client;
                return _lastTunnel;
            }
        }

        public static void shim_disconnect(uint tunnel)
        {
            lock (_lock)
            {
                if (_tunnels.Remove(tunnel, out var client))
                {
                    client.Dispose();
                }
            }
        }

        public static int shim_write(uint tunnel, byte[] buffer, int length)
        {
            try
            {
                var stream = Stream(tunnel);
                lock (stream)
                {
                    stream.Write(buffer, 0, length);
                }

                return length;
            }
            catch (Exception e) when (e is IOException or ObjectDisposedException or InvalidOperationException)
            {
                return -1;
            }
        }

        /// <summary>
        /// The next frame from the gateway; null when the tunnel is closed.
        /// </summary>
        internal static byte[]? ReadFrame(uint tunnel)
        {
            try
            {
                var stream = Stream(tunnel);
                var header = new byte[4];
                stream.ReadExactly(header);
                var frame = new byte[4 + header[2] * 256 + header[3]];
                header.CopyTo(frame, 0);
                stream.ReadExactly(frame, 4, frame.Length - 4);
                return frame;
            }
            catch (Exception e) when (e is IOException or ObjectDisposedException or InvalidOperationException)
            {
                return null;
            }
        }

        private static NetworkStream Stream(uint tunnel)
        {
            lock (_lock)
            {
                return _tunnels.TryGetValue(tunnel, out var client)
                    ? client.GetStream()
                    : throw new InvalidOperationException($"no tunnel {tunnel}");
            }
        }

        /// <summary>
        /// Packs input into output at outputOffset; returns the packed length, or 0 or less when
        /// the type is unknown or the result does not fit in outputCapacity.
        /// </summary>
        public static int shim_pack(byte compressionType, byte[] input, int inputLength, byte[] output,
            int outputOffset, int outputCapacity)
        {
            byte[] packed;
            if (compressionType == Uncompressed)
            {
                packed = input.AsSpan(0, inputLength).ToArray();
            }
            else if (compressionType == ZlibCompression)
            {
                packed = Zlib.Pack(input.AsSpan(0, inputLength));
            }
            else
            {
                return -1;
            }

            if (packed.Length > outputCapacity || outputOffset + packed.Length > output.Length)
                return 0;
            packed.CopyTo(output, outputOffset);
            return packed.Length;
        }

        /// <summary>
        /// Unpacks input into output; returns the unpacked length, or less than 0 on failure or
        /// when it does not fit in outputCapacity.
        /// </summary>
        public static int shim_unpack(byte compressionType, byte[] input, int inputOffset, int inputLength,
            byte[] output, int outputCapacity)
        {
            try
            {
                byte[] unpacked;
                if (compressionType == Uncompressed)
                {
                    unpacked = input.AsSpan(inputOffset, inputLength).ToArray();
                }
                else if (compressionType == ZlibCompression)
                {
                    unpacked = Zlib.Unpack(input, inputOffset, inputLength);
                }
                else
                {
                    return -1;
                }

                if (unpacked.Length > Math.Min(outputCapacity, output.Length))
                    return -1;
                unpacked.CopyTo(output, 0);
                return unpacked.Length;
            }
            catch (InvalidDataException)
            {
                return -1;
            }
        }
    }
}
