namespace Melnoro.Core
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text.Json;

    /// <summary>
    /// The patcher's settings: a tree of keys, like the registry's, each holding string values
    /// and sub-keys, names ignoring case. The whole tree is kept in one JSON file, written on each
    /// change.
    /// </summary>
    public sealed class Configuration
    {
        private static readonly object mLock = new object();
        private static string mFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Melnoro Labs", "Configuration.json");
        private static Configuration mRoot;

        private readonly Dictionary<string, string> mValues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Configuration> mSubKeys = new Dictionary<string, Configuration>(StringComparer.OrdinalIgnoreCase);

        private Configuration(string keyPath)
        {
            KeyPath = keyPath;
        }

        /// <summary>
        /// The file that holds the settings; setting it loads them from the new file on the next
        /// Get.
        /// </summary>
        public static string FilePath
        {
            get
            {
                lock (mLock)
                {
                    return mFilePath;
                }
            }

            set
            {
                lock (mLock)
                {
                    mFilePath = value;
                    mRoot = null;
                }
            }
        }

        /// <summary>
        /// The key's path from the root, its names joined with '/'; empty for the root.
        /// </summary>
        public string KeyPath { get; }

        /// <summary>
        /// The value, or null when there is none; setting null removes it.
        /// </summary>
        public string this[string name]
        {
            get
            {
                lock (mLock)
                {
                    return mValues.TryGetValue(name, out string value) ? value : null;
                }
            }

            set
            {
                lock (mLock)
                {
                    if (value == null)
                    {
                        mValues.Remove(name);
                    }
                    else
                    {
                        mValues[name] = value;
                    }

                    Save();
                }
            }
        }

        /// <summary>
        /// The root key.
        /// </summary>
        public static Configuration Get()
        {
            lock (mLock)
            {
                if (mRoot == null)
                {
                    mRoot = new Configuration(string.Empty);
                    if (File.Exists(mFilePath))
                    {
                        mRoot.Load(JsonDocument.Parse(File.ReadAllText(mFilePath)).RootElement);
                    }
                }

                return mRoot;
            }
        }

        /// <summary>
        /// The root's sub-key of that name, created when missing.
        /// </summary>
        public static Configuration Get(string name)
        {
            return Get().GetSubKey(name);
        }

        public IEnumerable<Configuration> GetSubKeys()
        {
            lock (mLock)
            {
                return mSubKeys.Values.ToArray();
            }
        }

        /// <summary>
        /// A snapshot of the sub-key names, so keys can be deleted while it is enumerated.
        /// </summary>
        public IEnumerable<string> GetSubKeyNames()
        {
            lock (mLock)
            {
                return mSubKeys.Keys.ToArray();
            }
        }

        /// <summary>
        /// The sub-key of that name, created when missing.
        /// </summary>
        public Configuration GetSubKey(string name)
        {
            lock (mLock)
            {
                if (!mSubKeys.TryGetValue(name, out Configuration subKey))
                {
                    subKey = AddSubKey(name);
                    Save();
                }

                return subKey;
            }
        }

        /// <summary>
        /// Deletes the sub-key of that name with everything under it; a missing one is ignored.
        /// </summary>
        public void DeleteKey(string name)
        {
            lock (mLock)
            {
                if (mSubKeys.Remove(name))
                {
                    Save();
                }
            }
        }

        private Configuration AddSubKey(string name)
        {
            var subKey = new Configuration(KeyPath.Length == 0 ? name : KeyPath + "/" + name);
            mSubKeys[name] = subKey;
            return subKey;
        }

        private void Load(JsonElement element)
        {
            foreach (JsonProperty value in element.GetProperty("Values").EnumerateObject())
            {
                mValues[value.Name] = value.Value.GetString();
            }

            foreach (JsonProperty subKey in element.GetProperty("Keys").EnumerateObject())
            {
                AddSubKey(subKey.Name).Load(subKey.Value);
            }
        }

        private void Write(Utf8JsonWriter writer)
        {
            writer.WriteStartObject();
            writer.WriteStartObject("Values");
            foreach (var value in mValues)
            {
                writer.WriteString(value.Key, value.Value);
            }

            writer.WriteEndObject();
            writer.WriteStartObject("Keys");
            foreach (var subKey in mSubKeys)
            {
                writer.WritePropertyName(subKey.Key);
                subKey.Value.Write(writer);
            }

            writer.WriteEndObject();
            writer.WriteEndObject();
        }

        /// <summary>
        /// Writes the whole tree, through a temporary file so a failed write leaves the old one.
        /// </summary>
        private static void Save()
        {
            if (mRoot == null)
            {
                return;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(mFilePath)));
            string temporary = mFilePath + ".tmp";
            using (var stream = File.Create(temporary))
            using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true }))
            {
                mRoot.Write(writer);
            }

            File.Move(temporary, mFilePath, true);
        }
    }
}
