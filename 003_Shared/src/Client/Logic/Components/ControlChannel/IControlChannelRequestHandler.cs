namespace Shared.Client.Logic.Components.ControlChannel;

/// <summary>
/// Tracks one request sent on the control channel until its response arrives.
/// </summary>
public interface IControlChannelRequestHandler
{
    /// <summary>
    /// Reads the outcome of the request once the response has been collected.
    /// </summary>
    bool GetResult();

    /// <summary>
    ///  Called by the ControlChannelClient when a response has been received that matches a particular request.
    /// </summary>
    /// <returns>true if the result was collected by the class</returns>
    bool ResultCollected();
}
