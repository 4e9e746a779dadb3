/*
 * Returns the application's version as an ApplicationVersion value.
 */
namespace Shared.Utility.Version;

public interface IAppVersionFetcher
{
    ApplicationVersion Version();
}
