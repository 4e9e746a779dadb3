/*
 * Persists one object of type T in a file, as UTF-8 JSON encrypted with Windows DPAPI in the
 * current user's scope. CanRead and CanWrite create an empty file on demand. ReadProtectedData
 * treats an empty file as no data, and StoreProtectedData replaces the file's whole content.
 * Reading also migrates files protected with the older fixed entropy by re-encrypting them with
 * the path-based entropy. Files that decrypt with neither entropy are deleted.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Optional;
using Shared.Debug;
using Shared.Utility;
using Json = Shared.Utility.Json;

namespace Stratus.WindowsClient.SettingsManagement.DpApi
{
    public class DpApiStorage<T>
    {
        private readonly string _filePath;
        private readonly byte[] _storageEntropy;

        private static readonly byte[] _legacyStorageEntropy = Convert.FromBase64String("UHI1RkRCN1AzYVl5Qjk1U3hScFA=");

        /// <summary>
        /// The lock belongs to this instance, so it orders only the reads and writes made through
        /// this object.
        /// </summary>
        private readonly object _writeLock;

        public DpApiStorage(string filePath)
        {
            _filePath = filePath;
            // The entropy is the lower-cased file path as UTF-8, so the data decrypts only when
            // read through the same path, ignoring case. A moved or renamed file fails the first
            // decrypt attempt.
            _storageEntropy = Encoding.UTF8.GetBytes(_filePath.ToLowerInvariant());
            _writeLock = new object();
        }

        private void CreatePathIfNotExists()
        {
            if (File.Exists(_filePath))
            {
                return;
            }

            lock (_writeLock)
            {
                string? dirName = Path.GetDirectoryName(_filePath);
                if (dirName == null)
                {
                    return;
                }

                Directory.CreateDirectory(dirName);
                // Creates a zero-length file, which ReadProtectedData reports as None until the
                // first store.
                using (File.Create(_filePath))
                {
                }
            }
        }

        public bool CanWrite()
        {
            CreatePathIfNotExists();
            return File.Exists(_filePath);
        }

        public bool CanRead()
        {
            CreatePathIfNotExists();
            return File.Exists(_filePath);
        }

        public bool StoreProtectedData(T data)
        {
            if (!File.Exists(_filePath) || data == null)
            {
                return false;
            }

            var jsonString = Json.Serializer.ToJson(data);
            var contentAsBytes = Encoding.UTF8.GetBytes(jsonString);

            byte[] encryptedContents;
            
            // CurrentUser scope means only the same Windows user account can decrypt the result.
            // Encryption runs before the lock is taken, so the lock covers only the file write.
            encryptedContents = ProtectedData.Protect(contentAsBytes, _storageEntropy, DataProtectionScope.CurrentUser);

            lock (_writeLock)
            {
                using FileStream fs = File.Open(_filePath, FileMode.Create);
                fs.Write(encryptedContents, 0, encryptedContents.Length);
                return true;
            }
        }

        public Option<T> ReadProtectedData()
        {
            if (!File.Exists(_filePath))
            {
                return Option.None<T>();
            }

            lock (_writeLock)
            {
                byte[] protectedData;
                using (var fileStream = File.Open(_filePath, FileMode.Open))
                {
                    if (fileStream.Length == 0)
                    {
                        return Option.None<T>();
                    }

                    using var memoryStream = new MemoryStream();
                    const int bufferSize = 512;
                    var buffer = new byte[bufferSize];
                    int count;
                    // Copies the whole file in 512-byte chunks. For example, a 1,300-byte file
                    // takes three reads of 512, 512 and 276 bytes.
                    while ((count = fileStream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        memoryStream.Write(buffer, 0, count);
                    }
                    protectedData = memoryStream.ToArray();
                }

                try
                {
                    var contentAsBytes = ProtectedData.Unprotect(protectedData, _storageEntropy, DataProtectionScope.CurrentUser);
                    var savedJsonString = Encoding.UTF8.GetString(contentAsBytes);
                    var result = Json.Serializer.ToObject<T>(savedJsonString);


                    return Option.Some(result);
                }
                catch (CryptographicException) // Legacy entropy
                {
                    try
                    {
                        // Only a CryptographicException from the first attempt leads here. Other
                        // failures from the first attempt propagate to the caller.
                        var legacyContentAsBytes = ProtectedData.Unprotect(protectedData, _legacyStorageEntropy, DataProtectionScope.CurrentUser);
                        var savedJsonString = Encoding.UTF8.GetString(legacyContentAsBytes);
                        var result = Json.Serializer.ToObject<T>(savedJsonString);

                        if (result is null)
                        {
                            Log.Error("Failed to deserialize decoded string. Deleting the encrypted file to recreate it later.");
                            File.Delete(_filePath);
                            return Option.None<T>();
                        }

                        // Store the value which was read using the original key.
                        // This should migrate everything automatically using the new entropy.
                        StoreProtectedData(result);

                        // The StoreProtectedData call above takes _writeLock again on the same
                        // thread. A C# lock is reentrant, so this migration write does not
                        // deadlock.
                        return Option.Some(result);
                    }
                    catch (CryptographicException ex)
                    {
                        // After deletion the stored values are gone, and the next CanRead or
                        // CanWrite recreates an empty file.
                        Log.Error($"Failed to decrypt using DPAPI. Deleting the encrypted file to recreate it later. {ex.Message}");
                        File.Delete(_filePath); // Cannot be decrypted, delete file to let another one be created. 
                        return Option.None<T>();
                    }
                }
            }
        }
    }
}
