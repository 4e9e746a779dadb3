/*
 * Thirteen client kinds; AppConfiguration's device claims factory takes one of them.
 */
namespace Shared.Client.DeviceClaims
{
	public enum ClientType
	{
		Full,
		Lite,
		Headless,
		Sso,
		Connector,
		Web,
		Service,
		Plap,
		Portal,
		Portal2,
		RuntimeLocalService,
		RuntimeSystemService,
		RuntimePrivilegedSystemService
	}
}
