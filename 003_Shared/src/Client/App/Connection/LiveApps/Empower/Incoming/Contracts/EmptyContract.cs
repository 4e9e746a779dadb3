/*
 * Placeholder payload type for requests whose handlers read no fields.
 */
namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class EmptyContract
{
}
