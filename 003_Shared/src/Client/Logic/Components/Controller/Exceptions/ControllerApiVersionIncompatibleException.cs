using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Http.Exceptions;

namespace Shared.Client.Logic.Components.Controller.Exceptions;

/// <summary>
/// The controller answered 406: it does not speak the requested API version. The supported range
/// comes from its reply; a null or unreadable body gives 0 for both ends.
/// </summary>
public class ControllerApiVersionIncompatibleException : Exception
{
    public ControllerApiVersionIncompatibleException(string message, HttpNotAcceptableException inner, NotAcceptableRestErrorContract? contract)
        : base(message, inner)
    {
        MinVersion = contract?.MinSupportedVersion ?? 0;
        MaxVersion = contract?.MaxSupportedVersion ?? 0;
    }

    public int MinVersion { get; }
    public int MaxVersion { get; }
}
