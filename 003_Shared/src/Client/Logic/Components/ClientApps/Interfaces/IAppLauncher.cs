/*
 * Contract to launch a URI tagged with a source string, or a remote session with an optional
 * instance Guid.
 */
using System.Diagnostics.CodeAnalysis;
using Shared.Client.Logic.Components.ClientApps.Types;

namespace Shared.Client.Logic.Components.ClientApps.Interfaces;

public interface IAppLauncher
{
    Task LaunchAsync([StringSyntax(StringSyntaxAttribute.Uri)] string uri, string source);
    Task LaunchRemoteSessionAsync(RemoteSessionLaunchInfo info, Guid? liveAppInstance);
}
