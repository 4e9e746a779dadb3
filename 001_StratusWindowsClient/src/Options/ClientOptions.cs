/*
 * Defines the command-line verbs and options the client accepts, read by the CommandLine library's
 * attribute-based parser. BaseClientOptions supplies the log level that most verbs share.
 * SharedServiceOptions adds file logging, stdout logging and pipe settings for the client and
 * proxy verbs. The remaining classes each bind one verb, and some are hidden from help. Each
 * [Usage] property feeds the examples section of the generated help.
 */
using System.Collections.Generic;
using CommandLine;
using CommandLine.Text;

namespace Stratus.WindowsClient.Options;

public class BaseClientOptions
{
    [Option('l', "loglevel", Required = false, Default = null,
        HelpText = "Specify loglevel (\"info\", \"debug\", \"trace\")")]
    public string LogLevel { get; set; }

    /// <summary>
    /// Help shows this example as a sample invocation with the log level set to debug, and
    /// subclasses re-expose it through new static members so that each verb's help lists it.
    /// </summary>
    [Usage]
    protected static IEnumerable<Example> Examples =>
        new List<Example>
        {
            new ("Use debug log level", new BaseClientOptions { LogLevel = "debug" })
        };
}

public class SharedServiceOptions : BaseClientOptions
{
    [Option('f', "nofilelogging", Required = false, Default = false,
        HelpText = "Client doesn't log to file")]
    public bool NoLogToFile { get; set; }

    [Option('c', "stdout", Required = false, Default = false,
        HelpText = "Client logs to stdout")]
    public bool LogToConsole { get; set; }

    [Option('u', "pipeargs", Required = false, Default = null,
        HelpText = "Define pipe name for UI and service communication")]
    public string UiPipeArgs { get; set; }

    [Usage]
    public new static IEnumerable<Example> Examples => BaseClientOptions.Examples;

    /// <summary>
    /// This property has no Option attribute, so the parser never sets it and it stays false unless
    /// code assigns it.
    /// </summary>
    public bool Websocket { get; set; }
}

[Verb("client", HelpText = "Run as standard client")]
public class ClientOptions : SharedServiceOptions
{
}

[Verb("client", HelpText = "Run as proxy client")]
public class ProxyOptions : SharedServiceOptions
{
}

[Verb("configurator", HelpText = "Run client as headless configurator")]
public class ConfiguratorOptions
{
    /// <summary>
    /// The example list is empty, and ConfiguratorOptions does not derive from BaseClientOptions,
    /// so this verb takes no loglevel option.
    /// </summary>
    [Usage]
    public static IEnumerable<Example> Examples => new List<Example>();
}

[Verb("headless", HelpText = "Run client as headless service (only use for Windows services)")]
public class HeadlessOptions : BaseClientOptions
{
    [Usage]
    public new static IEnumerable<Example> Examples => BaseClientOptions.Examples;
}

[Verb("plap", HelpText = "Run client as Windows SSO service (only use for Windows services)")]
public class PlapOptions : BaseClientOptions
{
    [Usage]
    public new static IEnumerable<Example> Examples => BaseClientOptions.Examples;
}

/// <summary>
/// This hidden verb is spelled with leading dashes so that an invocation written as --plap still
/// maps to the same options as plap.
/// </summary>
[Verb("--plap", HelpText = "Run client as Windows SSO service (only use for Windows services)", Hidden = true)]
public class PlapBackwardCompatibilityOptions : PlapOptions
{
}

[Verb("updater", HelpText = "Run client as updater service (only use for Windows services)")]
public class UpdaterOptions : BaseClientOptions
{
    [Usage]
    public new static IEnumerable<Example> Examples => BaseClientOptions.Examples;
}

[Verb("utility", HelpText = "Use for extra utility options", Hidden = true)]
public class UtilityOptions : BaseClientOptions
{
    [Option('w', "waitforwindows", Required = false, Default = false,
        HelpText = "Wait for Windows Tray to load and then return")]
    public bool WaitForWindows { get; set; }

    [Option('o', "openprocess", Required = false, Default = null,
        HelpText = "Open process")]
    public string OpenProcess { get; set; }

    [Option('r', "rdp", Required = false, Default = null,
        HelpText = "Rdp Process for Windows")]
    public string Rdp { get; set; }

    [Option('s', "ssh", Required = false, Default = null,
        HelpText = "Ssh Process for Windows")]
    public string Ssh { get; set; }

    [Option('m', "smb", Required = false, Default = null,
        HelpText = "Smb Process for Windows")]
    public string Smb { get; set; }

    /// <summary>
    /// UtilityOptions declares its own stdout flag because it derives from BaseClientOptions, not
    /// SharedServiceOptions.
    /// </summary>
    [Option('c', "stdout", Required = false, Default = false,
        HelpText = "Client logs to stdout")]
    public bool LogToConsole { get; set; }
}
