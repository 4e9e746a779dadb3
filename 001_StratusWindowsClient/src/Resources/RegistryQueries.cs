/*
 * Defines in one place the registry locations the client reads, as RegistryQuery values built once
 * during type initialization. Most are a value name appended to Arp, an architecture-dependent
 * prefix from RegistryConstants. The rest give a hive, a subkey and a value name separately, or
 * one full path string.
 */
using Microsoft.Win32;
using Stratus.WindowsClient.WindowsUtils.Registry;

namespace Stratus.WindowsClient.Resources;

public static class RegistryQueries
{
    private const string ArpSoftwareShared = @"HKLM\Software\\EvsaTix\\\";

    /// <summary>
    /// Static initializers run in textual order, so Arp must stay above the queries that use it, or
    /// they would be built without the prefix.
    /// </summary>
    private static readonly string Arp = RegistryConstants.GetArpFromArchitecture();

    public static readonly RegistryQuery RegistryApplicationServiceExecutable = new(Arp + "ExecutableServiceLocation");
    public static readonly RegistryQuery RegistryApplicationUiExecutable = new(Arp + "ExecutableLocation");
    public static readonly RegistryQuery RegistryApplicationInstallationDirectory = new(Arp + "InstallLocation");
    public static readonly RegistryQuery RegistryApplicationNormalDesktop = new RegistryQuery("HKLM", @"SOFTWARE\EvsaTix\Driver", "NormalDesktop");
    public static readonly RegistryQuery RegistryApplicationAlwaysOn = new(Arp + "FlagAlwaysOn");
    public static readonly RegistryQuery RegistryApplicationMultiUser = new(Arp + "FlagMulti");
    public static readonly RegistryQuery RegistryProtectionProfile = new(Arp + "FlagProtectionProfile");
    public static readonly RegistryQuery RegistryApplicationSamlEdge = new("HKLM", @"Software\\EvsaTix\\", "StartSamlOnEdge");
    public static readonly RegistryQuery RegistryDefaultBrowser = new("HKCU", @"SOFTWARE\Microsoft\Windows\Shell\Associations\URLAssociations\https\UserChoice", "ProgId");
    /// <summary>
    /// An empty value name selects the key's default value, which for an App Paths entry holds the
    /// executable's path.
    /// </summary>
    public static readonly RegistryQuery RegistryEdgeLocation = new("HKLM", @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\msedge.exe", "");
    public static readonly RegistryQuery RegistryMachineGuid = new("HKLM", @"SOFTWARE\Microsoft\Cryptography", "MachineGuid");
    public static readonly RegistryQuery RegistryUpdaterIsEnabled = new(Arp + "AutoUpdateEnabled");
    public static readonly RegistryQuery RegistryUpdaterUpgradeLocationQuery = new(Arp + "UpdaterUpgradePath");
    public static readonly RegistryQuery RegistryUpdaterUpgradedQuery = new("HKLM", @"Software\\EvsaTix\\Lite", "UpdaterUpgraded");
    public static readonly RegistryQuery RegistryLogLevel = new(ArpSoftwareShared + "LogLevel");
    public static readonly RegistryQuery RegistryIsPlap = new(Arp + "FlagPlap");
    public static readonly RegistryQuery RegistryPlapDll = new(@"HKCR\CLSID\{9f8f27ee-8666-487f-9b88-60db141c304a}\InprocServer32\");
    public static readonly RegistryQuery RegistryAutoUpdateRebootRequiredQuery = new(Arp + "InstallerRebootRequired");
    /// <summary>
    /// Read by PlapApp.StartClientInstallation to find the file left for installation at reboot.
    /// </summary>
    public static readonly RegistryQuery RegistryAutoUpdateRebootFileLocationQuery = new(Arp + "RebootFileLocation");
}
