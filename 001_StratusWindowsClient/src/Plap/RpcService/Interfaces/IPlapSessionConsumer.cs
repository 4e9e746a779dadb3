/*
 * Tracks the PlapUser name and whether its session is active, updated through login and logout
 * notifications.
 */
namespace Stratus.WindowsClient.Plap.RpcService.Interfaces
{
    public interface IPlapSessionConsumer
    {
        string PlapUser { get; }
        bool UserPlapSessionIsActive { get; }
        void LoggedInPlapUser(string username, string domain);
        void LoggedOutPlapUser();
    }
}
