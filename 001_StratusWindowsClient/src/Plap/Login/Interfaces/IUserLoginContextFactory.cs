/*
 * Factory contract that builds a UserLoginContext for a given WindowsUser.
 */
using Stratus.WindowsClient.WindowsUtils;

namespace Stratus.WindowsClient.Plap.Login.Interfaces
{
    public interface IUserLoginContextFactory
    {
        UserLoginContext Create(WindowsUser user);
    }
}
