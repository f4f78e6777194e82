// Stand-in for the phone's IsolatedStorageSettings: the application's settings, kept in a file in
// isolated storage and written on every change, so they persist across launches.
using System.Collections.Generic;
using System.Globalization;

namespace System.IO.IsolatedStorage
{
    public sealed class IsolatedStorageSettings
    {
        const string File = "__ApplicationSettings";
        static IsolatedStorageSettings settings;
        readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public static IsolatedStorageSettings ApplicationSettings
        {
            get { return settings ?? (settings = new IsolatedStorageSettings()); }
        }

        IsolatedStorageSettings()
        {
            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                if (!store.FileExists(File)) return;
                using (var r = new StreamReader(store.OpenFile(File, FileMode.Open)))
                    for (string line; (line = r.ReadLine()) != null; )
                    {
                        var f = line.Split('\t');
                        values[f[0]] = Convert.ChangeType(f[2], Type.GetType(f[1]), CultureInfo.InvariantCulture);
                    }
            }
        }

        public object this[string key]
        {
            get { return values[key]; }
            // Writes the settings file on every set, unlike the phone's class, which writes only
            // when Save is called or when the application closes.
            set { values[key] = value; Save(); }
        }

        public bool Contains(string key) { return values.ContainsKey(key); }

        public void Save()
        {
            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
            using (var w = new StreamWriter(store.CreateFile(File)))
                foreach (var kv in values)
                    w.WriteLine(kv.Key + "\t" + kv.Value.GetType().FullName + "\t" + Convert.ToString(kv.Value, CultureInfo.InvariantCulture));
        }
    }
}
