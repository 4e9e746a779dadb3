using System.Security.Cryptography.X509Certificates;
using Shared.Base.Types;

namespace Shared.Client.DeviceClaims.Interfaces;

/// <summary>
/// Controls what on-demand claims each runtime (desktop and mobile) must implement
/// </summary>
public interface IOnDemandClaimProvider
{
    /// <summary>
    /// FileSize returns the file size of a file, or -1 if the file does not exist
    /// </summary>
    /// <param name="filePath">The file path, can include wild-cards to query multiple files</param>
    /// <returns>The sum of all files matching <paramref name="filePath"/>, or -1 if no file is found</returns>
    long FileSize(string filePath);

    /// <summary>
    /// FileExists returns True if the file at the given path exists, False otherwise
    /// </summary>
    /// <param name="filePath">The path of the file or folder</param>
    /// <returns>True if the file or folder exists, False otherwise</returns>
    bool FileExists(string filePath);
    
    /// <summary>
    /// FileCreated returns the creation date of a given file
    /// </summary>
    /// <param name="filePath">The file path, can include wild-cards to query multiple files</param>
    /// <returns>The creation date of the first file matching <paramref name="filePath"/></returns>
    /// <exception cref="ArgumentException">If there is no file matching <paramref name="filePath"/></exception>
    DateTime FileCreated(string filePath);
    
    /// <summary>
    /// FileUpdated returns the update date of a given file
    /// </summary>
    /// <param name="filePath">The file path, can include wild-cards to query multiple files</param>
    /// <returns>The update date of the first file matching <paramref name="filePath"/></returns>
    /// <exception cref="ArgumentException">If there is no file matching <paramref name="filePath"/></exception>
    DateTime FileUpdated(string filePath);

    /// <summary>
    /// FileVersion returns the file version of the executable at the specified path
    /// </summary>
    string FileVersion(string filePath);
    
    /// <summary>
    /// FileSHA512 returns the file hash calculated with SHA512 encoded in hexadecimal.
    /// </summary>
    /// <param name="filePath">The file path, can include wild-cards to query multiple files</param>
    /// <returns>The SHA512 hash of the first file matching <paramref name="filePath"/></returns>
    /// <exception cref="ArgumentException">If there is no file matching <paramref name="filePath"/></exception>
    string FileSHA512(string filePath);
    
    /// <summary>
    /// ProcessRunning returns True if a process with the given name is running
    /// </summary>
    /// <param name="processName">The process name</param>
    /// <returns>True if the process is running, False otherwise</returns>
    Task<bool> ProcessRunningAsync(string processName);
    
    /// <summary>
    /// ProcessList returns the list of all running processes in the system
    /// </summary>
    /// <returns>A list of all running processes</returns>
    Task<ComparableList> ProcessListAsync();
    
    /// <summary>
    /// ServiceRunning returns True if a service with the given name is running
    /// </summary>
    /// <param name="serviceName">The name of the service</param>
    /// <returns>True if a service with the given name is running, False otherwise</returns>
    bool ServiceRunning(string serviceName);
    
    /// <summary>
    /// ServiceList returns the list of all running services in the system
    /// </summary>
    /// <returns>A list of all running services</returns>
    ComparableList ServiceList();
    
    /// <summary>
    /// RegExists returns True if the given registry key or value exists.
    /// </summary>
    /// <param name="path">The registry key/value to check</param>
    /// <returns>True if the registry key or value exists, False otherwise</returns>
    bool RegExists(string path);
    
    /// <summary>
    /// RegQuery returns the value of the given registry key or value. Returns null if the path doesn't exist
    /// </summary>
    /// <param name="path">The registry key/value to query</param>
    /// <returns>The value of the given registry key or value.</returns>
    string? RegQuery(string path);
}
