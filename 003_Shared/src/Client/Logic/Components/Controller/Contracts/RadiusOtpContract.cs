/*
 * RADIUS variant of the OTP body. It sets Type to Radius, adds a state, and ToString shows only
 * State.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts;

public class RadiusOtpContract : OtpContract
{
    [JsonPropertyName("state")]
    public string State { get; set; } = "";

    public RadiusOtpContract() : base()
    {
        Type = "Radius";
    }

    public override string ToString()
    {
        return "State: " + State;
    }
}
