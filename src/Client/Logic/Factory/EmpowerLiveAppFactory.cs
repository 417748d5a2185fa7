/*
 * Keeps the status provider and web flag given at construction and passes that same pair into each
 * EmpowerLiveApp it creates, so only the communication channel differs between the apps.
 */
using Shared.Base.Stream.Interfaces;
using Shared.Client.App.Connection.LiveApps.Empower;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.Logic.Factory;

/// <summary>
/// Builds one EmpowerLiveApp per UI connection.
/// </summary>
public class EmpowerLiveAppFactory
{
    private readonly StatusProvider _statusProvider;
    private readonly bool _isWeb;

    public EmpowerLiveAppFactory(StatusProvider statusProvider, bool isWeb = false)
    {
        _statusProvider = statusProvider;
        _isWeb = isWeb;
    }

    public EmpowerLiveApp Create(ITextMessageCommunication communication) =>
        new(communication, _statusProvider, _isWeb);
}
