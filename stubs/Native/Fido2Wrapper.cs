// Stand-in for the native FIDO2 security-key shim (libfido2-based); logging setter only, key operations are [mfa].
namespace Shared.FIDO2
{
    public static class Fido2Wrapper
    {
        public delegate void LogCallback(string text);

        public enum Fido2ShimLogLevel
        {
            Level0,
            Level1,
            Level2
        }

        private static readonly object _lock = new object();
        private static LogCallback? _logCallback;
        private static Fido2ShimLogLevel _logLevel;

        public static void shim_fido2_set_log_callback(LogCallback callback, Fido2ShimLogLevel level)
        {
            lock (_lock)
            {
                _logCallback = callback;
                _logLevel = level;
            }

            callback?.Invoke($"log callback set, level {level}");
        }
    }
}
