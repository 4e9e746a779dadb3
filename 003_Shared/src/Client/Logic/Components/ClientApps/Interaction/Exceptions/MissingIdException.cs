/*
 * Thrown by AppInteractionHandler when no stored client app matches the pressed id.
 */
using System;

namespace Shared.Client.Logic.Components.ClientApps.Interaction.Exceptions;

public class MissingIdException : Exception
{
	public MissingIdException(string message) : base(message)
	{
	}
}
