// Stand-in for the native TLS/tunnel shim (OpenSSL-based gateway tunnels, zlib packing, multi-user filter); tunnels are [proxy].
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
            return "managed stand-in TLS shim (.NET SslStream)";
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
            throw new NotImplementedException("[proxy]");
        }

        public static void shim_disconnect(uint tunnel)
        {
        }

        public static int shim_write(uint tunnel, byte[] buffer, int length)
        {
            throw new NotImplementedException("[proxy]");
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
