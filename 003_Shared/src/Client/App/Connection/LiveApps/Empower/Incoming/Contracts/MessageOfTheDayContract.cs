/*
 * Message-of-the-day response: the inherited action id plus a hide flag.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class MessageOfTheDayContract : UserActionContract
{
    [JsonPropertyName("hideMessage")] public bool HideMessage { get; set; }
}
