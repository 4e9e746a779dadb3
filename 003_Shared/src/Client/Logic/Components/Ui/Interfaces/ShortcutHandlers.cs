using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.Ui.Interfaces;

// Shortcut handler which does nothing and always returns true
public class DummyShortcutHandler : IShortcutHandler
{
    public event WeblinkActivatedDelegate WeblinkActivated;

    public Task<bool> HandleUrlAsync(string url)
    {
        return Task.FromResult(true);
    }
}

// Shortcut handler which invokes WeblinkActivated and returns true for "https:// and "mailto:" urls, otherwise returns false
public class WebShortcutHandler : IShortcutHandler
{
    public event WeblinkActivatedDelegate WeblinkActivated;

    public Task<bool> HandleUrlAsync(string url)
    {
        if (!url.StartsWith("https://") && !url.StartsWith("mailto:"))
        {
            return Task.FromResult(false);
        }

        WeblinkActivated?.Invoke(url);
        return Task.FromResult(true);
    }
}

// Shortcut handler which handles target by executing "Process.Start" directly in current context (app)
public class BasicShortcutHandler : IShortcutHandler
{
    public event WeblinkActivatedDelegate WeblinkActivated;

    public Task<bool> HandleUrlAsync(string url)
    {
        try
        {
            var process = Process.Start(new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true,
                WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
            });

            if (process == null)
            {
                return Task.FromResult(false);
            }

            process.WaitForExit(300);
            if (process.HasExited && process.ExitCode != 0)
            {
                return Task.FromResult(false);
            }

            return Task.FromResult(true);
        }
        catch (Exception)
        {
            return Task.FromResult(false);
        }
    }
}

// Shortcut handler which starts the target and returns success (true) without checking the result; returns false only if starting throws.
public class AlwaysAcceptShortcutHandler : IShortcutHandler
{
    public event WeblinkActivatedDelegate WeblinkActivated;

    public Task<bool> HandleUrlAsync(string url)
    {
        try
        {
            var process = Process.Start(new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true,
                WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
            });
            return Task.FromResult(true);
        }
        catch (Exception ex)
        {
            Debug.Log.Warn($"Shortcut '{url}' failed with error: {ex.Message}");
            return Task.FromResult(false);
        }
    }
}
