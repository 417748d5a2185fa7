/*
 * Signature of a handler that receives a new VpnDriverCommunicationStatus value.
 */
namespace Shared.Client.Logic.Components.VpnDriver;

public delegate void CommunicationStatusChangedDelegate(VpnDriverCommunicationStatus status);
