using System.Threading;
using System.Threading.Tasks;

namespace Shared.FIDO2
{
    /// <summary>
    /// Device layer for security keys. A call returns at once when no key is plugged in and blocks
    /// while a key waits for a touch, until the token is cancelled.
    /// </summary>
    public interface IFido2Communication
    {
        /// <summary>
        /// True when this platform has no security-key support.
        /// </summary>
        bool IsNull();

        Task<Fido2Result> AuthenticateAsync(string challenge, CancellationToken cancellationToken);

        Task<Fido2Result> RegisterAsync(string challenge, CancellationToken cancellationToken);
    }
}
