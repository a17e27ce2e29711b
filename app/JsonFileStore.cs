/*
 * Loads a string-to-string dictionary from the file once, in the constructor; reads come from
 * memory, and each Set rewrites the whole file under a lock. A null value means removal. Changes
 * other writers make to the file are not seen until a new instance is made.
 */
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace Launcher
{
    /// <summary>
    /// A string-keyed JSON file in the data folder; every change is written at once.
    /// </summary>
    public class JsonFileStore
    {
        private readonly string _path;
        private readonly object _lock = new object();
        private Dictionary<string, string> _values;

        public JsonFileStore(string path)
        {
            _path = path;
            // A file holding JSON null deserializes to null, so the store starts empty then as
            // well.
            _values = File.Exists(path)
                ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(path)) ?? new Dictionary<string, string>()
                : new Dictionary<string, string>();
        }

        public string Get(string key)
        {
            lock (_lock)
            {
                return _values.TryGetValue(key, out var value) ? value : null;
            }
        }

        public List<string> Keys()
        {
            lock (_lock)
            {
                // A copy is returned so callers can call Set while iterating.
                return new List<string>(_values.Keys);
            }
        }

        public void Set(string key, string value)
        {
            lock (_lock)
            {
                if (value == null)
                {
                    _values.Remove(key);
                }
                else
                {
                    _values[key] = value;
                }
                // The write stays inside the lock so concurrent Set calls cannot interleave their
                // file writes.
                File.WriteAllText(_path, JsonConvert.SerializeObject(_values, Formatting.Indented));
            }
        }

        public void Clear()
        {
            lock (_lock)
            {
                _values = new Dictionary<string, string>();
                // File.Delete does not throw when the file is already missing.
                File.Delete(_path);
            }
        }
    }
}
