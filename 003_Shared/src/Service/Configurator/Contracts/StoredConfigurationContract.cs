/*
 * JSON response listing stored configuration entries under "configs", with a readable ToString for
 * logging.
 */
using Shared.Extensions;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Shared.Service.Configurator.Contracts
{
    public class StoredConfigurationContract
    {
        [JsonPropertyName("configs")]
        public List<ConfigurationInformationContract> Configs { get; set; }

        /// <summary>
        /// Configs must be non-null here; the list is formatted by the ToArrayString extension.
        /// </summary>
        public override string ToString()
        {
            return "Configs: " + Configs.ToArrayString();
        }
    }
}
