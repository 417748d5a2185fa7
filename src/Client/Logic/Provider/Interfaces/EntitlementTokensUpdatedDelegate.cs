/*
 * Async callback type receiving new authorization data; each handler returns a Task.
 */
using System.Threading.Tasks;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Provider.Interfaces
{
    public delegate Task EntitlementTokensUpdatedDelegate(AuthorizationData authorizationData);
}
