/*
 * The two values passed to CommunicationStatusChangedDelegate: Connected or Disconnected.
 */
namespace Shared.Client.Logic.Components.VpnDriver;

public enum VpnDriverCommunicationStatus
{
    Connected,
    Disconnected
}
