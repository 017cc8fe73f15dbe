// Stand-in for the phone's System.IO.IsolatedStorage.IsolatedStorageSettings: the app's settings dictionary, kept in
// the file __ApplicationSettings of the app's isolated storage (the BCL IsolatedStorageFile). Each value is written as
// JSON with its type's name, so it reads back as the same CLR type. Save() writes; the phone also saves on
// deactivation and closing. Unload() drops the copy in memory so the next ApplicationSettings reads the file again.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace System.IO.IsolatedStorage
{
    /// <summary>
    /// The phone's IsolatedStorageSettings implements IDictionary&lt;string, object&gt; and has a
    /// Values collection; this stub implements no interface and has no Values, so it cannot be
    /// enumerated or passed where a dictionary is expected.
    /// </summary>
    public sealed class IsolatedStorageSettings
    {
        private const string FileName = "__ApplicationSettings";
        private static readonly object s_lock = new object();
        private static IsolatedStorageSettings s_app;
        private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();

        private IsolatedStorageSettings()
        {
        }

        public static IsolatedStorageSettings ApplicationSettings
        {
            get
            {
                lock (s_lock)
                {
                    if (s_app == null)
                    {
                        IsolatedStorageSettings s = new IsolatedStorageSettings();
                        s.Load();
                        s_app = s;
                    }
                    return s_app;
                }
            }
        }

        /// <summary>Drops the settings in memory (host-facing: a new launch reads them from storage again).</summary>
        public static void Unload()
        {
            lock (s_lock)
            {
                s_app = null;
            }
        }

        internal static void SaveLoaded()
        {
            IsolatedStorageSettings s;
            lock (s_lock)
            {
                s = s_app;
            }
            if (s != null) s.Save();
        }

        public object this[string key]
        {
            get
            {
                lock (m_values)
                {
                    object v;
                    if (!m_values.TryGetValue(key, out v)) throw new KeyNotFoundException("The key " + key + " is not in the settings.");
                    return v;
                }
            }
            set
            {
                lock (m_values)
                {
                    m_values[key] = value;
                }
            }
        }

        public int Count
        {
            get
            {
                lock (m_values)
                {
                    return m_values.Count;
                }
            }
        }

        public ICollection<string> Keys
        {
            get
            {
                lock (m_values)
                {
                    return new List<string>(m_values.Keys);
                }
            }
        }

        public void Add(string key, object value)
        {
            lock (m_values)
            {
                m_values.Add(key, value);
            }
        }

        public bool Contains(string key)
        {
            lock (m_values)
            {
                return m_values.ContainsKey(key);
            }
        }

        public bool Remove(string key)
        {
            lock (m_values)
            {
                return m_values.Remove(key);
            }
        }

        public bool TryGetValue<T>(string key, out T value)
        {
            lock (m_values)
            {
                object v;
                if (m_values.TryGetValue(key, out v))
                {
                    value = (T)v;
                    return true;
                }
            }
            value = default(T);
            return false;
        }

        public void Clear()
        {
            lock (m_values)
            {
                m_values.Clear();
            }
        }

        /// <summary>Writes every value, each with its type, to the settings file.</summary>
        public void Save()
        {
            // Values are written here with System.Text.Json, which writes public properties; the
            // phone's class writes them with DataContractSerializer, so a value can read back
            // differently here than on the phone.
            List<Entry> entries = new List<Entry>();
            lock (m_values)
            {
                foreach (KeyValuePair<string, object> kv in m_values)
                {
                    Type t = kv.Value == null ? null : kv.Value.GetType();
                    entries.Add(new Entry
                    {
                        Key = kv.Key,
                        Type = t == null ? null : t.FullName + ", " + t.Assembly.GetName().Name,
                        Value = t == null ? null : JsonSerializer.SerializeToElement(kv.Value, t)
                    });
                }
            }
            lock (s_lock)
            {
                using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
                using (Stream s = store.OpenFile(FileName, FileMode.Create, FileAccess.Write))
                {
                    JsonSerializer.Serialize(s, entries);
                }
            }
        }

        private void Load()
        {
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                if (!store.FileExists(FileName)) return;
                List<Entry> entries;
                using (Stream s = store.OpenFile(FileName, FileMode.Open, FileAccess.Read))
                {
                    entries = JsonSerializer.Deserialize<List<Entry>>(s);
                }
                foreach (Entry e in entries)
                {
                    Type t = e.Type == null ? null : Type.GetType(e.Type, true);
                    m_values[e.Key] = t == null ? null : e.Value.Value.Deserialize(t);
                }
            }
        }

        private sealed class Entry
        {
            public string Key { get; set; }
            public string Type { get; set; }
            public JsonElement? Value { get; set; }
        }
    }
}
