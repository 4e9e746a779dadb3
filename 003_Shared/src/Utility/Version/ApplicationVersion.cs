/*
 * Describes the running application as a name and a version string. Current returns
 * VersionFetcher's answer when one is set. Otherwise it reads the entry assembly, falling back to
 * fixed defaults when the assembly or its informational version is missing.
 */
using System.Reflection;
using System;

namespace Shared.Utility.Version;

public class ApplicationVersion(string name, string version)
{
    public string Name { get; private set; } = name;
    public string Version { get; private set; } = version;

    public static IAppVersionFetcher VersionFetcher { get; set; } = null;

    public override string ToString() => $"{Name} {Version}";

    public static ApplicationVersion Current()
    {
        if (VersionFetcher != null)
        {
            return VersionFetcher.Version();
        }

        Assembly entry = Assembly.GetEntryAssembly();

        string name = entry?.FullName ?? "Evsatix SDP Service";
        string version = entry?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "0.0.0";

        return new ApplicationVersion(name, version);
    }
}
