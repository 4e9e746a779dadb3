/*
 * Two-valued choice between showing and hiding an element.
 */
namespace Shared.Client.App;

public enum ShowOrHide
{
	Show,
	Hide,
}
