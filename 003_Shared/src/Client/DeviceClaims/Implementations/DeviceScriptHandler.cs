/*
 * Keeps a local folder of device scripts in line with server checksums, saves downloaded scripts
 * and runs them. CheckScripts splits the expected scripts into those whose local SHA-256 already
 * matches and those to fetch. SaveScriptsAsync writes the fetched bytes and verifies them.
 * RunDeviceScriptAsync starts one file, picking a ScriptExtensionHandler by its extension.
 * Verified files stay open read-only in _lockedFiles, shared by these methods, until CleanUp
 * disposes them; checking and saving both need a non-null ScriptsPath.
 */
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Debug;
using Shared.Utility;
using System.Diagnostics;
using System.Security.Cryptography;

namespace Shared.Client.DeviceClaims.Implementations;

public class DeviceScriptHandler : IDeviceScriptHandler
{
    private readonly ISettingsManager _settingsManager;
    /// <summary>
    /// Keyed by each handler's Extension; the constructor's Add throws if two handlers share an
    /// extension.
    /// </summary>
    private readonly Dictionary<string, ScriptExtensionHandler> _extensionHandlers;
    /// <summary>
    /// Read-share streams that keep verified scripts from being written or deleted while held;
    /// filled by CheckScripts and SaveScriptsAsync, emptied only by CleanUp.
    /// </summary>
    private readonly List<FileStream> _lockedFiles = new();

    public DeviceScriptHandler(ISettingsManager settingsManager, List<ScriptExtensionHandler>? extensionHandlers = null)
    {
        _settingsManager = settingsManager;
        _extensionHandlers = new Dictionary<string, ScriptExtensionHandler>();
        foreach (var handler in extensionHandlers ?? [])
        {
            _extensionHandlers.Add(handler.Extension, handler);
        }
    }

