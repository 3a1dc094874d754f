/*
 * Saves objects as JSON files in a per-user folder under local application data, and reads them
 * back. Load gives a new default instance when the file is missing.
 */
using System;
using System.IO;
using System.Web.Script.Serialization;

namespace Prohodnaya
{
    static class Store
    {
        public static string Dir
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Prohodnaya"); }
        }

        public static T Load<T>(string name) where T : new()
        {
            string path = Path.Combine(Dir, name);
            // This lets a first run start without any files.
            if (!File.Exists(path)) return new T();
            return new JavaScriptSerializer().Deserialize<T>(File.ReadAllText(path));
        }

        public static void Save(string name, object value)
        {
            // Creates the folder on every save; nothing happens if it already exists.
            Directory.CreateDirectory(Dir);
            File.WriteAllText(Path.Combine(Dir, name), new JavaScriptSerializer().Serialize(value));
        }
    }
}
