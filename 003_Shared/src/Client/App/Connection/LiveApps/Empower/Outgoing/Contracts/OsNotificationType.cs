/*
 * Kinds of operating system notification; only a lost connection is defined.
 */
namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;

public enum OsNotificationType
{
	ConnectionLost
}
