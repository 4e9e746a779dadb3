/*
 * Runs the command-line configurator: it reads a registry flag to choose PLAP or headless mode,
 * parses get, set or reset verbs, sends each request over a named pipe to that mode's service, and
 * prints the reply as text or JSON. The mode flag and the service context are static and fixed for
 * the process, and the context reads the flag while it is built. Logging is set up from the parsed
 * shared options before any verb handler runs. Every path ends in an exit code: 0 on success, 78
 * when the printed reply carries errors, and -1 on a parse failure, an empty set request or an
 * exception.
 */
using CommandLine;
using Shared.Debug;
using Shared.Debug.Interfaces;
using Shared.Extensions;
using Shared.Utility.Json;

using Shared.Utility.Version;
using Stratus.WindowsClient.Application.Utility;
using Stratus.WindowsClient.Configurator.Options;
using Stratus.WindowsClient.Configurator.Print;
using Stratus.WindowsClient.Options;
using Stratus.WindowsClient.Options.Parser;
using Stratus.WindowsClient.Resources;
using Stratus.WindowsClient.WindowsUtils.Pipe;
using Stratus.WindowsClient.WindowsUtils.Registry;
using System;
using System.Threading.Tasks;
using WindowsShared.CommandLine;

namespace Stratus.WindowsClient.Configurator
{
    internal static class Configurator
    {
        /// <summary>
        /// Must stay declared above ServiceContext: static initializers run in textual order, and
        /// CreateServiceContext reads this value, so moving it below would make it read false.
        /// </summary>
        private static readonly bool IsPlap = CheckPlap();
        private static readonly ServiceContext ServiceContext = CreateServiceContext();

        private static bool CheckPlap()
        {
            // Only the exact string "1" turns on PLAP mode; a missing value or any other text
            // means headless mode.
            return RegistryManager.ReadRegValue(RegistryQueries.RegistryIsPlap) == "1";
        }

        private static ServiceContext CreateServiceContext() {
            // Each mode talks to its own service pipe, so a configurator in PLAP mode never
            // reaches the headless service.
            var pipeName = IsPlap ? "evsatix.plap.service" : "evsatix.headless.service";
            return new ServiceContext(new PipeClientFactory(pipeName, 5));
        }

        private static void ParseDebugLogging(SharedOptions options)
        {
            Log.Logger = new FileLog(ProgramPaths.GetLogsPath(), "configurator");
            // The level is set in order of precedence: Info by default, then the parsed
            // configurator log level, then the registry value read below, which overrides both
            // when it is present.
            Log.Level = options.ConfiguratorLogLevel?.ToLogLevel() ?? LogLevel.Info;

            // Read Setting from Windows Registry (Non-persistent)
            if (LogUtil.ReadLogLevelRegistry(out var level))
            {
                Log.Level = level;
            }

            Log.Info($"Application Version: {ApplicationVersion.Current().Version}");
        }

        public static async Task<int> RunAsync(string[] args)
        {
            try
            {
                if (IsPlap)
                {
                    // PLAP mode only accepts profile and log level for set; they and the Json flag are
                    // copied into a SetOptions so one set path serves both modes.
                    var winParsed = WindowsCommandLineParser.Parse<GetOptions, SetPlapOptions, ResetPlapOptions>(args, Console.Out);
                    // WithParsed only fires for a successful parse whose verb is a SharedOptions,
                    // so ParseDebugLogging is skipped when parsing fails.
                    winParsed.InnerParsed.WithParsed<SharedOptions>(ParseDebugLogging);

                    // The four lambdas follow the verb types in the order given to Parse, and the
                    // last one handles parse errors by yielding -1.
                    return await winParsed.MapResultAsync(
                            opts => RunGetOptionsAsync(opts),
                            opts => RunSetOptionsAsync(new SetOptions
                            {
                                Profile = opts.Profile,
                                LogLevel = opts.LogLevel,
                                Json = opts.Json
                            }),
                            opts => RunResetOptionsAsync(opts),
                            _ => Task.FromResult(-1))
                        .ConfigureAwait(false);
                }

                {
                    var winParsed = WindowsCommandLineParser.Parse<GetOptions, SetOptions, ResetOptions>(args, Console.Out);
                    winParsed.InnerParsed.WithParsed<SharedOptions>(ParseDebugLogging);
                    return await winParsed.MapResultAsync(
                            opts => RunGetOptionsAsync(opts),
                            opts => RunSetOptionsAsync(opts),
                            opts => RunResetOptionsAsync(opts),
                            _ => Task.FromResult(-1))
                        .ConfigureAwait(false);
                }
            }
            catch (UnauthorizedAccessException exception)
            {
                // This handler is caught before the general one so that permission failures get
                // their own console message; both handlers log the error and return -1.
                Log.Error($"Could not complete request: '{exception.Message}'");
                await Console.Error.WriteLineAsync("Access Denied: The requested action requires elevated privileges.");
                return -1;
            }
            catch (Exception exception)
            {
                Log.Error($"Could not complete request: '{exception.Message}'");
                await Console.Error.WriteLineAsync($"Error occurred while processing the request: {exception.Message}");
                return -1;
            }
        }

