/*
 * Exception that reports a failed operation, optionally wrapping the exception that caused it as
 * InnerException.
 */
using System;

namespace Shared.Base.Exceptions;

public class OperationFailedException : Exception
{
	public OperationFailedException(string message)
		: base(message)
	{
	}

	public OperationFailedException(string message, Exception innerException)
		: base(message, innerException)
	{
	}
}
