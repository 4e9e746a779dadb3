/*
 * Puts sleeping behind an interface so that delays can be substituted.
 */
using System;

namespace Stratus.WindowsClient.Updater.Service
{
    public interface ISleeper
    {
        void Sleep(TimeSpan delay);
    }
}