        /// <summary>
        /// Builds a configuration contract from the set options, sends it to the service and prints
        /// the reply. When the contract reports IsEmpty, the method returns -1 at once, without
        /// contacting the service or printing anything.
        /// </summary>
        private static async Task<int> RunSetOptionsAsync(SetOptions options)
        {
            var contract = new Shared.Service.Configurator.Contracts.ConfigurationContract
            {
                ProfileLink = options.Profile,
                Password = options.Password,
                Username = options.Username,
                AuthenticationCertificatePath = options.AuthenticationCertificatePath,
                AuthenticationCertificatePassword = options.AuthenticationCertificatePassword,
                LocalComputerCertificateName = options.LocalComputerCertificateName,
                LogLevel = options.LogLevel
            };

            if (contract.IsEmpty)
            {
                return -1;
            }
            var configurationObject = await ServiceContext.SendConfigurationAsync(contract).ConfigureAwait(false);
            var consoleOutput = ConfigurationContractPrint.GetOutput(configurationObject);
            return ProcessCommand(configurationObject, consoleOutput, options);
        }

        /// <summary>
        /// Only one query runs, chosen in the order Status, Configuration, Details. If none is set,
        /// both locals stay null and ProcessCommand throws, which RunAsync turns into -1. The
        /// details reply is cast to the status contract type and printed with the status formatter.
        /// </summary>
        private static async Task<int> RunGetOptionsAsync(GetOptions options)
        {
            object configurationObject = null;
            ConsoleOutput consoleOutput = null;
            if (options.Status)
            {
                configurationObject = await ServiceContext.GetStatusAsync().ConfigureAwait(false);
                consoleOutput = StatusContractPrint.GetOutput((Shared.Service.Configurator.Contracts.StatusResponseContract)configurationObject); ;
            }
            else if (options.Configuration)
            {
                configurationObject = await ServiceContext.GetConfigAsync().ConfigureAwait(false);
                consoleOutput = StoredConfigurationContractPrint.GetOutput((Shared.Service.Configurator.Contracts.StoredConfigurationContract)configurationObject);
            }
            else if (options.Details)
            {
                configurationObject = await ServiceContext.GetDetailsAsync().ConfigureAwait(false);
                consoleOutput = StatusContractPrint.GetOutput((Shared.Service.Configurator.Contracts.StatusResponseContract)configurationObject);
            }

            return ProcessCommand(configurationObject, consoleOutput, options);
        }

        /// <summary>
        /// Follows the same pattern as the get path: Configuration takes precedence over Service,
        /// and if neither flag is set ProcessCommand throws.
        /// </summary>
        private static async Task<int> RunResetOptionsAsync(ResetOptions options)
        {

            object configurationObject = null;
            ConsoleOutput consoleOutput = null;
            if (options.Configuration)
            {
                configurationObject = await ServiceContext.RemoveConfigAsync().ConfigureAwait(false);
                consoleOutput = GenericContractPrint.GetOutput((Shared.Service.Configurator.Contracts.GenericContract)configurationObject);
            }
            else if (options.Service)
            {
                configurationObject = await ServiceContext.RequestReloadAsync().ConfigureAwait(false);
                consoleOutput = GenericContractPrint.GetOutput((Shared.Service.Configurator.Contracts.GenericContract)configurationObject);
            }

            return ProcessCommand(configurationObject, consoleOutput, options);
        }

        /// <summary>
        /// Checks that both a reply and its formatted output exist, prints one of them, and derives
        /// the exit code from the formatted sections.
        /// </summary>
        private static int ProcessCommand(object command, ConsoleOutput console, SharedOptions options)
        {
            if (command == null)
            {
                throw new Exception("Invalid command received. Run the command with --help for more information");
            }

            if (console == null)
            {
                throw new Exception("Command could not be processed");
            }

            Log.Info("Printing result..");
            if (options.Json)
            {
                // In JSON mode the raw reply object is serialized instead of the formatted output,
                // but the exit code below still comes from the formatted sections.
                Console.WriteLine(Serializer.ToJson(command, Serializer.IndentedJson));
            }
            else
            {
                ContractPrinter.Print(console);
            }

            // && binds tighter than ||, so a section named "Error" yields 78 whatever its item
            // count, while "Errors" needs at least one item. For example, sections Info and Errors
            // with two items give 78, and an empty Errors section alone gives 0. A null Sections
            // list also gives 0.
            return console.Sections?.Exists(output =>
                       output.Name == "Error" || output.Name == "Errors" && output.Items.Count > 0) ?? false
                ? 78
                : 0;
        }
    }
}
