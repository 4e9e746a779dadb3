/*
 * Validates a requested controller URL against the collectives of the existing profiles. It
 * returns an existing-profile result with the profile name when an ungrouped profile already
 * matches. Otherwise it returns true; a UrlException becomes an error result carrying its
 * user-facing text.
 */
using System.Linq;
using System.Threading.Tasks;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Url;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class ValidateUrlContractLogic : EmpowerContractLogic<UrlContract>
{
	public ValidateUrlContractLogic(UrlContract contract) : base(contract)
	{
	}

	protected override async Task<EmpowerJsonRpcResult> ProcessAsync(UrlContract contract, ILoginAction loginAction,
		StatusProvider statusProvider, IActionCenterSession actionCenter)
	{
		
		try
		{
			var profiles = await statusProvider.SetupLogic.ListProfilesAsync().ConfigureAwait(false);
			
			// Null profiles and empty ids are skipped and duplicates removed; for example, "a",
			// null, "", "a" and "b" yield ["a","b"].
			var collectiveIds = profiles
				.Select(x => x?.ConfiguringCollective).Where(x => string.IsNullOrEmpty(x) == false).Distinct().ToList();

			var url = UrlFormatter.ValidateControllerUrl(contract.Url, collectiveIds, out var urlConfig);
			
			// Looks up the profile by the validated URL and the identity provider name that
			// validation produced, not by the raw contract URL.
			var profile = await statusProvider.SetupLogic.FindProfileAsync(url, urlConfig.IdentityProviderName)
				.ConfigureAwait(false);

			// A matching profile that has a Grouping is treated like no match and falls through to
			// the true result.
			if (profile is { Grouping: null })
			{
				return EmpowerJsonRpcResult.CreateResult(new ExistingProfileResultContract
				{
					Name = profile.Name
				});
			}
			
		}
		catch (UrlException ex)
		{
			Debug.Log.Warn("Requested URL is invalid");
		
			return EmpowerJsonRpcResult.CreateErrorWithCustomMessage(ex.UserFriendlyError);
		}
		
		return EmpowerJsonRpcResult.CreateResult(true);
	}
}
