/*
 * Exposes a DpApiStorage file as a key-value store of strings. Every call reads and decrypts the
 * whole file again, and Store and Remove rewrite the whole encrypted dictionary, so nothing is
 * cached in memory and the last writer wins. The new() constraint lets Store build a fresh
 * contract when the file is still empty.
 */
using System.Collections.Generic;
using System.Linq;
using Optional.Unsafe;

namespace Stratus.WindowsClient.SettingsManagement.DpApi
{
    public class DpApiKeychain<T> where T : IDpApiDictionary, new ()
    {
        private readonly DpApiStorage<T> _storage;

        public DpApiKeychain(string path) => _storage = new DpApiStorage<T>(path);

        public string Get(string id)
        {
            if (!_storage.CanRead())
            {
                return null;
            }

            // Null comes back both when the file is empty or cannot be decrypted (None) and when
            // the key is absent, so callers cannot tell these cases apart.
            var option = _storage.ReadProtectedData()
                .Filter(contract => contract?.Dictionary?.ContainsKey(id) == true)
                .Map(contract => contract?.Dictionary?[id]);

            return option.ValueOrDefault();
        }

        public void Store(string id, string value)
        {
            if (!_storage.CanRead() || !_storage.CanWrite())
            {
                return;
            }

            _storage.ReadProtectedData().Match(
                contract =>
                {
                    if (contract?.Dictionary is not null)
                    {
                        contract.Dictionary[id] = value;
                    }

                    _storage.StoreProtectedData(contract);
                }, 
                () =>
                {
                    // Reached when ReadProtectedData returns None, such as for the empty file
                    // CanRead creates on first use. The new contract holds only this one entry.
                    var contractToStore = new T
                    {
                        Dictionary = new Dictionary<string, string>
                        {
                            { id, value }
                        }
                    };
                    _storage.StoreProtectedData(contractToStore);
                });
        }

        public void Remove(string id)
        {
            if (!_storage.CanRead() || !_storage.CanWrite())
            {
                return;
            }

            _storage.ReadProtectedData()
                .MatchSome(contract =>
                {
                    var access = contract?.Dictionary;

                    // The file is written back only when the key was present, so removing an
                    // unknown id leaves it untouched.
                    if (access is null || !access.ContainsKey(id))
                    {
                        return;
                    }

                    access.Remove(id);
                    
                    if(contract is null)
                    {
                        return;
                    }
                    contract.Dictionary = access;

                    _storage.StoreProtectedData(contract);
                });
        }

        public List<string> GetIds()
        {
            if (!_storage.CanRead())
            {
                return new List<string>();
            }

            var option = _storage.ReadProtectedData();
            var result = option.Map(contract => contract?.Dictionary?.Keys.ToList());
            // Falls back to an empty list when the file is empty or cannot be decrypted.
            return result.ValueOrDefault() ?? new List<string>();
        }
    }
}
