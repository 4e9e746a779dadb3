/*
 * Builds a single bulleted section named Success or Failure from the contract's flag. It holds a
 * result sentence and, when non-empty, the contract's message.
 */
using System.Collections.Generic;
using Shared.Service.Configurator.Contracts;
using Shared.Debug;

namespace Stratus.WindowsClient.Configurator.Print
{
    static class GenericContractPrint
    {
        public static ConsoleOutput GetOutput(GenericContract contract)
        {
            Log.Debug($"Contract: {contract}");

            // Example: Success false with Error "timeout" yields "Operation failed. timeout"; a
            // null Error leaves just "Operation failed. ".
            var resultString = contract.Success
                ? "Operation completed successfully."
                : "Operation failed. " + contract.Error;

            var resultMessages = new List<string>
            {
                resultString
            };

            if (!string.IsNullOrEmpty(contract.Message))
            {
                resultMessages.Add(contract.Message);
            }

            return new ConsoleOutput
            {
                Sections = new List<ConsoleOutputSection>
                {
                    new ConsoleOutputSection
                    {
                        PrintMode = ConsoleOutputSection.SectionPrintMode.Bullets,
                        Name = contract.Success ? "Success" : "Failure",
                        Items = resultMessages
                    }
                }
            };
        }
    }
}
