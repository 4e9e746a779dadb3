/*
 * Display-message payload that adds nothing to RemedyContract and reuses its JSON shape.
 */
namespace Shared.Client.Logic.Components.ControlChannel.Contracts;

public class DisplayMessageContract : RemedyContract
{
}
