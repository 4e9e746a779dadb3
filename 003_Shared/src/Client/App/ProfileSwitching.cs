/*
 * Whether a profile switch is still in progress or has finished.
 */
namespace Shared.Client.App;

public enum ProfileSwitching
{
	Switching,
	Done
}
