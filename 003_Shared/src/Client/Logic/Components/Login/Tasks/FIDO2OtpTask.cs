/*
 * Adds no members to PushOtpTask; only its type sets it apart.
 */
namespace Shared.Client.Logic.Components.Login.Tasks;

public class FIDO2OtpTask : PushOtpTask
{
}
