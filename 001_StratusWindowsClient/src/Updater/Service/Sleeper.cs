/*
 * Blocking thread sleep behind ISleeper, so Installer's retry delays can be replaced.
 */
namespace Stratus.WindowsClient.Updater.Service
{
    using System;
    using System.Threading;

    public class Sleeper : ISleeper
    {
        public void Sleep(TimeSpan delay) => Thread.Sleep(delay);
    }
}
