/*
 * Downloads an update package from a URL into a destination folder and names the file after the
 * last segment of the URL path. Download checks the folder and the file name, then hands off to
 * DownloadFile, which starts DownloadFileAsync on the thread pool without awaiting it. If an ETag
 * from an earlier download is cached, a HEAD request is sent first, and a matching tag skips the
 * transfer. An existing file is moved to a backup before the new GET, restored if anything fails,
 * and deleted once the completion handlers have run. The _downloading flag keeps a second Download
 * call from starting while one is in flight.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Threading;
using Shared.Debug;
using Shared.Utility.Version;

namespace Shared.Client.Logic.Components.AutoUpdate;

public class FileDownloader
{
	/// <summary>
	/// Each instance has its own HttpClient, which the constructor sets up before any request is
	/// sent on it.
	/// </summary>
	private readonly HttpClient _client = new();
	/// <summary>
	/// Receives the file path, the forceUpdate flag, and whether the transfer was skipped because
	/// the ETag matched (true from the HEAD path, false after a real download).
	/// </summary>
	public event Func<string, bool, bool, Task>? OnDownloadCompletedAsync;
	/// <summary>
	/// Raised with the original exception after the failed file has been cleaned up.
	/// </summary>
	public event Func<Exception, Task>? OnDownloadErroredAsync;
	private readonly string _downloadDestinationPath;
	/// <summary>
	/// Set by Download and cleared on every exit from DownloadFileAsync that resets it and on the
	/// early returns in Download; while it is true, a Download call only logs a warning and starts
	/// nothing.
	/// </summary>
	private bool _downloading;
	/// <summary>
	/// When true and there is no backup to restore, a failed download also tries to remove the
	/// destination folder.
	/// </summary>
	protected bool UsesTemporaryDirs;
	/// <summary>
	/// ETag of the last file that was written completely; cleared on any error and by ClearCache,
	/// so the next download then skips the HEAD comparison.
	/// </summary>
	private EntityTagHeaderValue? _lastETag;
	/// <summary>
	/// Used both as the HttpClient timeout and as the separate limit on copying the response body
	/// to disk.
	/// </summary>
	private readonly TimeSpan _timeout = TimeSpan.FromMinutes(15);

	public FileDownloader(string downloadDestinationPath)
	{
		_downloadDestinationPath = downloadDestinationPath;
		_client.MaxResponseContentBufferSize = 450 * 1000 * 1000; // Max to 450mb. Larger than package.
		_client.Timeout = _timeout;
		// Every run of non-ASCII characters is removed, because the product version in the
		// User-Agent header must be ASCII token text or the header value is rejected.
		var productVersion = Regex.Replace(ApplicationVersion.Current().Version, @"[^\u0000-\u007F]+", string.Empty);
		var productValue = new ProductHeaderValue("EvsatixClient", productVersion);
		_client.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue(productValue));
	}

	public virtual void SetFolderPermission(string path)
	{
	}

	/// <summary>
	/// Fire-and-forget: the task is not awaited, so DownloadFileAsync must report failures through
	/// its own catch block and the error event.
	/// </summary>
	protected virtual void DownloadFile(string url, string? filePath, bool forceUpdate)
	{
		Task.Run(() => DownloadFileAsync(url, filePath, forceUpdate));
	}

	protected virtual async Task DownloadFileAsync(string url, string? filePath, bool forceUpdate)
	{
		if (filePath == null)
		{
			return;
		}

		string? previousFilePath = null;

		try
		{
			if (_lastETag != null)
			{
				Log.Info($"We already have a file with ETag: {_lastETag}. Downloading file headers only to compare tags.");
				using var headResponse = await _client.SendAsync(new HttpRequestMessage(HttpMethod.Head, url));
				// A response without an ETag gives null, which never equals the cached tag, so the
				// file is downloaded in full.
				if (_lastETag.Equals(headResponse.Headers.ETag))
				{
					Log.Info("File with same ETag already exists. Skip download but re-trigger update logic.");
					_downloading = false;
					await AsyncEvent.InvokeAsync(OnDownloadCompletedAsync, filePath, forceUpdate, true);
					return;
				}
			}

			if (File.Exists(filePath))
			{
				Log.Info("Same update file exists. Backing it up in case the new download fails.");
				// For example "app.zip" becomes "app.zip_backup"; any older backup is deleted
				// first because File.Move throws if the target already exists.
				previousFilePath = filePath + "_backup";
				File.Delete(previousFilePath);
				File.Move(filePath, previousFilePath);
			}

			// ResponseHeadersRead lets the body be streamed to disk rather than buffered in memory
			// first.
			using var response = await _client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
			if (!response.IsSuccessStatusCode)
			{
				throw new Exception($"Download failed with status code '{(int)response.StatusCode} {response.StatusCode}'.");
			}

			// CreateNew throws if a file is at the path; the earlier move has already cleared any
			// existing file.
			await using (var fs = new FileStream(filePath, FileMode.CreateNew))
			{
				// WithTimeout throws a TimeoutException if the copy runs past the limit; the ETag
				// is stored only after the whole body has been written.
				await response.Content.CopyToAsync(fs).WithTimeout(_timeout);
				_lastETag = response.Headers.ETag;
			}

			var size = new FileInfo(filePath).Length;
			await using (var fs = new FileStream(filePath, FileMode.Open))
			await using (var bs = new BufferedStream(fs))
			using (var sha256 = SHA256.Create())
			{
				// The file is reopened only to log its size and SHA-256; each byte becomes two
				// lowercase hex digits, so the 32-byte hash gives 64 characters.
				var hash = await sha256.ComputeHashAsync(bs);
				var hashValue = new StringBuilder(2 * hash.Length);
				foreach (var b in hash)
				{
					hashValue.AppendFormat("{0:x2}", b);
				}

				Log.Info($"Download completed, file is in '{filePath}'. filesize: {size} sha256: {hashValue.ToString()}");
			}

			// Handlers run before the backup is deleted, so if a handler throws, the catch block
			// can still put the previous file back.
			await AsyncEvent.InvokeAsync(OnDownloadCompletedAsync, filePath, forceUpdate, false);

			if (previousFilePath != null)
			{
				File.Delete(previousFilePath);
			}
		}
		catch (Exception e)
		{
			_downloading = false;
			// The file that is deleted below may be the one the cached tag stands for.
			_lastETag = null;
			Log.Error($"Error during file download. {e}");
			try
			{
				// File.Delete does nothing if the file is missing, so this is safe to call when
				// the failure came before the file was created.
				File.Delete(filePath);
				if (previousFilePath != null)
				{
					File.Move(previousFilePath, filePath);
				}
				else if (UsesTemporaryDirs)
				{
					// A non-recursive delete throws if the folder is not empty; that exception is
					// caught below and only logged.
					Directory.Delete(_downloadDestinationPath, false);
				}
			}
			catch (Exception ex)
			{
				Log.Warn("Failed to delete failed download in " + filePath + ". " + ex.Message);
			}

			await AsyncEvent.InvokeAsync(OnDownloadErroredAsync, e).ConfigureAwait(false);
		}

		_downloading = false;
	}

	public void Download(string url, bool forceUpdate)
	{
		if (_downloading)
		{
			Log.Warn("New url is queued while download in progress.");
		}
		else
		{
			_downloading = true;
			var filePath = _downloadDestinationPath;
			// With a separator at its end, the destination folder itself is the parent of the file.
			var parentDir = Directory.GetParent(filePath + Path.DirectorySeparatorChar);
			// GetParent returns null when the path is a root.
			if (parentDir == null)
			{
				Log.Error("Failed to get parent directory for download path: " + filePath);
				_downloading = false;
				return;
			}

			// Permissions are applied only to a folder that this call has just created.
			if (!parentDir.Exists)
			{
				parentDir.Create();
				SetFolderPermission(parentDir.FullName);
			}

			// Filename is taken from url without any query. For this reason Path.GetFileName() is enough.
			var urlFileName = Path.GetFileName(new Uri(url).LocalPath);
			if (string.IsNullOrWhiteSpace(urlFileName))
			{
				Log.Error("Download url doesn't contain a filename: '" + url + "'");
				_downloading = false;
				return;
			}

			filePath = Path.Combine(filePath, urlFileName);
			Log.Info($"Starting package download to '{filePath}' from '{url}'.");
			DownloadFile(url, filePath, forceUpdate);
		}
	}

	public void ClearCache()
	{
		_lastETag = null;
	}
}
