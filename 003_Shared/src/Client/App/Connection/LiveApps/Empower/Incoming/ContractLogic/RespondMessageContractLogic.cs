using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Acknowledges any pending user action by id, e.g. a message sent by the gateway or the
/// password-expiration notice.
/// </summary>
public class RespondMessageContractLogic(RespondGenericContract contract) : EmpowerDefaultUserActionContractLogic(contract);
