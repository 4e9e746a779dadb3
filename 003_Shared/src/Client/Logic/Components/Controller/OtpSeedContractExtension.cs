/*
 * Turns the controller's OTP initialization response into a seed object according to its Type
 * string. Each known type checks its own required fields and throws InvalidDataException when one
 * is missing; any other Type gives a NoSeed.
 */
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Debug;
using System.IO;

namespace Shared.Client.Logic.Components.Controller;

public static class OtpSeedContractExtension
{
    public static IOtpSeed ToSeed(this OtpInitializationResponseContract otpInitializationResponseContract)
    {
        // An extension method can be called on a null reference, so the null check belongs in the
        // method.
        if (otpInitializationResponseContract == null)
        {
            throw new InvalidDataException("OTP initialization response is null.");
        }

        switch (otpInitializationResponseContract.Type)
        {
            case "Secret":
                // Barcode is not checked, and SecretOtp may receive it as null.
                if (otpInitializationResponseContract.Secret == null ||
                    otpInitializationResponseContract.OtpAuthUrl == null ||
                    otpInitializationResponseContract.InputType == null)
                {
                    throw new InvalidDataException("Missing required Secret OTP fields.");
                }

                Log.Info("New OTP Secret is received.");
                return new SecretOtp(
                    otpInitializationResponseContract.Secret,
                    otpInitializationResponseContract.Barcode,
                    otpInitializationResponseContract.OtpAuthUrl,
                    otpInitializationResponseContract.InputType);

            case "RadiusChallenge":
                // Only InputType is required. The message, state and timeout are passed on as
                // received.
                if (otpInitializationResponseContract.InputType == null)
                {
                    throw new InvalidDataException("Missing required Radius Challenge fields.");
                }

                Log.Info($"Radius Challenge received. Message: {otpInitializationResponseContract.ResponseMessage}");
                return new RadiusChallenge(
                    otpInitializationResponseContract.ResponseMessage,
                    otpInitializationResponseContract.State,
                    otpInitializationResponseContract.Timeout,
                    otpInitializationResponseContract.InputType);

            case "Push":
                // No field is checked for Push.
                Log.Info("Push OTP received.");
                return new PushOtp(
                    otpInitializationResponseContract.SendPassword,
                    otpInitializationResponseContract.Timeout);

            case "Fido2":
                if (otpInitializationResponseContract.Challenge == null)
                {
                    throw new InvalidDataException("Missing FIDO2 challenge.");
                }

                Log.Info("FIDO2 OTP received.");
                return new FIDO2Otp(
                    otpInitializationResponseContract.Challenge,
                    otpInitializationResponseContract.IsRegistrationFlow);

            // A null or unknown Type also lands here, and InputType is passed on even when it is
            // null.
            default:
                Log.Info("OTP seed is already initialized for this user.");
                return new NoSeed(otpInitializationResponseContract.InputType);
        }
    }
}
