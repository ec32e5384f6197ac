// Stand-in for the phone's IsolatedStorageSettings: a dictionary saved as a file in the app's isolated store,
// so values outlive the process.
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace System.IO.IsolatedStorage
{
    public sealed class IsolatedStorageSettings : IEnumerable<KeyValuePair<string, object>>
    {
        private const string FileName = "__ApplicationSettings";
        private static IsolatedStorageSettings _app;
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public static IsolatedStorageSettings ApplicationSettings
        {
            get
            {
                if (_app == null) _app = Load();
                return _app;
            }
        }

        public object this[string key] { get { return _values[key]; } set { _values[key] = value; } }
        public int Count { get { return _values.Count; } }
        public bool Contains(string key) { return _values.ContainsKey(key); }
        public void Add(string key, object value) { _values.Add(key, value); }
        public bool Remove(string key) { return _values.Remove(key); }
        public void Clear() { _values.Clear(); }

        public void Save()
        {
            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
            using (var w = new BinaryWriter(store.OpenFile(FileName, FileMode.Create, FileAccess.Write)))
            {
                w.Write(_values.Count);
                foreach (var kv in _values)
                {
                    w.Write(kv.Key);
                    // Each value is written as its ToString text, with null as an empty string, so
                    // after a reload every value is a string; the phone's class serializes values
                    // and gives them back with their own types.
                    w.Write(kv.Value == null ? string.Empty : kv.Value.ToString());
                }
            }
        }

        private static IsolatedStorageSettings Load()
        {
            var s = new IsolatedStorageSettings();
            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                if (!store.FileExists(FileName)) return s;
                using (var r = new BinaryReader(store.OpenFile(FileName, FileMode.Open, FileAccess.Read)))
                    for (int n = r.ReadInt32(); n > 0; n--) s._values[r.ReadString()] = r.ReadString();
            }
            return s;
        }

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator() { return _values.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}
