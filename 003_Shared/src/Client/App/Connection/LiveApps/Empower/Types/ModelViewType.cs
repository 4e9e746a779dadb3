/*
 * Views of the client model, from setup and login through connection states.
 */
namespace Shared.Client.App.Connection.LiveApps.Empower.Types;

public enum ModelViewType
{
	Setup,
	Login,
	Connecting,
	Connected,
	Disconnecting,
	NoneConnected,
	PartiallyConnected
}
