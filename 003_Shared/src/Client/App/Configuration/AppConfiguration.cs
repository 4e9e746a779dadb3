/*
 * Holds the platform services the client uses. The settings manager and secure storage must be
 * supplied and cannot be replaced. Every other service starts as a built-in default and is a
 * public mutable field, so a platform can replace it after construction.
 */
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims;
using Shared.Client.DeviceClaims.Implementations;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.FIDO2;

namespace Shared.Client.App.Configuration;

public class AppConfiguration
{
	public delegate DeviceClaimsHandler CreateDeviceClaimsHandlerDelegate(Setup setup, AppConfiguration appConfig,
		ClientType clientType);

	public readonly ISettingsManager SettingsManager;
	public readonly ISecureStorage SecureStorage;
	public ISystemInformationProvider SystemInformationProvider;
	public IOnDemandClaimProvider DemandClaimProvider;
	public IDeviceScriptHandler DeviceScriptHandler;
	public Fido2Handler Fido2Handler;
	public IPlatformTools PlatformTools;
	public IShortcutHandler ShortcutHandler;
	public ExternalAuthenticationHandler ExternalAuthenticationHandler;
	/// <summary>
	/// Factory used to build the DeviceClaimsHandler from a Setup, this configuration and a
	/// ClientType. By default it calls the handler's constructor directly; replacing the delegate
	/// changes how the handler is made.
	/// </summary>
	public CreateDeviceClaimsHandlerDelegate CreateDeviceClaimsHandler;

	public AppConfiguration(ISettingsManager settingsManager, ISecureStorage secureStorage)
	{
		SettingsManager = settingsManager;
		SecureStorage = secureStorage;

		SystemInformationProvider = new NullSystemInformationProvider();
		DemandClaimProvider = new DefaultOnDemandClaimProvider();
		DeviceScriptHandler = new NullDeviceScriptHandler();
		Fido2Handler = new Fido2Handler(new Fido2NullCommunication());
		PlatformTools = new NullPlatformTools();
		ShortcutHandler = new DummyShortcutHandler();
		ExternalAuthenticationHandler = new ExternalAuthenticationHandler();
		CreateDeviceClaimsHandler = CreateDefaultDeviceClaimsHandler;
	}

	private static DeviceClaimsHandler CreateDefaultDeviceClaimsHandler(Setup setup, AppConfiguration appConfig,
		ClientType clientType) => new(setup, appConfig, clientType);
}
