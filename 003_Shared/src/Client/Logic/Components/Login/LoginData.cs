/*
 * Carries the inputs for one sign-in: the required controller URL and identity provider, plus an
 * optional keep-signed-in override, onboarding OTP details, a stored-credentials flag and a list
 * of consumables.
 */
using System.Collections.Generic;
using Shared.Client.App;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;

namespace Shared.Client.Logic.Components.Login
{
    public class LoginData
    {
        public required ControllerUrl ControllerUrl { get; init; }
        public required IdentityProvider IdentityProvider { get; init; }

        public Toggle? ForceKeepMeSignedIn { get; set; }
        public IOtpSeed OnBoardingOtpSeed { get; set; }

        public string OnBoardingOtpMessage { get; set; }

        public string OnBoardingUsername { get; set; }

        /// <summary>
        /// LoginLogic.ProcessAsync rewrites this before each handler is prepared: always false in
        /// PLAP mode.
        /// </summary>
        public bool UseStoredCredentials { get; set; }

        public List<IConsumable> Consumables { get; } = [];
    }
}
