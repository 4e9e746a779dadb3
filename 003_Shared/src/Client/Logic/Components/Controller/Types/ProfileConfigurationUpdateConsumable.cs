using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.Controller.Types;

/// <summary>
/// A profile configuration pushed by the controller, applied once the user agrees.
/// </summary>
public class ProfileConfigurationUpdateConsumable(Func<Task> applyProfileConfigurationAsync) : IConsumable
{
    public Task ApplyProfileConfigurationAsync() => applyProfileConfigurationAsync();
}
