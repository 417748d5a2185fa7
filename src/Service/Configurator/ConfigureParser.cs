using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Setup;

namespace Shared.Service.Configurator;

/// <summary>
/// Applies the commands of the configurator tool to the service configuration.
/// </summary>
public class ConfigureParser
{
    private readonly IConfiguratorManager _configurationManager;
    private readonly Setup _setup;

    public ConfigureParser(IConfiguratorManager configurationManager, Setup setup)
    {
        _configurationManager = configurationManager;
        _setup = setup;
    }

    /// <summary>
    /// Applies one command line and returns the answer line.
    /// </summary>
    public string Parse(string command) =>
        throw new NotImplementedException("[headless]");
}
