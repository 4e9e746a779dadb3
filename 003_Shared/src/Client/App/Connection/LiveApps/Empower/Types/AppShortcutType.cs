/*
 * Shortcut kinds that JSON serializes as strings. The name in each JsonStringEnumMemberName is
 * what appears on the wire, so renaming a member keeps the JSON format, but changing an attribute
 * string changes it.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Types;

[JsonConverter(typeof(JsonStringEnumConverter<AppShortcutType>))]
public enum AppShortcutType
{
	[JsonStringEnumMemberName("url")]
	Url,

	[JsonStringEnumMemberName("ssh")]
	Ssh,

	[JsonStringEnumMemberName("rdp")]
	Rdp,
	[JsonStringEnumMemberName("remoteSessionInBrowser")]
	RemoteSessionInBrowser,
	[JsonStringEnumMemberName("remoteSessionInClient")]
	RemoteSessionInClient,
}
