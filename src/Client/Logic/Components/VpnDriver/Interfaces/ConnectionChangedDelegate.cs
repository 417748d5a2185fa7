/*
 * Type of OnConnectionChanged, passing whether the control-channel connection is up.
 */
namespace Shared.Client.Logic.Components.VpnDriver.Interfaces
{
    public delegate void ConnectionChangedDelegate(bool connected);
}
