using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Exceptions;

namespace Shared.Client.Logic.Components.Controller.Exceptions;

/// <summary>
/// The controller refused the client's API version (406); Contract lists the versions it accepts.
/// </summary>
public class ControllerApiVersionIncompatibleException : ApiVersionIncompatibleException
{
    public ControllerApiVersionIncompatibleException(string message, Exception innerException, NotAcceptableRestErrorContract contract)
        : base(message, innerException)
    {
        Contract = contract;
    }

    public NotAcceptableRestErrorContract Contract { get; }
}
