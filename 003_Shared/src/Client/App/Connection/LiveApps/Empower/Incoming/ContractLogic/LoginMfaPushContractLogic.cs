using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Starts the push approval of an onboarding OTP action; any other login action is rejected.
/// Like the FIDO2 request there is no code to set, so it only clears the old error and submits.
/// </summary>
public class LoginMfaPushContractLogic(EmptyContract contract) : LoginMfaFido2ContractLogic(contract);
