/*
 * Refers to a site by a fixed ID, with an optional gateway name that can change.
 */
namespace Shared.Client.Logic.Components.Sites.Types;

public class SiteReference(string siteId)
{
    public string SiteId { get; } = siteId;

    public string? GatewayName { get; set; }
}
