/*
 * What a login prompt offers the UI: its authenticating flag and error, submitting with links, and
 * a response that takes a configurator manager.
 */
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public interface ILoginAction
{
    bool GoToLogin { get; }

    bool Authenticating { get; set; }

    ErrorMessage? ErrorMessage { get; set; }

    void SubmitWithLinks(bool goToLogin = false);

    void PlapResponse(IConfiguratorManager configurationManager);

    void RemoveErrorMessage();
}
