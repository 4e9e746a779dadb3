/*
 * Contract for handling a URL asynchronously and for raising an event when a web link is
 * activated.
 */
using System.Diagnostics.CodeAnalysis;

namespace Shared.Client.Logic.Components.Ui.Interfaces;

public interface IShortcutHandler
{
    Task<bool> HandleUrlAsync([StringSyntax(StringSyntaxAttribute.Uri)] string url);
    public event WeblinkActivatedDelegate WeblinkActivated;
}
