/*
 * Shared client constants: product name, a site configuration id and placeholder settings.
 */
namespace Shared.Client;

public static class ClientConstants
{
	public const string ProductName = "Evsatix SDP";
	public const string SiteConfigStaticId = "staticid";

	public const int LeftSpaLength = 4;
	public const string SpaPlaceHolder = "...";
}
