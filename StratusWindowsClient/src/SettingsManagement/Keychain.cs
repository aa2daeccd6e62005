using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Shared.Debug;
using Windows.Shared.Resources;

namespace Stratus.WindowsClient.SettingsManagement
{
    /// <summary>
    /// Secrets of the service account, encrypted with DPAPI (ProtectedData) in one file under program data.
    /// </summary>
    public class Keychain
    {
        // Keychains of the same file share their entries
        private static readonly Dictionary<string, Dictionary<string, string>> Entries = new Dictionary<string, Dictionary<string, string>>();
        private static readonly object Lock = new object();

        private readonly string _path;
        private readonly byte[] _entropy;

        public Keychain(string targetPrefix)
        {
            _path = Path.Combine(ProgramPaths.GetProgramDataPath(ApplicationConstants.Id), targetPrefix.TrimEnd(':') + ".keychain");
            _entropy = Encoding.UTF8.GetBytes(targetPrefix);
        }

        public string Fetch(string key)
        {
            lock (Lock)
            {
                return Load().TryGetValue(key, out var value) ? value : null;
            }
        }

        public void Store(string key, string value)
        {
            lock (Lock)
            {
                var entries = Load();
                entries[key] = value;
                Save(entries);
            }
        }

        public void Remove(string key)
        {
            lock (Lock)
            {
                var entries = Load();
                if (entries.Remove(key))
                {
                    Save(entries);
                }
            }
        }

        public List<string> FindKeys(string keyPrefix)
        {
            lock (Lock)
            {
                return Load().Keys.Where(key => key.StartsWith(keyPrefix)).ToList();
            }
        }

        private Dictionary<string, string> Load()
        {
            if (!Entries.TryGetValue(_path, out var entries))
            {
                entries = Entries[_path] = Read();
            }

            return entries;
        }

        private Dictionary<string, string> Read()
        {
            if (!File.Exists(_path))
            {
                return new Dictionary<string, string>();
            }

            try
            {
                var data = ProtectedData.Unprotect(File.ReadAllBytes(_path), _entropy, DataProtectionScope.CurrentUser);
                return JsonConvert.DeserializeObject<Dictionary<string, string>>(Encoding.UTF8.GetString(data));
            }
            catch (CryptographicException e)
            {
                Log.Error($"Could not decrypt keychain '{_path}', starting empty. Reason: '{e.Message}'");
                return new Dictionary<string, string>();
            }
        }

        private void Save(Dictionary<string, string> entries)
        {
            var data = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(entries));
            File.WriteAllBytes(_path, ProtectedData.Protect(data, _entropy, DataProtectionScope.CurrentUser));
        }
    }
}
