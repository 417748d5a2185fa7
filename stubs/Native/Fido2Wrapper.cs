// Stand-in for the native FIDO2 security-key shim (libfido2-based): one security key, always plugged in
// and touched at once. It makes a P-256 key for each registration and signs the challenge it is given
// ("rpId.challenge.uv") with the key it made for that relying party. Its PIN is the first one it is given,
// as a new key's PIN is set at its first use; a challenge that requires user verification needs it.
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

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
        private static readonly Dictionary<string, (string RpId, ECDsa Key)> _credentials = new();
        private static LogCallback? _logCallback;
        private static Fido2ShimLogLevel _logLevel;
        private static string? _pin;

        public static void shim_fido2_set_log_callback(LogCallback callback, Fido2ShimLogLevel level)
        {
            lock (_lock)
            {
                _logCallback = callback;
                _logLevel = level;
            }

            callback?.Invoke($"log callback set, level {level}");
        }

        /// <summary>
        /// Makes a credential: its id, public key (base64 SubjectPublicKeyInfo) and signature.
        /// </summary>
        public static string? shim_fido2_register(string challengeJson, out Fido2Error error) =>
            Answer(challengeJson, true, out error);

        /// <summary>
        /// Signs with a credential of the challenge's allowCredentials that this key made.
        /// </summary>
        public static string? shim_fido2_authenticate(string challengeJson, out Fido2Error error) =>
            Answer(challengeJson, false, out error);

        private static string? Answer(string challengeJson, bool register, out Fido2Error error)
        {
            lock (_lock)
            {
                var request = JsonNode.Parse(challengeJson)!;
                var rpId = (string)request["rpId"]!;
                var pin = (string?)request["pin"];
                var code = Fido2ErrorCode.NoError;
                if (pin == null && (string?)request["userVerification"] == "required")
                {
                    code = Fido2ErrorCode.FidoErrPinRequired;
                }
                else if (pin != null && pin != (_pin ??= pin))
                {
                    code = Fido2ErrorCode.FidoErrPinInvalid;
                }

                var id = register
                    ? Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(16))
                    : request["allowCredentials"]?.AsArray().Select(credential => (string?)credential)
                        .FirstOrDefault(credential => credential != null && _credentials.TryGetValue(credential, out var made) && made.RpId == rpId);
                if (code == Fido2ErrorCode.NoError && id == null)
                {
                    code = Fido2ErrorCode.FidoErrNoCredentials;
                }

                error = new Fido2Error { error_code = code, error_text = code.ToString() };
                _logCallback?.Invoke($"{(register ? "register" : "authenticate")} for '{rpId}': {code}");
                if (code != Fido2ErrorCode.NoError)
                {
                    return null;
                }

                if (register)
                {
                    _credentials[id!] = (rpId, ECDsa.Create(ECCurve.NamedCurves.nistP256));
                }

                var key = _credentials[id!].Key;
                var signed = Encoding.UTF8.GetBytes($"{rpId}.{request["challenge"]}.{(pin != null ? 1 : 0)}");
                var answer = new JsonObject
                {
                    ["credentialId"] = id,
                    ["signature"] = Convert.ToBase64String(key.SignData(signed, HashAlgorithmName.SHA256)),
                    ["userVerified"] = pin != null
                };
                if (register)
                {
                    answer["publicKey"] = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());
                }

                return answer.ToJsonString();
            }
        }
    }
}
