namespace Shared.Service.Exceptions;

/// <summary>
/// The identity provider cannot sign in without a user at the screen.
/// </summary>
public class ProviderNotSupportedException(string message) : Exception(message);
