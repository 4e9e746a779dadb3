using System.IO.Compression;
using Shared.Debug;

namespace Shared.Utility;

/// <summary>
/// File and folder helpers used by logging, updating, migration and log collection.
/// </summary>
public static class Filesystem
{
    public static void CreateDirectory(string path)
    {
        Directory.CreateDirectory(path);
    }

    public static string CreateTempDirectory()
    {
        return Directory.CreateTempSubdirectory().FullName;
    }

    public static void RemoveFileIfExists(string path)
    {
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }

    /// <summary>
    /// Deletes the files directly inside the folder; a missing folder is left alone.
    /// </summary>
    public static void RemoveFilesInFolder(string path)
    {
        if (!Directory.Exists(path))
        {
            return;
        }

        foreach (var file in Directory.GetFiles(path))
        {
            File.Delete(file);
        }
    }

    /// <summary>
    /// Removes a folder, with its contents when recursive. forceRemove clears read-only flags
    /// first. Returns true when the folder is gone, false (logged) when it could not be removed.
    /// </summary>
    public static bool RemoveFolder(string path, bool forceRemove = false, bool recursive = true)
    {
        try
        {
            if (!Directory.Exists(path))
            {
                return true;
            }

            if (forceRemove)
            {
                foreach (var entry in new DirectoryInfo(path).EnumerateFileSystemInfos("*", SearchOption.AllDirectories))
                {
                    entry.Attributes &= ~FileAttributes.ReadOnly;
                }
            }

            Directory.Delete(path, recursive);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Log.Warn($"Could not remove folder '{path}': {e.Message}");
            return false;
        }
    }

    /// <summary>
    /// Copies the folder's files and subfolders into the destination, overwriting files there.
    /// </summary>
    public static void CopyFiles(string sourceFolder, string destinationFolder)
    {
        Directory.CreateDirectory(destinationFolder);
        foreach (var file in Directory.GetFiles(sourceFolder))
        {
            File.Copy(file, Path.Combine(destinationFolder, Path.GetFileName(file)), true);
        }

        foreach (var folder in Directory.GetDirectories(sourceFolder))
        {
            CopyFiles(folder, Path.Combine(destinationFolder, Path.GetFileName(folder)));
        }
    }

    /// <summary>
    /// Copies a file and checks that the copy has the expected size.
    /// </summary>
    public static bool CopyAndVerifySize(string source, string destination, long expectedSize)
    {
        try
        {
            File.Copy(source, destination, true);
            var size = new FileInfo(destination).Length;
            if (size == expectedSize)
            {
                return true;
            }

            Log.Warn($"Copied file '{destination}' has {size} bytes, expected {expectedSize}.");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Log.Warn($"Could not copy '{source}' to '{destination}': {e.Message}");
        }

        return false;
    }

    /// <summary>
    /// The folder whose name is the highest version, e.g. "2.10.0" over "2.9.1"; null when no
    /// folder name is a version.
    /// </summary>
    public static DirectoryInfo? GetMaxVersionInDirs(DirectoryInfo[] directories)
    {
        return directories
            .Select(directory => (directory, version: System.Version.TryParse(directory.Name, out var version) ? version : null))
            .Where(entry => entry.version != null)
            .OrderByDescending(entry => entry.version)
            .Select(entry => entry.directory)
            .FirstOrDefault();
    }

    /// <summary>
    /// True when the path is a symbolic link or another reparse point (junction).
    /// </summary>
    public static bool IsLink(this string path, bool isFile = true)
    {
        FileSystemInfo info = isFile ? new FileInfo(path) : new DirectoryInfo(path);
        return info.Exists && (info.LinkTarget != null || info.Attributes.HasFlag(FileAttributes.ReparsePoint));
    }

    /// <summary>
    /// Deletes the path when it is a link, never the file or folder it points to.
    /// </summary>
    public static void RemoveLinkMaybe(this string path)
    {
        if (path.IsLink())
        {
            File.Delete(path);
        }
        else if (path.IsLink(false))
        {
            Directory.Delete(path);
        }
    }

    /// <summary>
    /// Packs each (path, name) into a new zip in the temp folder: a folder's files go under
    /// "name/", a file is stored as "name". Missing paths and unreadable files are skipped.
    /// Returns the zip's path.
    /// </summary>
    public static string CreateTempZipFromPaths(List<(string Path, string Name)> paths)
    {
        var zipPath = Path.Combine(Path.GetTempPath(), $"logs-{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.zip");
        using var archive = ZipFile.Open(zipPath, ZipArchiveMode.Create);
        foreach (var (path, name) in paths)
        {
            if (Directory.Exists(path))
            {
                foreach (var file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
                {
                    AddFile(archive, file, Path.Combine(name, Path.GetRelativePath(path, file)).Replace('\\', '/'));
                }
            }
            else if (File.Exists(path))
            {
                AddFile(archive, path, name);
            }
        }

        return zipPath;
    }

    private static void AddFile(ZipArchive archive, string file, string entryName)
    {
        try
        {
            // Log files are still open for writing, so they are read with shared access.
            using var source = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var target = archive.CreateEntry(entryName).Open();
            source.CopyTo(target);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Log.Warn($"Skipping '{file}' in log package: {e.Message}");
        }
    }
}
