/*
 * Writes packets of a given length, reports per-site status and errors, restarts, and sends string
 * messages to a site.
 */
namespace Shared.Vpn;

public interface IVpnDevice
{
    bool WritePacket(byte[] pkt, int len);
    void SetSiteStatus(string site, string gatewayId, string gatewayHost, string gatewayIp, VpnSiteStatus status, VpnErrorCode vpnErrorCode, string natMode = null);
    void Restart();
    void SendTo(string site, string msg);
}
