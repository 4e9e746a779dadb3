/*
 * Asks the user for a reason, keeping the claims suffix it belongs to.
 */
namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public class ReasonAction : UserAction
{
    public ReasonAction(string id, string claimsSuffix, string message, string source, string groupId) : base(id, message, source, groupId)
    {
        ClaimsSuffix = claimsSuffix;
    }

    public string ClaimsSuffix { get; }
    public string Reason { get; set; }

    public override string ToString()
    {
        // A null Reason leaves an empty value after "Reason: ".
        return $"ClaimsSuffix: {ClaimsSuffix ?? "null"}, Message: {Message ?? "null"}, Reason: {Reason}";
    }

    public override string Type => "reason";
}
