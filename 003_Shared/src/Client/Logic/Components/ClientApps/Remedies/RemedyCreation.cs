/*
 * Turns a client app remedy into the matching consumable action object. It resolves the remedy's
 * type string through RemedyType and picks one of four constructors. Each constructor receives the
 * remedy's message, action identifier and group id, and all but the display message also take its
 * properties. A type string outside the four known ones ends in an exception.
 */
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.ClientApps.Remedies;

public static class RemedyCreation
{
    public static IConsumable CreateConsumable(ClientAppRemedy clientAppRemedy)
    {
        var appRemedyParams = clientAppRemedy.Params;
        
        // RemedyType properties build a new instance on each access, so the checks below rely on
        // its value-based Equals rather than on reference equality.
        var type = RemedyType.GetRemedyType(clientAppRemedy.Type);
        if (type.Equals(RemedyType.DisplayMessage))
        {
            return CreateDisplayMessage(appRemedyParams, clientAppRemedy.GroupId);
        }

        if (type.Equals(RemedyType.Otp))
        {
            return CreateOtp(appRemedyParams, clientAppRemedy.GroupId);
        }

        if (type.Equals(RemedyType.Reason))
        {
            return CreateReason(appRemedyParams, clientAppRemedy.GroupId);
        }
        
        if (type.Equals(RemedyType.Password))
        {
            return PasswordAuthentication(appRemedyParams, clientAppRemedy.GroupId);
        }

        // Reached for any string that GetRemedyType maps to its unknown type, such as an empty or
        // misspelled type.
        throw new System.IO.InvalidDataException($"Could not parse remedy type '{clientAppRemedy.Type}'");
    }

    private static RemedyDisplayMessage CreateDisplayMessage(ClientAppRemedyParams appRemedyParams, string? groupId)
    {
        // Properties are not passed, so a display message carries only its text, action and group.
        return new RemedyDisplayMessage(appRemedyParams.Message, appRemedyParams.ActionIdentifier, groupId);
    }
    private static RemedyOtp CreateOtp(ClientAppRemedyParams appRemedyParams, string? groupId)
    {
        return new RemedyOtp(appRemedyParams.Message, appRemedyParams.Properties, appRemedyParams.ActionIdentifier, groupId);
    }

    private static RemedyReason CreateReason(ClientAppRemedyParams appRemedyParams, string? groupId)
    {
        return new RemedyReason(appRemedyParams.Message, appRemedyParams.Properties, appRemedyParams.ActionIdentifier, groupId);
    }

    private static RemedyEnterPassword PasswordAuthentication(ClientAppRemedyParams appRemedyParams, string? groupId)
    {
        return new RemedyEnterPassword(appRemedyParams.Message, appRemedyParams.Properties, appRemedyParams.ActionIdentifier, groupId);
    }
}
