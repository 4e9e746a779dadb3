/*
 * Four display or enablement settings, with implicit values in declared order.
 */
namespace Shared.Client.App;

public enum Toggle
{
	Show,
	Enabled,
	Disabled,
	Default,
}
