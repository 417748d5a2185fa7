/*
 * Interprets one command line of the configurator tool per Parse call. It reads or changes the
 * service configuration through IConfiguratorManager, and profile state through Setup, and answers
 * with a single line starting with "ok" or "error". The switch selects on the command name, and
 * its when-clauses tell the query form without arguments from the form that changes a setting.
 * Input that matches no case falls to an error listing the usage.
 */
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Tokens;
using Shared.Client.Url;
using Shared.Cryptography;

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
    /// Applies one command line and returns the answer line: "ok", "ok value" or "error message".
    /// A command is its name and its arguments, split at spaces; the last argument takes the rest
    /// of the line (a password may hold spaces).
    /// </summary>
    public string Parse(string command)
    {
        // The line is split twice, each time into at most two parts: "credentials alice my secret"
        // gives name "credentials", rest "alice my secret", and arguments "alice" and "my secret".
        var words = command.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        var name = words.FirstOrDefault() ?? "";
        var rest = words.Length > 1 ? words[1].Trim() : null;
        var arguments = rest?.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries) ?? [];
        switch (name)
        {
            // This query case must come before the general case below, which has no when-clause
            // and would otherwise also take a null rest.
            case "controller-url" when rest == null:
                return Ok(_configurationManager.ControllerUrl?.ToString());
            case "controller-url":
                try
                {
                    // Validation runs before anything is stored, so a rejected link returns the
                    // exception's message and leaves the configured URL unchanged.
                    UrlFormatter.ValidateControllerUrl(rest, [], out _);
                }
                catch (UrlException e)
                {
                    return "error " + e.Message;
                }
                _configurationManager.ControllerUrl = new Uri(rest);
                return Ok();
            case "remove-controller-url" when rest == null:
                _configurationManager.RemoveControllerUrl();
                return Ok();
            case "credentials" when rest == null:
                return Ok(_configurationManager.GetCredentials().Username);
            // Exactly two arguments are needed, so "credentials alice" alone falls through to the
            // default error.
            case "credentials" when arguments.Length == 2:
                _configurationManager.StoreCredentials(new Credentials(arguments[0], new SecureBytes(arguments[1])));
                return Ok();
            case "remove-credentials" when rest == null:
                _configurationManager.RemoveCredentials();
                return Ok();
            case "certificate" when rest != null:
                // The optional second argument is the certificate's password, and
                // ElementAtOrDefault gives null when it is absent. A successfully stored
                // certificate also becomes the preferred one.
                var certificateName = _configurationManager.StoreAuthenticationCert(arguments[0], arguments.ElementAtOrDefault(1));
                if (certificateName == null)
                {
                    return $"error The certificate '{arguments[0]}' cannot be read (no such file, or a wrong password).";
                }
                _configurationManager.PreferredAuthenticationCertificateName = certificateName;
                return Ok(certificateName);
            case "preferred-certificate" when rest == null:
                return Ok(_configurationManager.PreferredAuthenticationCertificateName);
            case "preferred-certificate":
                _configurationManager.PreferredAuthenticationCertificateName = rest;
                return Ok();
            case "remove-certificate" when rest == null:
                _configurationManager.RemoveAuthenticationCertificateName();
                return Ok();
            // bool.TryParse accepts only "true" or "false", in any letter case; any other value,
            // or no argument, falls through to the default error.
            case "local-computer-store" when bool.TryParse(rest, out var useLocalComputerStore):
                _configurationManager.UseLocalComputerCertificateStore = useLocalComputerStore;
                return Ok();
            case "remove-ca":
                // Without a host name, the CA of the configured controller.
                var hostname = rest ?? _configurationManager.ControllerUrl?.Host;
                if (hostname == null)
                {
                    return "error No host name and no controller URL.";
                }
                _configurationManager.RemoveCaCert(hostname);
                return Ok();
            case "reclaim" when rest == null:
                // The collectives' profiles stay, as if the user had added them, and their pushed
                // configurations waiting to be applied are dropped.
                foreach (var collective in _setup.FetchAllProfiles().Select(profile => profile.ConfiguringCollective)
                             .OfType<string>().Distinct())
                {
                    _setup.RemoveConfiguringCollectiveForCaFingerprint(collective);
                }
                _setup.DeleteProfileConfigurations();
                _configurationManager.RemoveProfilesControlledByAdminCollectives();
                return Ok();
            case "reload" when rest == null:
                _configurationManager.ReloadConfiguration();
                return Ok();
            default:
                // The trimmed input is echoed back with the usage, so the tool can show what was
                // rejected and what is accepted.
                return $"error Unknown command or wrong arguments: '{command.Trim()}'. Commands: {Usage}";
        }
    }

    private const string Usage = "controller-url [<link>], remove-controller-url, credentials [<username> <password>], " +
                                 "remove-credentials, certificate <file> [<password>], preferred-certificate [<name>], " +
                                 "remove-certificate, local-computer-store true|false, remove-ca [<host>], reclaim, reload";

    /// <summary>
    /// A null value, such as an unset controller URL or preferred certificate, gives a bare "ok".
    /// </summary>
    private static string Ok(string? value = null) => value == null ? "ok" : "ok " + value;
}
