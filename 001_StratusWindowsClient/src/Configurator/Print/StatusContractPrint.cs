/*
 * Turns a status response into console sections in a fixed order: status, then errors, then one
 * section per site, then extra information. Only the status section is always present. Errors and
 * extra information are added when non-empty, and site sections when the site list is non-null.
 */
using System.Collections.Generic;
using System.Linq;
using Shared.Service.Configurator.Contracts;
using Shared.Debug;

namespace Stratus.WindowsClient.Configurator.Print
{
    static class StatusContractPrint
    {
        public static ConsoleOutput GetOutput(StatusResponseContract responseContract)
        {
            Log.Debug($"Contract: {responseContract}");

            // The status section keeps the default Raw mode, so the status text prints without a
            // bullet. A null status leaves a heading with no items.
            var consoleOutputSections = new List<ConsoleOutputSection>
            {
                ConnectionStatusSection(responseContract.Status),
            };

            // ?.Count > 0 is false for null, so BulletListSection never receives a null list from
            // this method.
            if (responseContract.Errors?.Count > 0)
            {
                consoleOutputSections.Add(BulletListSection("Errors", responseContract.Errors));
            }

            if (responseContract.SiteDetails != null)
            {
                // An empty site list adds nothing, and each site becomes its own section headed
                // "Site: " plus its name.
                consoleOutputSections.AddRange(responseContract.SiteDetails.Select(siteDetail => SiteDetailsSection(siteDetail)));
            }

            if (responseContract.ExtraInformation?.Count > 0)
            {
                consoleOutputSections.Add(BulletListSection("Extra Information", responseContract.ExtraInformation));
            }

            return new ConsoleOutput
            {
                Sections = consoleOutputSections
            };
        }

        private static ConsoleOutputSection ConnectionStatusSection(string? status)
        {
            var connectionStatus = new ConsoleOutputSection
            {
                Name = "Status",
                Items = status == null ? new List<string>() : new List<string> { status }
            };

            return connectionStatus;
        }

        private static ConsoleOutputSection BulletListSection(string name, List<string>? items)
        {
            return new ConsoleOutputSection
            {
                PrintMode = ConsoleOutputSection.SectionPrintMode.Bullets,
                Name = name,
                Items = items
            };
        }

        /// <summary>
        /// Entitlements x and y print as "Entitlements: x, y", and null entitlements print as
        /// "Entitlements: " with nothing after.
        /// </summary>
        private static ConsoleOutputSection SiteDetailsSection(Shared.Client.Logic.Components.Sites.Types.SiteDetails site)
        {
            return new ConsoleOutputSection
            {
                PrintMode = ConsoleOutputSection.SectionPrintMode.Bullets,
                Name = $"Site: {site.Name}",
                Items = new List<string>
                {
                    $"Connected: {site.Connected}",
                    $"Gateway: {site.Gateway}",
                    $"Entitlements: {string.Join(", ", site.Entitlements ?? new List<string>())}",
                }
            };
        }
    }
}
