/*
 * Kinds of toast notification for reconnects, profile switch results and fallback triggers.
 */
namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;

public enum ToastNotificationType
{
	Reconnected,
	
	ProfileSwitchSuccess,
	
	ProfileSwitchFailed,
	
	FallbackHasBeenTriggered,
	
	FallbackHasBeenTriggeredLoginRequired
}
