/*
 * The message of the day for one collective, shown under a fixed id.
 */
namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public class MessageOfTheDayAction : UserAction
{
    /// <summary>
    /// Because the id is fixed, every message-of-the-day action carries the same Id.
    /// </summary>
    private const string FixedId = "message-of-the-day";
    public readonly string Collective;

    public MessageOfTheDayAction(string collective, string message) : base(FixedId, message, null)
    {
        Collective = collective;
    }

    public override string ToString()
    {
        // A null message leaves only the "Message: " prefix.
        return "Message: " + Message;
    }

    public override string Type => "messageOfTheDay";
}
