/*
 * Builds one bulleted Current Config section that lists each stored configuration entry's response
 * text.
 */
using System.Collections.Generic;
using System.Linq;
using Shared.Service.Configurator.Contracts;
using Shared.Debug;

namespace Stratus.WindowsClient.Configurator.Print
{
    static class StoredConfigurationContractPrint
    {
        public static ConsoleOutput GetOutput(StoredConfigurationContract contract)
        {
            Log.Debug($"Contract: {contract}");

            var consoleOutput = new ConsoleOutput();

            var consoleOutputSections = new List<ConsoleOutputSection>();

            var sectionCurrentConfig = new ConsoleOutputSection
            {
                PrintMode = ConsoleOutputSection.SectionPrintMode.Bullets,
                Name = "Current Config",
                Items = contract.Configs?.Select(informationContract => informationContract.Response).ToList() ?? new List<string>()
            };

            consoleOutputSections.Add(sectionCurrentConfig);

            consoleOutput.Sections = consoleOutputSections;

            return consoleOutput;
        }
    }
}
