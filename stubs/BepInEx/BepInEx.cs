// Stand-in for BepInEx, the plugin loader: the plugin attribute and base class, paths, logging,
// and the chainloader that loads every plugin DLL under <game folder>/BepInEx/plugins.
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
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public string Location { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    /// <summary>Config, Logger and Info are ready before the plugin's Awake.</summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            // When the chainloader has not registered the GUID, this PluginInfo has no Location or
            // Instance. BepInEx fills both, from the plugin's assembly and from the plugin itself.
            Info = Chainloader.PluginInfos.TryGetValue(metadata.GUID, out var info) ? info : new PluginInfo { Metadata = metadata };
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), metadata);
            Logger = new ManualLogSource(metadata.Name);
        }
    }

    public static class Paths
    {
        public static string BepInExRootPath { get; internal set; }
        public static string ConfigPath { get; internal set; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void LogInfo(object data) { Log("Info", data); }
        public void LogWarning(object data) { Log("Warning", data); }
        public void LogError(object data) { Log("Error", data); }
        private void Log(string level, object data) { Console.WriteLine("[" + level.PadRight(7) + ":" + SourceName + "] " + data); }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>Loads every plugin DLL under root/BepInEx/plugins, subfolders too, each plugin
        /// class as a component of one manager object.</summary>
        internal static void Start(string root)
        {
            Paths.BepInExRootPath = Path.Combine(Path.GetFullPath(root), "BepInEx");
            Paths.ConfigPath = Path.Combine(Paths.BepInExRootPath, "config");
            PluginInfos.Clear();
            var log = new ManualLogSource("BepInEx");
            var manager = new GameObject("BepInEx_Manager");
            string folder = Path.Combine(Paths.BepInExRootPath, "plugins");
            Directory.CreateDirectory(folder);
            foreach (string file in Directory.GetFiles(folder, "*.dll", SearchOption.AllDirectories).OrderBy(x => x, StringComparer.Ordinal))
            {
                Type[] plugins;
                try { plugins = Assembly.LoadFrom(file).GetTypes().Where(x => x.IsSubclassOf(typeof(BaseUnityPlugin)) && !x.IsAbstract && x.GetCustomAttribute<BepInPlugin>() != null).ToArray(); }
                catch (Exception ex) { log.LogWarning("Skipping " + file + ": " + ex.Message); continue; }
                if (plugins.Length == 0) log.LogInfo("Skipping " + file + ": it holds no plugin");
                foreach (var type in plugins)
                {
                    var metadata = type.GetCustomAttribute<BepInPlugin>();
                    // Here the first DLL in ordinal path order keeps a duplicated GUID, and no
                    // dependency order is applied. BepInEx sorts plugins by their declared
                    // dependencies and keeps the highest version of a duplicated GUID.
                    if (PluginInfos.ContainsKey(metadata.GUID)) { log.LogWarning("Skipping " + file + ": " + metadata.GUID + " is loaded already"); continue; }
                    var info = PluginInfos[metadata.GUID] = new PluginInfo { Metadata = metadata, Location = file };
                    log.LogInfo("Loading [" + metadata.Name + " " + metadata.Version + "]");
                    info.Instance = (BaseUnityPlugin)manager.AddComponent(type);
                }
            }
        }
    }
}
