/*
 * Bundles what the UI receives for one view: the view's name and data, app and controller
 * settings, a help link and the session details.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts
{
    public class SetModelContract
    {
        [JsonPropertyName("view")]
        public string View { get; set; }

        /// <summary>
        /// Declared as object, so System.Text.Json writes the properties of the runtime type.
        /// </summary>
        [JsonPropertyName("viewData")]
        public object ViewData { get; set; }

        [JsonPropertyName("appSettings")]
        public AppSettingsDataContract AppSettings { get; set; }

        [JsonPropertyName("controllerSettings")]
        public UiControllerSettingsContract ControllerSettings { get; set; }

        [JsonPropertyName("helpUrl")]
        public string HelpUrl { get; set; }

        [JsonPropertyName("sessionDetails")]
        public SessionDetailsContract SessionDetails { get; set; }
    }
}
