// Stand-in for UnityEngine's Application, RuntimePlatform, PlayerPrefs, Debug and JsonUtility,
// written from the View's calls. Settings come from environment variables (FLUXWAR_*), with defaults.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Newtonsoft.Json;

namespace UnityEngine
{
    public enum RuntimePlatform { OSXPlayer, WindowsPlayer, LinuxPlayer }

    public static class Application
    {
        public static int targetFrameRate { get; set; }
        public static bool runInBackground { get; set; }
        /// <summary>
        /// These are fixed here as focused and not in the editor, while Unity reports the real
        /// window focus and where it runs.
        /// </summary>
        public static bool isFocused => true;
        public static bool isEditor => false;

        public static string version => Setting("FLUXWAR_VERSION", "1.0.0");

        // This machine's, unless set to one of the players the updater serves.
        public static RuntimePlatform platform =>
            Enum.TryParse<RuntimePlatform>(Environment.GetEnvironmentVariable("FLUXWAR_PLATFORM"), out var p) ? p
            : RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? RuntimePlatform.WindowsPlayer
            : RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? RuntimePlatform.OSXPlayer
            : RuntimePlatform.LinuxPlayer;

        /// <summary>
        /// Unity builds this folder from the company and product names; here it comes from
        /// FLUXWAR_PERSISTENT_DATA_PATH, or else a fixed folder under the user's application data,
        /// or under the temp folder when that path is empty.
        /// </summary>
        public static string persistentDataPath => Setting("FLUXWAR_PERSISTENT_DATA_PATH",
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify) is var home && home != "" ? home : Path.GetTempPath(), "FluxWar"));

        public static string temporaryCachePath => Setting("FLUXWAR_CACHE_PATH", Path.Combine(Path.GetTempPath(), "FluxWar"));

        // The project's src/Assets: above the current folder, else beside the source this stand-in was built from.
        public static string dataPath => Setting("FLUXWAR_DATA_PATH", FindAssets(Directory.GetCurrentDirectory()) ?? FindAssets(BuiltFrom()) ?? Path.GetFullPath("Assets"));

        static string FindAssets(string dir)
        {
            for (; dir != null; dir = Path.GetDirectoryName(dir))
                if (Directory.Exists(Path.Combine(dir, "src", "Assets"))) return Path.Combine(dir, "src", "Assets");
            return null;
        }

        static string BuiltFrom([CallerFilePath] string file = "") => Path.GetDirectoryName(file);

        static string Setting(string name, string fallback)
        {
            var v = Environment.GetEnvironmentVariable(name);
            return string.IsNullOrEmpty(v) ? fallback : v;
        }

        /// <summary>
        /// This only prints the URL, where Unity would hand it to the system to open.
        /// </summary>
        public static void OpenURL(string url) => Console.WriteLine("OpenURL " + url);

        // The loop ends after this frame, with OnApplicationQuit and OnDestroy.
        public static void Quit() => StandIn.quitting = true;
    }

    // Kept as JSON in a file under persistentDataPath, written on every change.
    public static class PlayerPrefs
    {
        sealed class Store
        {
            public Dictionary<string, int> ints = new Dictionary<string, int>();
            public Dictionary<string, string> strings = new Dictionary<string, string>();
        }

        static Store store;
        static string storePath;

        static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");

        internal static void Forget() => store = null;

        static Store Load()
        {
            if (store != null && storePath == FilePath) return store;
            storePath = FilePath;
            store = File.Exists(storePath) ? JsonConvert.DeserializeObject<Store>(File.ReadAllText(storePath)) ?? new Store() : new Store();
            return store;
        }

        static void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(storePath));
            File.WriteAllText(storePath, JsonConvert.SerializeObject(store, Formatting.Indented));
        }

        public static int GetInt(string key, int defaultValue) => Load().ints.TryGetValue(key, out var v) ? v : defaultValue;
        public static string GetString(string key, string defaultValue) => Load().strings.TryGetValue(key, out var v) ? v : defaultValue;
        public static void SetInt(string key, int value) { Load().ints[key] = value; Save(); }
        public static void SetString(string key, string value) { Load().strings[key] = value; Save(); }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message ?? "Null");
        public static void LogWarning(object message) => Console.WriteLine(message ?? "Null");
        public static void LogError(object message) => Console.Error.WriteLine(message ?? "Null");
        public static void LogException(Exception e) => Console.Error.WriteLine(e);
    }

    // Public fields of [Serializable] classes, as Unity's serializer sees them.
    public static class JsonUtility
    {
        public static T FromJson<T>(string json) => JsonConvert.DeserializeObject<T>(json);
    }
}
