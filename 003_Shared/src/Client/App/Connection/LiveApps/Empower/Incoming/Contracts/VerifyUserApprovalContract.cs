/*
 * Empty payload type; the request it represents carries no fields.
 */
namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class VerifyUserApprovalContract
{
}
