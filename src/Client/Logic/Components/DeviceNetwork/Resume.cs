/*
 * A void callback with no parameters; a handler receives no data with it.
 */
namespace Shared.Client.Logic.Components.DeviceNetwork;

public delegate void Resume();
