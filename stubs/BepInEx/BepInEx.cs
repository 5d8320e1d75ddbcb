// Stand-in for BepInEx, the mod loader: the plug-in attributes, BaseUnityPlugin and the chainloader
// that loads every [BepInPlugin] class from the DLLs beside the program. Not BepInEx's code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2,
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public static class Paths
    {
        public static string ConfigPath => Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            Info = Chainloader.PluginInfos[GetType().GetCustomAttribute<BepInPlugin>().GUID];
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, Info.Metadata.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static readonly Dictionary<string, PluginInfo> PluginInfos = new();
        static GameObject s_manager;

        /// <summary>
        /// Loads each plug-in that is not loaded yet once its hard dependencies are, as BepInEx
        /// does at the game's start.
        /// </summary>
        public static void Start()
        {
            if (!s_manager)
            {
                s_manager = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(s_manager);
            }
            // Only the DLLs directly beside the program are scanned, whereas BepInEx searches its
            // plugins folder and the folders below it.
            var waiting = Directory.GetFiles(AppContext.BaseDirectory, "*.dll").SelectMany(PluginTypes)
                .Where(type => !IsLoaded(type.GetCustomAttribute<BepInPlugin>().GUID)).ToList();
            for (var ready = waiting; ready.Count > 0; waiting = waiting.Except(ready).ToList())
            {
                // Only hard dependencies hold a plug-in back here; BepInEx also loads a soft
                // dependency that is present before the plug-in that names it, which this stub
                // does not ensure.
                ready = waiting.Where(type => type.GetCustomAttributes<BepInDependency>()
                    .All(dependency => !dependency.Flags.HasFlag(BepInDependency.DependencyFlags.HardDependency) || IsLoaded(dependency.DependencyGUID))).ToList();
                foreach (var type in ready)
                {
                    var metadata = type.GetCustomAttribute<BepInPlugin>();
                    System.Console.WriteLine($"[Info   :   BepInEx] Loading [{metadata.Name} {metadata.Version}]");
                    var info = PluginInfos[metadata.GUID] = new PluginInfo { Metadata = metadata };
                    info.Instance = (BaseUnityPlugin)s_manager.AddComponent(type);
                }
            }
            foreach (var type in waiting)
            {
                System.Console.WriteLine($"[Error  :   BepInEx] Could not load [{type.GetCustomAttribute<BepInPlugin>().Name}] because it has missing dependencies");
            }
        }

        static bool IsLoaded(string guid) => PluginInfos.TryGetValue(guid, out var info) && info.Instance;

        static IEnumerable<Type> PluginTypes(string path)
        {
            try
            {
                return Assembly.LoadFrom(path).GetTypes().Where(type => !type.IsAbstract && type.IsDefined(typeof(BepInPlugin)));
            }
            catch (Exception e) when (e is BadImageFormatException || e is ReflectionTypeLoadException || e is FileLoadException)
            {
                return Type.EmptyTypes;
            }
        }
    }
}
