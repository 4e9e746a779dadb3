/*
 * Navigation targets for the UI: the lost-connection view or the fallback view.
 */
namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;

public enum UiNavigationType
{
	ConnectionLost,
	
	Fallback
}
