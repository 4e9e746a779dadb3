/*
 * Implements IProxyAutoConfig as a no-op: settings passed in are ignored, and reading returns a
 * fresh OsProxyConfig with every proxy disabled.
 */
namespace Shared.Proxy
{
    internal class NullProxyAutoConfig : IProxyAutoConfig
    {
        public void SetOsProxyConfig(OsProxyConfig config)
        {
        }
        public OsProxyConfig GetOsProxyConfig()
        {
            return new OsProxyConfig();
        }
    }
}
