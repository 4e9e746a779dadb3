/*
 * Mutable state of a client update: whether one is pending, whether the client is updating or
 * downloading, an error flag with its message, and an update link.
 */
namespace Shared.Client.App;

public class UpdateClientData
{
    public bool HasPendingVersionUpdate { get; set; }
    public bool IsClientUpdating { get; set; }
    public bool IsDownloading { get; set; }
    public bool HasError { get; set; }
    public string? ErrorMessage { get; set; }
    public bool IsUpgradableGnomeSoftware { get; set; }
    public string? UpdateLink { get; set; }
}
