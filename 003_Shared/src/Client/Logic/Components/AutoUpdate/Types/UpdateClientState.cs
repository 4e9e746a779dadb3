/*
 * Three update states; Error, the first, is the enum's default value.
 */
namespace Shared.Client.Logic.Components.AutoUpdate.Types;

public enum UpdateClientState
{
    Error,
    Downloading,
    Complete
}
