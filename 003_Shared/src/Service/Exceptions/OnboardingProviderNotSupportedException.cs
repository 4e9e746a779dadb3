namespace Shared.Service.Exceptions;

/// <summary>
/// Onboarding (two-factor enrolment) cannot be done without a user at the screen.
/// </summary>
public class OnboardingProviderNotSupportedException(string message) : Exception(message);
