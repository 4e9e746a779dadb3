using Shared.Http.Exceptions;

namespace Shared.Client.Logic.Components.Controller.Exceptions;

/// <summary>
/// A RADIUS challenge was rejected and has to be requested again; ExtraMessage is the controller's
/// text for the user, if it sent one.
/// </summary>
public class RadiusReinitializeException : Exception
{
    public RadiusReinitializeException(HttpException inner, string? extraMessage) : base(inner.Message, inner)
    {
        ExtraMessage = extraMessage;
    }

    public string? ExtraMessage { get; }
}
