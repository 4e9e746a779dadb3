/*
 * Timeout constants for the JSON-RPC exchange; the wait-action value is a third of the call value.
 */
namespace Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;

public static class EmpowerJsonRpcConstants
{
	public const int JsonRpcTimeout = 30000;
	
	public const int WaitActionTimeout = 10_000;
}
