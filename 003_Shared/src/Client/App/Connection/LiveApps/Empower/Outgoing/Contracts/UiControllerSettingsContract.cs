/*
 * Flattens controller-defined client settings into the shape the UI receives. Three modes are
 * copied as their integer enum values, and a set of Disable flags is derived from show-or-hide
 * settings.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts
{
    public class UiControllerSettingsContract
    {
        [JsonPropertyName("attentionMode")]
        public int AttentionMode { get; set; }

        [JsonPropertyName("autoStart")]
        public int AutoStart { get; set; }

        [JsonPropertyName("autoSaml")]
        public int AutoSaml { get; set; }

        [JsonPropertyName("disableEntitlements")]
        public bool DisableEntitlements { get; set; }

        [JsonPropertyName("disableNewUserOnboarding")]
        public bool DisableNewUserOnboarding { get; set; }

        [JsonPropertyName("disableProfiles")]
        public bool DisableProfiles { get; set; }

        [JsonPropertyName("disableQuit")]
        public bool DisableQuit { get; set; }

        [JsonPropertyName("disableRememberMe")]
        public bool DisableRememberMe { get; set; }

        [JsonPropertyName("disableSignout")]
        public bool DisableSignout { get; set; }

        [JsonPropertyName("disableSuspend")]
        public bool DisableSuspend { get; set; }

        /// <summary>
        /// Returns null for null input, so a missing settings object stays missing in the outgoing
        /// model.
        /// </summary>
        public static UiControllerSettingsContract FromControllerSettings(ControllerDefinedClientSettings clientSettings)
        {
            if (clientSettings == null)
            {
                return null;
            }

            // Modes become their integer enum values. Each Disable flag is true only when its
            // setting equals ShowOrHide.Hide, except DisableRememberMe, which is true unless
            // KeepMeSignedIn is exactly Toggle.Show. For example, a KeepMeSignedIn value other
            // than Show turns remember-me off, while a Quit value other than Hide leaves quitting
            // enabled.
            return new UiControllerSettingsContract
            {
                AttentionMode = (int)clientSettings.AttentionLevel,
                AutoSaml = (int)clientSettings.SamlAutoSignIn,
                AutoStart = (int)clientSettings.AutoStart,
                DisableEntitlements = clientSettings.ListEntitlements == ShowOrHide.Hide,
                DisableNewUserOnboarding = clientSettings.NewUserOnboarding == ShowOrHide.Hide,
                DisableProfiles = clientSettings.ShowAddAndRemoveProfiles == ShowOrHide.Hide,
                DisableQuit = clientSettings.Quit == ShowOrHide.Hide,
                DisableRememberMe = clientSettings.KeepMeSignedIn != Toggle.Show,
                DisableSignout = clientSettings.SignOut == ShowOrHide.Hide,
                DisableSuspend = clientSettings.SuspendAndResume == ShowOrHide.Hide
            };
        }
    }
}
