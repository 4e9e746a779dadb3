/*
 * Pairs a profile-switching status with a timestamp.
 */
namespace Shared.Client.App;

public class SwitchingProfileInformation
{
    public ProfileSwitching SwitchingStatus { get; set; }
    public DateTimeOffset Timestamp { get; set; }
}