    /// <summary>
    /// Returns name → local path for scripts to download, and via scriptsAlreadyExist name → path
    /// for valid local copies. Entries with no filename or no name are skipped, and a repeated name
    /// makes Dictionary.Add throw.
    /// </summary>
    public Dictionary<string, string> CheckScripts(List<DeviceScriptChecksumContract> scriptChecksums, out Dictionary<string, string> scriptsAlreadyExist)
    {
        var filesToUpdate = new Dictionary<string, string>();
        scriptsAlreadyExist = new Dictionary<string, string>();
        if (_settingsManager.ScriptsPath == null)
        {
            Log.Error($"Settings manager scripts path is null.");
            throw new InvalidOperationException("Settings manager scripts path is null.");
        }

        foreach (var scriptChecksum in scriptChecksums)
        {
            if (scriptChecksum.Filename == null)
            {
                Log.Info($"Script checksum filename is null. Skipping.");
                continue;
            }

            var localFilePath = Path.Combine(_settingsManager.ScriptsPath, scriptChecksum.Filename);
            if (File.Exists(localFilePath))
            {
                // The stream is opened before hashing, so the bytes checked are the same bytes
                // then held locked.
                var lockedFileStream = new FileStream(localFilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                _lockedFiles.Add(lockedFileStream); // put lock on the file to prevent other instances of the client to delete or replace it
                if (scriptChecksum.Name != null && scriptChecksum.ChecksumSha256 != null &&
                    CalculateHashAndCompare(lockedFileStream, scriptChecksum.ChecksumSha256))
                {
                    scriptsAlreadyExist.Add(scriptChecksum.Name, localFilePath);
                    continue;
                }
                
                // Reached when the hash differs or the name or checksum is missing; the lock is
                // released so the download can overwrite the file.
                Log.Warn($"Checksum of local file '{scriptChecksum.Filename}' is invalid - trigger re-download");
                _lockedFiles.Remove(lockedFileStream);
                lockedFileStream.Close();
            }

            if (scriptChecksum.Name == null)
            {
                Log.Warn($"Script checksum name is null. Skipping.");
                continue;
            }

            filesToUpdate.Add(scriptChecksum.Name, localFilePath);
        }

        return filesToUpdate;
    }

    private static bool CalculateHashAndCompare(FileStream fileStream, string scriptChecksum)
    {
        using var sha256 = SHA256.Create();
        var scriptHash =  sha256.ComputeHash(fileStream);
        // Parses hex pairs, so "0aFF" becomes {0x0A, 0xFF}; a SHA-256 match needs exactly 64 hex
        // digits, and an odd-length string makes the last Substring throw.
        byte[] scriptChecksumBytes = Enumerable.Range(0, scriptChecksum.Length)
            .Where(x => x % 2 == 0)
            .Select(x => Convert.ToByte(scriptChecksum.Substring(x, 2), 16))
            .ToArray();

        return scriptHash.SequenceEqual(scriptChecksumBytes);
    }

    // ReSharper disable once UnusedMember.Global
    public Task SaveScriptsAsync(Task<List<DeviceScriptFileContract>?> downloadTask)
    {
        // Runs on the thread pool, so a thrown exception faults the returned task instead of
        // reaching the caller directly.
        return Task.Run(async () =>
        {
            try
            {
                if (_settingsManager.ScriptsPath == null)
                {
                    Log.Error($"Settings manager scripts path is null.");
                    throw new InvalidOperationException("Settings manager scripts path is null.");
                }

                // A null result is treated as an empty list.
                var downloadedScripts = await downloadTask.ConfigureAwait(false);
                foreach (var deviceScript in downloadedScripts ?? [])
                {
                    if (deviceScript.Filename == null)
                    {
                        Log.Info($"Device script filename is null. Skipping.");
                        continue;
                    }

                    if (deviceScript.File == null)
                    {
                        Log.Info($"Device script file for '{deviceScript.Filename}' is null. Skipping.");
                        continue;
                    }

                    var filePath = Path.Combine(_settingsManager.ScriptsPath, deviceScript.Filename);
                    Log.Info($"Saving device script '{deviceScript.Name}' to '{filePath}'.");

                    Filesystem.CreateDirectory(_settingsManager.ScriptsPath);
                    await File.WriteAllBytesAsync(filePath, deviceScript.File);
                    // Permissions are set before the lock stream opens; the base hook does
                    // nothing.
                    SetFilePermissions(filePath);

                    // Re-reads the written file under a read-share lock and compares it byte by
                    // byte with the download, so a change made between writing and locking is
                    // caught. On a mismatch the lock is released and the file deleted.
                    var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                    _lockedFiles.Add(fileStream); // put lock on the file to prevent other instances of the client to delete or replace it
                    if (fileStream.Length == deviceScript.File.Length)
                    {
                        var readFile = new byte[fileStream.Length];
                        await fileStream.ReadExactlyAsync(readFile, 0, (int)fileStream.Length);
                        if (readFile.SequenceEqual(deviceScript.File))
                        {
                            continue;
                        }
                    }

                    Log.Warn($"Device script '{deviceScript.Name}' is tampered before execution. Skipping it.");

                    await fileStream.DisposeAsync().ConfigureAwait(false);
                    _lockedFiles.Remove(fileStream);
                    File.Delete(filePath);
                }
            }
            catch (IOException e)
            {
                Log.Warn($"Error during saving scripts. {e.Message}");
                throw;
            }
            catch (SystemException e)
            {
                Log.Warn($"Error during saving scripts. {e.Message}");
                throw;
            }
            
        });

    }

    /// <summary>
    /// Override point called on each saved script before it is locked; empty here.
    /// </summary>
    protected virtual void SetFilePermissions(string filePath)
    {
        return;
    }

    public Task<string?> RunDeviceScriptAsync(Task<string?> scriptDownloadTask, string? args, int timeout,
        CancellationToken cancellationToken)
    {
        // StartNew with an async lambda yields a Task<Task<string?>>, and Unwrap at the end
        // returns the inner task. LongRunning asks for a dedicated thread, and the token only
        // cancels the work if it fires before the delegate starts.
        var task = Task.Factory.StartNew(
            async () =>
            {
                try
                {
                    var localFilePath = await scriptDownloadTask.ConfigureAwait(false);
                    // A null path from the download task also fails this check, so the result is
                    // null.
                    if (!File.Exists(localFilePath))
                    {
                        Log.Warn($"Script file '{localFilePath}' doesn't exist.");
                        return null;
                    }

                    // Path.GetExtension keeps the dot, so "Run.PS1" gives ".ps1"; a handler is
                    // found only if it registered that lowercase dotted form. Without a match,
                    // info stays null and is passed on as null.
                    var fileExtension = Path.GetExtension(localFilePath).ToLowerInvariant();
                    ProcessStartInfo? info = null;
                    if (_extensionHandlers.TryGetValue(fileExtension, out var handler))
                    {
                        info = handler.CreateProcessInfo(localFilePath, args ?? "");
                    }

                    return ProcessExecution.RunProcessAndGetOutput(localFilePath, args ?? "", info, timeout, true);
                }
                catch (Exception e)
                {
                    // Every failure, including a faulted download task, is logged here and turned
                    // into a null result.
                    Log.Error($"Unexpected error while running device script. {e}");
                }

                return null;
            },
            cancellationToken,
            TaskCreationOptions.LongRunning,
            TaskScheduler.Default);

        return task.Unwrap();
    }

    /// <summary>
    /// Releases every lock taken by CheckScripts and SaveScriptsAsync, after which other processes
    /// can change or remove those files.
    /// </summary>
    public void CleanUp()
    {
        // release lock on files
        foreach (var fileStream in _lockedFiles)
        {
            fileStream.Dispose();
        }

        _lockedFiles.Clear();
    }
}
