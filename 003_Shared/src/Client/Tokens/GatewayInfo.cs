/*
 * Describes one gateway by name, host, handshake type and an integer weight. ToString prints Name
 * under the label "Id".
 */
namespace Shared.Client.Tokens;

public class GatewayInfo
{
    #region Properties

    public string Name { get; set; }
    public string Host { get; set; }
    public ConnectionHandshake VpnProtocol { get; set; }
    public int Weight { get; set; }

    #endregion

    #region .ctor

    public override string ToString() => $"Id: {Name}, Host: {Host}, VpnProtocol: {VpnProtocol}, Weight: {Weight}";

    #endregion
}
