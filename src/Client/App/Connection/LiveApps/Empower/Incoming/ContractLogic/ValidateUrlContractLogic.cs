using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Url;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class ValidateUrlContractLogic : IncomingContractLogic<UrlContract>
{
    public ValidateUrlContractLogic(UrlContract contract) : base(contract)
    {
    }

    /// <summary>
    /// Checks the link as adding it would, without contacting the controller; an invalid link
    /// becomes the call's error with the text for the user.
    /// </summary>
    public override object? Execute(StatusProvider statusProvider)
    {
        try
        {
            UrlFormatter.ValidateControllerUrl(Contract.Url, statusProvider.ProfilesControlledByAdminCollectives, out _);
        }
        catch (UrlException e)
        {
            throw new ErrorMessageException(e.UserFriendlyError);
        }

        return null;
    }
}
