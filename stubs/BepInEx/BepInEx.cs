// Stand-in for BepInEx: the plugin attribute, the plugin base class, the log source, the chainloader, and HarmonyX's
// UnpatchSelf on top of the real Harmony package.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    public sealed class PluginInfo
    {
        public string Location { get; internal set; }
    }

    /// <summary>Set up in the constructor, as BepInEx does, so Config, Logger and Info are there before Awake.</summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Location = Chainloader.LoadingPath ?? GetType().Assembly.Location };
            Config = new ConfigFile(Path.Combine(Chainloader.ConfigFolder, metadata.GUID + ".cfg"));
            Logger = new ManualLogSource(metadata.Name);
        }

        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        public ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static GameObject _manager;

        internal static string ConfigFolder = "config";
        internal static string LoadingPath;

        /// <summary>Starts every plugin of the assembly on the one kept manager object.</summary>
        public static List<BaseUnityPlugin> LoadPlugins(string assemblyPath, string configFolder)
        {
            string path = Path.GetFullPath(assemblyPath);
            string name = AssemblyName.GetAssemblyName(path).FullName;
            // An assembly already loaded under that name is used as it is, so its types stay the ones callers see.
            Assembly assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.FullName == name)
                                ?? Assembly.LoadFrom(path);

            if (_manager == null)
            {
                _manager = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(_manager);
            }

            ConfigFolder = configFolder;
            LoadingPath = path;
            List<BaseUnityPlugin> plugins = new List<BaseUnityPlugin>();
            foreach (Type type in assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(BaseUnityPlugin)) && !t.IsAbstract && t.IsDefined(typeof(BepInPlugin))))
            {
                plugins.Add((BaseUnityPlugin)_manager.AddComponent(type));
            }

            LoadingPath = null;
            return plugins;
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data) => Log("Info", data);

        public void LogWarning(object data) => Log("Warning", data);

        private void Log(string level, object data) => Console.WriteLine($"[{level}:{SourceName}] {data}");
    }
}

namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
