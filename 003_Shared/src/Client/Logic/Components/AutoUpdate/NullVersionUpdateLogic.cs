/*
 * Implements IVersionUpdateLogic with no effect: no update is triggered or pending, and starting
 * one reports (false, null).
 */
using System;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.AutoUpdate.Types;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.AutoUpdate;

public class NullVersionUpdateLogic : IVersionUpdateLogic
{
	/// <summary>
	/// No member of this class raises this event.
	/// </summary>
	public event Func<UpdateClientResult, Task>? UpdateStateChangedAsync;

	public Task<bool> TriggerVersionUpdateAsync(string url, bool forceUpdate)
	{
		return Task.FromResult(false);
	}

	public bool HasPendingVersionUpdate()
	{
		return false;
	}

	public Task<(bool, ErrorMessage?)> StartUpdatingAsync()
	{
		return Task.FromResult((false, (ErrorMessage?)null));
	}
}
