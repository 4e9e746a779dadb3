/*
 * Response that needs only the inherited action id and has no extra fields.
 */
namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class RespondGenericContract : UserActionContract
{
}
