/*
 * Disposable installer UI that can start, show itself, show progress, and ask asynchronously
 * whether to retry.
 */
using System;
using System.Threading.Tasks;

namespace Stratus.WindowsClient.Updater.Service
{
    public interface IInstallationUi : IDisposable
    {
        bool Start();
        void Show();
        void ShowProgress();
        Task<bool> ShowRetryAndGetInputAsync();
    }
}
