/*
 * Async-disposable login driver. Auto-login returns whether it was initiated along with a result,
 * while the start, start-with-error and process steps each return a LoginHandlerResult.
 */
using Shared.Client.App;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Login.Handler;

public interface ILoginHandler : IAsyncDisposable
{
    Task<(bool autoLoginInitiated, LoginHandlerResult result)> AutoLoginAsync(bool allowAutoLogin);
    Task<LoginHandlerResult> StartAsync();
    Task<LoginHandlerResult> StartAsync(ErrorMessage errorMessage, ErrorMessage? logoutErrorMessage = null);
    Task<LoginHandlerResult> ProcessAsync();
}
