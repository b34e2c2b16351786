/*
 * Stand-in for BepInEx's plug-in side (BepInEx.dll): the BepInPlugin / BepInDependency attributes,
 * BaseUnityPlugin (Config, Logger, Info), PluginInfo, Paths, UnityInput and the chainloader that
 * loads the plug-in classes it is given, in dependency order, onto one manager object. Also the
 * loader Harmony's UnpatchSelf, handed on to Lib.Harmony's UnpatchAll(Id).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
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
        public enum DependencyFlags { HardDependency = 1 }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public Version MinimumVersion { get; }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
            MinimumVersion = new Version(0, 0);
        }

        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion)
            : this(DependencyGUID)
        {
            MinimumVersion = new Version(MinimumDependencyVersion);
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }
        public override string ToString() => Metadata.Name + " " + Metadata.Version;
    }

    /// <summary>Folders of the loader; the host points ConfigPath at a folder of its choosing.</summary>
    public static class Paths
    {
        public static string BepInExRootPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");
        public static string ConfigPath { get; set; } = Path.Combine(BepInExRootPath, "config");
        public static string PluginPath { get; set; } = Path.Combine(BepInExRootPath, "plugins");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
            Info = Bootstrap.Chainloader.PluginInfos.TryGetValue(meta.GUID, out PluginInfo known)
                ? known
                : new PluginInfo { Metadata = meta, Location = GetType().Assembly.Location };
            Logger = Logging.Logger.CreateLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false, meta);
        }
    }

    public interface IInputSystem
    {
        bool GetKey(KeyCode key);
        bool GetKeyDown(KeyCode key);
        bool GetKeyUp(KeyCode key);
    }

    /// <summary>The loader's input: hands on to the engine's Input, which holds the keys the host presses.</summary>
    public static class UnityInput
    {
        private sealed class LegacyInput : IInputSystem
        {
            public bool GetKey(KeyCode key) => Input.GetKey(key);
            public bool GetKeyDown(KeyCode key) => Input.GetKeyDown(key);
            public bool GetKeyUp(KeyCode key) => Input.GetKeyUp(key);
        }

        public static IInputSystem Current { get; } = new LegacyInput();
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static GameObject ManagerObject { get; private set; }
        private static readonly ManualLogSource Log = Logging.Logger.CreateLogSource("BepInEx");

        /// <summary>
        /// Loads the given plug-in classes in dependency order, as the loader does with the DLLs it
        /// finds: a plug-in whose hard dependency is missing or too old is skipped with an error.
        /// Awake runs as each is added; Start comes with the next frame.
        /// </summary>
        public static void Load(params Type[] pluginTypes)
        {
            if (ManagerObject == null)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            }
            var pending = pluginTypes.ToDictionary(t => t.GetCustomAttribute<BepInPlugin>().GUID);
            var visiting = new HashSet<string>();
            foreach (string guid in pending.Keys.ToList())
                LoadOne(guid, pending, visiting);
        }

        private static void LoadOne(string guid, Dictionary<string, Type> pending, HashSet<string> visiting)
        {
            if (PluginInfos.ContainsKey(guid) || !pending.TryGetValue(guid, out Type type) || !visiting.Add(guid))
                return;
            BepInPlugin meta = type.GetCustomAttribute<BepInPlugin>();
            foreach (BepInDependency dep in type.GetCustomAttributes<BepInDependency>())
            {
                LoadOne(dep.DependencyGUID, pending, visiting);
                if (dep.Flags != BepInDependency.DependencyFlags.HardDependency)
                    continue;
                if (!PluginInfos.TryGetValue(dep.DependencyGUID, out PluginInfo have) || have.Metadata.Version < dep.MinimumVersion)
                {
                    Log.LogError("Could not load [" + meta.Name + " " + meta.Version + "] because it has missing dependencies: " + dep.DependencyGUID + " (v" + dep.MinimumVersion + " or newer)");
                    return;
                }
            }
            var info = new PluginInfo { Metadata = meta, Location = type.Assembly.Location };
            PluginInfos[guid] = info;
            Log.LogInfo("Loading [" + meta.Name + " " + meta.Version + "]");
            info.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(type);
        }
    }
}

namespace HarmonyLib
{
    /// <summary>The member that the loader's own Harmony build offers.</summary>
    public static class HarmonyLoaderExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
