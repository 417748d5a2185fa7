/*
 * Runs each blocking shim call on a thread-pool task, so the caller's thread stays free while a
 * key waits for a touch, and wraps the shim's answer text and error struct in one Fido2Result.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Shared.FIDO2
{
    /// <summary>
    /// The security keys through the FIDO2 shim; each call runs off the caller's thread.
    /// </summary>
    public class Fido2Communication : IFido2Communication
    {
        public bool IsNull() => false;

        public Task<Fido2Result> AuthenticateAsync(string challenge, CancellationToken cancellationToken) =>
            Task.Run(() =>
            {
                // The token goes only to Task.Run, which checks it before the delegate starts; the
                // shim call itself receives no token.
                var result = Fido2Wrapper.shim_fido2_authenticate(challenge, out var error);
                return new Fido2Result { Result = result, ErrorCode = error };
            }, cancellationToken);

        public Task<Fido2Result> RegisterAsync(string challenge, CancellationToken cancellationToken) =>
            Task.Run(() =>
            {
                var result = Fido2Wrapper.shim_fido2_register(challenge, out var error);
                return new Fido2Result { Result = result, ErrorCode = error };
            }, cancellationToken);
    }
}
