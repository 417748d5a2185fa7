using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower;

/// <summary>
/// Base of the UI's remote-call target; holds the StatusProvider the calls act on. Public methods
/// declared here would also be remote calls.
/// </summary>
public abstract class EmpowerRpcServiceHandshake
{
    protected EmpowerRpcServiceHandshake(StatusProvider statusProvider)
    {
        StatusProvider = statusProvider;
    }

    protected StatusProvider StatusProvider { get; }
}
