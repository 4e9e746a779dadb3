using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Http.Exceptions;

namespace Shared.Client.Logic.Components.Controller.Exceptions;

/// <summary>
/// The controller answered 406: it does not speak the requested API version. The highest version
/// it supports comes from its reply; a null or unreadable body gives 0.
/// </summary>
public class ControllerApiVersionIncompatibleException : Exception
{
    public ControllerApiVersionIncompatibleException(string message, HttpNotAcceptableException inner, NotAcceptableRestErrorContract? contract)
        : base(message, inner)
    {
        MaxVersion = contract?.MaxSupportedVersion ?? 0;
    }

    public int MaxVersion { get; }
}
