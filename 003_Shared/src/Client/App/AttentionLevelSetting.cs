/*
 * Four attention levels, with implicit values from 0 in declared order.
 */
namespace Shared.Client.App;

public enum AttentionLevelSetting
{
	Show,
	Low,
	Medium,
	High
}
