/*
 * Keeps the ping schedule. Update adds the elapsed time and, once five seconds or more have built
 * up, resets the count and sends a ping frame, masked when the connection masks. Example: updates
 * of 2, 2 and 1 seconds send a ping on the third.
 */
using Shared.Base.Stream.Interfaces;
using Shared.Base.Types;

namespace Shared.Websocket;

public class WebsocketConnectionLogic
{
    private readonly ICommunication _websocketConnection;
    private readonly bool _masking;
    public TimePassed TimeSincePing;

    public const float TimeBetweenPings = 5f; // 5 seconds

    public WebsocketConnectionLogic(ICommunication websocketConnection, bool masking)
    {
        _websocketConnection = websocketConnection;
        _masking = masking;
        TimeSincePing = (TimePassed)0.0;
    }

    private void SendPing()
    {
        WebsocketConnectionTransmit.SendPingMessage(_websocketConnection, _masking);
    }

    public void Update(TimePassed passed)
    {
        TimeSincePing += passed;

        if (TimeSincePing >= (TimePassed)TimeBetweenPings)
        {
            TimeSincePing = (TimePassed)0.0;
            SendPing();
        }
    }
}
