namespace Shared.Client.Service;

/// <summary>
/// Creates the platform's listener for the UI connection.
/// </summary>
public interface IServiceListenerFactory
{
    IServiceListener CreateServiceListener();
}
