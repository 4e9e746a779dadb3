/*
 * Empty base type shared by the certificate, credentials and SAML login payloads.
 */
namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class LoginContract
{
}
