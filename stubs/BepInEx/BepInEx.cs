// Stand-in for the BepInEx mod loader: plug-in attributes, BaseUnityPlugin with Logger and Info, a log source
// printing "[Level:Name] message", and a chainloader that loads the plug-in DLLs under a folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public string Location { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Metadata = meta, Location = GetType().Assembly.Location, Instance = this };
            // A plug-in class without BepInPlugin falls back here to its type name. Real BepInEx
            // throws instead.
            Logger = new ManualLogSource(meta?.Name ?? GetType().Name);
        }
    }

    public static class Chainloader
    {
        public static readonly Dictionary<string, PluginInfo> PluginInfos = new Dictionary<string, PluginInfo>();
        static readonly ManualLogSource log = new ManualLogSource("BepInEx");

        /// <summary>Loads every plug-in DLL under folder (and the plug-ins of the given assemblies), orders them by
        /// hard dependencies, and adds each plug-in to its own GameObject. A plug-in missing a hard dependency is skipped.</summary>
        public static void Load(string folder, params Assembly[] preloaded)
        {
            var dlls = Directory.GetFiles(folder, "*.dll", SearchOption.AllDirectories);
            AssemblyLoadContext.Default.Resolving += (context, name) =>
                dlls.FirstOrDefault(d => Path.GetFileNameWithoutExtension(d) == name.Name) is string d ? context.LoadFromAssemblyPath(Path.GetFullPath(d)) : null;
            var assemblies = preloaded.ToList();
            foreach (var dll in dlls)
            {
                var name = AssemblyName.GetAssemblyName(dll).Name;
                var loaded = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name);
                try { assemblies.Add(loaded ?? AssemblyLoadContext.Default.LoadFromAssemblyPath(Path.GetFullPath(dll))); }
                catch (Exception e) { log.LogError("Could not load " + dll + ": " + e.Message); }
            }
            var types = assemblies.Distinct().SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); } })
                .Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.IsDefined(typeof(BepInPlugin))).ToList();
            var byGuid = types.ToDictionary(t => t.GetCustomAttribute<BepInPlugin>().GUID);
            var visiting = new HashSet<string>();
            void Start(string guid)
            {
                if (PluginInfos.ContainsKey(guid) || !visiting.Add(guid)) return;
                var type = byGuid[guid];
                foreach (var dep in type.GetCustomAttributes<BepInDependency>())
                {
                    if (byGuid.ContainsKey(dep.DependencyGUID)) Start(dep.DependencyGUID);
                    if (dep.Flags == BepInDependency.DependencyFlags.HardDependency && !PluginInfos.ContainsKey(dep.DependencyGUID))
                    { log.LogError("Skipping " + guid + ": missing hard dependency " + dep.DependencyGUID); return; }
                }
                var meta = type.GetCustomAttribute<BepInPlugin>();
                log.LogInfo("Loading [" + meta.Name + " " + meta.Version + "]");
                // Each plug-in gets its own GameObject named by its GUID. Real BepInEx adds every
                // plug-in to a single manager GameObject.
                var plugin = (BaseUnityPlugin)new GameObject(meta.GUID).AddComponent(type);
                PluginInfos[guid] = plugin.Info;
            }
            foreach (var guid in byGuid.Keys.OrderBy(g => g, StringComparer.Ordinal)) Start(guid);
        }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { Error = 2, Warning = 4, Info = 16 }

    public sealed class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        /// <summary>
        /// Log writes straight to the console. Real BepInEx hands each entry to registered log
        /// listeners.
        /// </summary>
        public void Log(LogLevel level, object data) => Console.WriteLine("[" + level + ":" + SourceName + "] " + data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
    }
}
