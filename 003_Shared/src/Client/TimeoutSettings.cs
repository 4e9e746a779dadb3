using Shared.Base.Types;

namespace Shared.Client;

/*
 * Contains how long to wait for something to complete
 */
public struct TimeoutSettings
{
    public int ConnectingStatusTimeout;
    public int ConnectionTimeout;
    public int LogicTimeout;
    public int RunScriptTimeout;
    public int DeviceClaimsUpdateInterval;
    public int GatewayLogoutTimeout;

    /// <summary>
    /// Defaults here must match DefaultTimeouts; a parameterless struct construction zeroes every
    /// field instead of using them.
    /// </summary>
    public TimeoutSettings(
        int connectingStatusTimeout = 25,
        int connectionTimeout = 10,
        int logicTimeout = 100,
        int runScriptTimeout = 10000,
        int gatewayLogoutTimeout = 5000,
        int deviceClaimsUpdateInterval = 5 * 60000)
    {
        ConnectingStatusTimeout = connectingStatusTimeout;
        ConnectionTimeout = connectionTimeout;
        LogicTimeout = logicTimeout;
        RunScriptTimeout = runScriptTimeout;
        DeviceClaimsUpdateInterval = deviceClaimsUpdateInterval;
        GatewayLogoutTimeout = gatewayLogoutTimeout;
    }

    /// <summary>
    /// The device claims interval of 5 * 60000 is 300000, five minutes if the value is in
    /// milliseconds.
    /// </summary>
    public static TimeoutSettings DefaultTimeouts => new TimeoutSettings(25, 10, 100, 10000, 5000, 5 * 60000);

    /*
     * Retry timer to use. Half the time it's TimeoutSettings.ConnectionTimeout this return is never used so
     * using this for all connects that depend on the controller.
     */
    public static RetryTimerIncreasing CreateBackoffTimeout()
    {
        // Starts due, so the first attempt happens without waiting.
        return new RetryTimerIncreasing(1, 5, RetryTimer.TimerState.Due);
    }

    public override string ToString()
    {
        return
            $"ConnectingStatusTimeout {ConnectingStatusTimeout}, ConnectionTimeout {ConnectionTimeout}, " +
            $"LogicTimeout {LogicTimeout}, RunScriptTimeout {RunScriptTimeout}, " +
            $"DeviceClaimsUpdateInterval {DeviceClaimsUpdateInterval}, GatewayLogoutTimeout {GatewayLogoutTimeout}";
    }
}
