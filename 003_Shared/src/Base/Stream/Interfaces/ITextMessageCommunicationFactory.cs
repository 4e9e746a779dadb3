/*
 * Creates a text message channel for a given string identifier.
 */
namespace Shared.Base.Stream.Interfaces;

public interface ITextMessageCommunicationFactory
{
	ITextMessageCommunication CreateTextMessageCommunication(string id);
}
