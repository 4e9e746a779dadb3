using Shared.Debug;
using Shared.Extensions;
using Shared.Service.Configurator.Contracts;

namespace Shared.Service.Configurator;

/// <summary>
/// Configuration input taken from a configurator request; an absent field stays null.
/// </summary>
public class ConfiguratorParams
{
    public string? ControllerUrl { get; private init; }
    public string? Username { get; private init; }
    public string? Password { get; private init; }
    public string? AuthenticationCertificatePath { get; private init; }
    public string? AuthenticationCertificatePassword { get; private init; }
    public string? LocalComputerCertificateName { get; private init; }

    /// <summary>
    /// Null when no level, or no known level name, was given.
    /// </summary>
    public LogLevel? LogLevel { get; private init; }

    public static ConfiguratorParams ParseFromContract(ConfigurationContract contract)
    {
        return new ConfiguratorParams
        {
            ControllerUrl = contract.ProfileLink,
            Username = contract.Username,
            Password = contract.Password,
            AuthenticationCertificatePath = contract.AuthenticationCertificatePath,
            AuthenticationCertificatePassword = contract.AuthenticationCertificatePassword,
            LocalComputerCertificateName = contract.LocalComputerCertificateName,
            LogLevel = contract.LogLevel?.ToLogLevel()
        };
    }
}
