// Stand-in for the IL2CPP plugin loader (BepInEx 6): the plugin attribute, the plugin base class and
// the loader's folders. The host program sets the root, creates the plugin and calls Load().
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }

        public BepInPlugin(string GUID, string Name, string Version) => (this.GUID, this.Name) = (GUID, Name);
    }

    public static class Paths
    {
        public static string ConfigPath { get; private set; }
        public static string PluginPath { get; private set; }
        public static string CachePath { get; private set; }

        static Paths() => SetRoot(Path.Combine(AppContext.BaseDirectory, "BepInEx"));

        /// <summary>Host side: the loader's folder; config, plugins and cache sit inside it.</summary>
        public static void SetRoot(string dir)
        {
            dir = Path.GetFullPath(dir);
            ConfigPath = Path.Combine(dir, "config");
            PluginPath = Path.Combine(dir, "plugins");
            CachePath = Path.Combine(dir, "cache");
        }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }

        protected BasePlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException(GetType().Name + " has no [BepInPlugin]");
            Log = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
        }

        public abstract void Load();

        /// <summary>A new GameObject kept across scenes, carrying one T.</summary>
        public T AddComponent<T>() where T : MonoBehaviour, new()
        {
            var go = new GameObject(typeof(T).Name);
            UnityEngine.Object.DontDestroyOnLoad(go);
            return go.AddComponent<T>();
        }
    }
}
