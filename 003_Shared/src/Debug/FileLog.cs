/*
 * Appends timestamped lines to one live log file and, on the first write of a new day, archives
 * the previous day's file into a dated zip and deletes aged log artifacts. Each Log call runs
 * cleanup, then the write, then records the current time as the last edit, and the Synchronized
 * attribute serializes these calls per instance. The writer stays open between entries and is
 * closed during rotation and by Dispose. On Windows a named mutex per basename keeps several
 * processes from rotating the same file at once.
 */
using Shared.Debug.Interfaces;
using Shared.Utility;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Shared.Debug
{
    /// <summary>
    /// Writes logging output to files, with built-in rotation and cleanup.
    /// </summary>
    public class FileLog : ILogTarget, IDisposable
    {
        private const int RetentionDays = 30;

        private readonly string _logFolder;
        private readonly string _logFilePath;
        private readonly string _basename;
        private StreamWriter _stream;
        /// <summary>
        /// Null until LastEditTime first reads the file's write time; after each entry it is set in
        /// memory instead.
        /// </summary>
        private DateTime? _lastEditTime;

        private bool IsEditedToday => LastEditTime >= DateTime.Today;
        private bool LogFileExists => _stream != null || File.Exists(_logFilePath);
        private DateTime LastEditTime
        {
            get
            {
                if (!_lastEditTime.HasValue)
                {
                    _lastEditTime = File.GetLastWriteTime(_logFilePath);
                }
                return _lastEditTime.Value;
            }
        }

        /// <param name="logFolder">The folder for where log files should be created.</param>
        /// <param name="basename">The basename of log files.</param>
        public FileLog(string logFolder, string basename = "log")
        {
            _logFolder = logFolder;
            _basename = basename;
            _logFilePath = Path.Combine(_logFolder, basename + ".log");
        }

        /// <summary>
        /// Closes the log file.
        /// </summary>
        public void Dispose()
        {
            CloseLogFile();
        }

        /// <inheritdoc />
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void Log(DateTime time, LogLevel level, string output)
        {
            CleanUpOldLogFiles();
            WriteLogEntry(time, output);
            UpdateLastWriteTime();
        }

        private void CleanUpOldLogFiles()
        {
            // Rotation runs only for an existing file last edited before today, e.g. last entry
            // yesterday at 23:50 and first entry today at 00:10; the write time recorded
            // afterwards makes later calls today return here.
            if (!LogFileExists || IsEditedToday)
                return;

            Mutex mutex = null;
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                mutex = new Mutex(true, $"Evsatix-log-{_basename}", out var createdNew);

                // If the named mutex already existed, this process does not own it; it waits up to
                // five seconds for a release and returns without rotating, and the following write
                // keeps it from retrying today.
                if (!createdNew)
                {
                    if (mutex.WaitOne(5000))
                        mutex.ReleaseMutex();
                    mutex.Dispose();
                    return;
                }
            }

            try
            {
                // The writer must be closed before the file can be zipped and deleted; the next
                // write reopens it through OpenLogFile.
                CloseLogFile();
                RenameAndCompressLogFile();
                RemoveOldLogFiles(RetentionDays);

                // A fresh empty file is created only if the path is not a link, and its creation
                // time is set to now because RemoveOldLogFiles ages files by creation time.
                if (_logFilePath.IsLink())
                {
                    _logFilePath.RemoveLinkMaybe();
                }

                if (!_logFilePath.IsLink())
                {
                    File.Create(_logFilePath).Close();
                    File.SetCreationTime(_logFilePath, DateTime.Now);
                }
            }
            catch (Exception e)
            {
                // Cleanup errors go to stderr and are swallowed, so the entry is still written.
                Console.Error.WriteLine("Error during cleanup of old files " + e.Message);
            }
            finally
            {
                mutex?.ReleaseMutex();
                mutex?.Dispose();
            }
        }

        private void RenameAndCompressLogFile()
        {
            // The archive takes the date of the last edit, not today's, e.g. basename "log" gives
            // log-yyyy-MM-dd.zip for the day the file was last written.
            string dateTime = this.LastEditTime.ToString("yyyy-MM-dd");
            string fullBaseName = Path.Combine(_logFolder, $"{_basename}-{dateTime}");
            try
            {
                // This checks the archive name with ".zip" appended, as it is written.
                if (File.Exists(fullBaseName + ".zip"))
                {
                    // An earlier archive for the same day is kept as .zip.bak, replacing any older
                    // backup, because opening the zip in Create mode needs the name to be free.
                    File.Delete(fullBaseName + ".zip.bak");
                    File.Move(fullBaseName + ".zip", fullBaseName + ".zip.bak");
                }

                CompressFile(_logFilePath, fullBaseName);
                // The live file is deleted only when compression has succeeded, because CompressFile
                // rethrows its errors.
                File.Delete(_logFilePath);
            }
            catch (Exception e)
            {
                Console.WriteLine("Error during compressing log files. " + e.Message);
                // Rethrown so CleanUpOldLogFiles skips removing old files and recreating the live
                // file.
                throw;
            }
        }

        private void OpenLogFile()
        {
            if (_stream == null)
            {
                // The folder is created first; Append keeps earlier content and FileShare.Read
                // lets others read while writing. If the path stays a link, no writer exists and
                // AppendLog drops the entry.
                Filesystem.CreateDirectory(_logFolder);
                if (_logFilePath.IsLink())
                    _logFilePath.RemoveLinkMaybe();
                if (!_logFilePath.IsLink())
                {
                    var fs = File.Open(_logFilePath, FileMode.Append, FileAccess.Write, FileShare.Read);
                    _stream = new StreamWriter(fs);
                }
            }
        }

        private void CloseLogFile()
        {
            _stream?.Close();
            _stream = null;
        }

        private void WriteLogEntry(DateTime time, string output)
        {
            try
            {
                OpenLogFile();
            }
            catch (Exception e)
            {
                // Open failures are reported but not thrown; AppendLog then finds no writer and
                // writes nothing.
                Console.Error.WriteLine($"Error! Unable to write log files in {_logFolder}. " + e.Message);
            }
            try
            {
                AppendLog(time, output);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine($"Error! Unable to write to {_logFilePath}. " + e.Message);
            }
        }

        private void AppendLog(DateTime time, string output)
        {
            if (_stream != null)
            {
                // The time is written in UTC with milliseconds and a trailing Z, and each line is
                // flushed so readers see it at once.
                _stream.WriteLine("[" + time.ToUniversalTime().ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff'Z'") + "] " + output);
                _stream.Flush();

            }

        }

        private void UpdateLastWriteTime()
        {
            // Local time, matching the DateTime.Today comparison in IsEditedToday.
            _lastEditTime = DateTime.Now;
        }

        private void RemoveOldLogFiles(int days)
        {
            var entriesToRemove = new List<string>();
            var directory = _logFolder;

            // Files match by suffix, ignoring case, and by creation more than the given days
            // before local midnight today: with 30 days, a file created 31 days ago at noon (30.5)
            // is removed, one created 30 days ago at noon (29.5) is kept.
            foreach (var entry in Directory.EnumerateFiles(directory))
            {
                var isLogFile = entry.EndsWith(".log", StringComparison.OrdinalIgnoreCase)
                    || entry.EndsWith(".log.bak", StringComparison.OrdinalIgnoreCase)
                    || entry.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)
                    || entry.EndsWith(".zip.bak", StringComparison.OrdinalIgnoreCase);

                var fileInfo = new FileInfo(entry);
                fileInfo.Refresh();
                if (isLogFile && (DateTime.Today - fileInfo.CreationTime).TotalDays > days)
                {
                    entriesToRemove.Add(entry);
                }
            }
            // Deleting after enumeration ends avoids changing the directory mid-listing, and each
            // failure is ignored so one locked file does not stop the rest.
            foreach (var f in entriesToRemove)
            {
                try
                {
                    File.Delete(f);
                }
                catch { }
            }
        }

        private static void CompressFile(string path, string outputFilePath)
        {
            try
            {
                using var compressedFileStream =
                    ZipFile.Open(outputFilePath + ".zip", ZipArchiveMode.Create);
                // The zip entry is named after the archive, e.g. log-yyyy-MM-dd.log, not after the
                // live file.
                var logFileName = Path.GetFileName(outputFilePath + ".log");
                compressedFileStream.CreateEntryFromFile(path, logFileName);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Failed to compress old logfile: " + e.Message);
                throw;
            }
        }
    }
}
