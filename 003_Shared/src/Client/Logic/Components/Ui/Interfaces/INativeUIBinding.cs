using System.Diagnostics.CodeAnalysis;

namespace Shared.Client.Logic.Components.Ui.Interfaces;

/// <summary>
/// Calls into the native platform that the shared logic cannot make itself.
/// </summary>
public interface INativeUIBinding
{
    void UICommunicationOpen();
    /// <summary>
    /// True when an app for one-time passcodes is installed.
    /// </summary>
    bool HasOtpApp();
    /// <summary>
    /// Check this before calling LaunchOtpIntent.
    /// </summary>
    bool CanLaunchOtpIntent(string intent);
    void LaunchOtpIntent([StringSyntax(StringSyntaxAttribute.Uri)] string intent);
    void LaunchScannerIntent();
    /// <summary>
    /// tempZipPath is the zip of logs to send.
    /// </summary>
    void SendLog(string tempZipPath);
    /// <summary>
    /// Wipes the local data of the app.
    /// </summary>
    void WipeData();
    /// <summary>
    /// Pings a host using ICMP
    /// </summary>
    /// <param name="host">The hostname or IP to ping</param>
    /// <param name="timeout">The timeout in milliseconds</param>
    /// <returns>The ping result</returns>
    bool Ping(string host, int timeout);
    /// <summary>
    /// Makes a GET request to the specified URL
    /// </summary>
    /// <param name="url">The URL to make the request to</param>
    /// <param name="timeout">The timeout in milliseconds</param>
    /// <param name="verify">Should the TLS cert be verified</param>
    /// <returns>The request response</returns>
    Task<string> HttpRequestGetAsync([StringSyntax(StringSyntaxAttribute.Uri)] string url, int timeout, bool verify);
    
}
