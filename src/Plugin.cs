/*
 * Sets the mod up once when the game loads and keeps its settings in step with the file on disk
 * while the game runs. Awake sets up logging, binds and shares the settings, starts a file
 * watcher, and loads the art bundle, looking for an embedded copy before the file beside the DLL.
 * Only when that bundle loads does it go on to register pieces, install the mod and apply the
 * Harmony patches. The watcher only raises a flag; Update turns that flag into a delayed reload on
 * the main thread. OnDestroy undoes the watcher, installer and patches.
 */
using System;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using DrainTarPit.Building;
using DrainTarPit.Bootstrap;
using DrainTarPit.Core;
using DrainTarPit.Debug;
using DrainTarPit.Effects;
using DrainTarPit.Visuals;
using HarmonyLib;
using KydlCore.Common;
using UnityEngine;

namespace DrainTarPit
{
    [BepInPlugin(ModGuid, ModName, ModVersion)]
    [BepInDependency("com.velvemex.KydlCore", "1.2.0")]
    public class Plugin : BaseUnityPlugin
    {
        public const string ModGuid = "com.velvemex.DrainTarPit";
        public const string ModName = "DrainTarPit";
        private const string KydlToolsGuid = "com.velvemex.KydlTools";
        public const string ModVersion = "2.0.2";
        public const string BundleName = "draintarpit";
        internal static Plugin Instance;
        private Harmony _harmony;
        private ModInstaller _installer;
        internal static AssetBundle Bundle;
        private FileSystemWatcher _cfgWatcher;
        /// <summary>
        /// Volatile because FileSystemWatcher raises its events on thread-pool threads, while
        /// TickConfigReload reads and clears the flag on Unity's main thread.
        /// </summary>
        private volatile bool _cfgFileChanged;
        /// <summary>
        /// Zero means no reload is pending; otherwise this is the realtimeSinceStartup value at or
        /// after which the reload runs.
        /// </summary>
        private float _cfgReloadAt;
        /// <summary>
        /// Failed reload attempts since the last change was seen; only a new change resets it, so a
        /// success still reports the count.
        /// </summary>
        private int _cfgRetries;

        /// <summary>
        /// Console commands are added only when the KydlTools plugin is in the chainloader's plugin
        /// list; otherwise the mod runs without them.
        /// </summary>
        private void Start()
        {
            if (Chainloader.PluginInfos.ContainsKey(KydlToolsGuid))
            {
                KyCommands.Add(new DtpCommands());
                ModLog.Verbose("Plugin: KydlTools is loaded - console commands registered (" + Chainloader.PluginInfos.Count + " plugins loaded)");
            }
            else
            {
                ModLog.Verbose("Plugin: KydlTools is not loaded - no console commands (" + Chainloader.PluginInfos.Count + " plugins loaded)");
            }
        }

        private void Awake()
        {
            Instance = this;
            // The debug check is a lambda that tests for null, so logging works before
            // ModSettings.Bind has created DebugLog.
            ModLog.Init(Logger, ModName, () => ModSettings.DebugLog != null && ModSettings.DebugLog.Value);
            ModLog.Info(ModName + " " + ModVersion + " loaded (dll built " + File.GetLastWriteTime(Assembly.GetExecutingAssembly().Location).ToString("yyyy-MM-dd HH:mm:ss") + ")");
            RuleLog.Sink = ModLog.Verbose;
            RuleLog.DebugOn = () => ModSettings.DebugLog != null && ModSettings.DebugLog.Value;
            ModSettings.Bind(Config);
            // Settings are shared only after Bind has created the entries.
            ModSync.ShareAdminOnly(Config);
            ModSync.Start();
            WatchConfigFile();
            Loc.Register(DtpText.WithKeys());
            Bundle = LoadBundle();
            // A missing bundle stops setup here, so the installer and Harmony stay null; OnDestroy
            // checks both for null before using them.
            if (Bundle == null)
            {
                ModLog.Error("Could not load asset bundle '" + BundleName + "'.");
                return;
            }
            foreach (string assetName in Bundle.GetAllAssetNames())
                ModLog.Verbose("bundle asset: " + assetName);
            PumpFx.Preload();
            // Piece registration is handed to KyPrefabs.WhenVanillaAvailable instead of running
            // now.
            KyPrefabs.WhenVanillaAvailable(() => PieceRegistrar.RegisterAll());
            _installer = new ModInstaller(Config);
            bool installReady = _installer.Install();
            // Every setting change, including ones a reload from disk brings in, makes the
            // installer refresh.
            Config.SettingChanged += (s, e) =>
            {
                if (_installer != null)
                    _installer.Refresh();
            };
            ModLog.Verbose("Plugin: ModInstaller " + (installReady ? "installed" : "reported a problem"));
            // The Harmony id is the mod GUID, so UnpatchSelf in OnDestroy removes only this mod's
            // patches.
            _harmony = new Harmony(ModGuid);
            PatchInstaller.Apply(_harmony, Assembly.GetExecutingAssembly());
            ModLog.Info("WaterAndTarPools " + (PoolHooks.PoolsInstalled ? "is loaded (" + PoolHooks.PoolsMod + ")" : "is loaded after this mod or not installed (pools / water come with it)"));
        }

        private static AssetBundle LoadBundle()
        {
            if (RuleLog.IsOn())
                ModLog.Verbose("Plugin.LoadBundle: looking for the bundle '" + BundleName + "' (embedded resource first, then the file next to the DLL)");
            Assembly asm = Assembly.GetExecutingAssembly();
            foreach (string res in asm.GetManifestResourceNames())
            {
                // A resource matches by exact name or by a dotted suffix, so a resource named
                // "DrainTarPit.draintarpit" is found.
                if (res == BundleName || res.EndsWith("." + BundleName))
                {
                    using (Stream st = asm.GetManifestResourceStream(res))
                    using (MemoryStream ms = new MemoryStream())
                    {
                        if (st != null)
                            st.CopyTo(ms);
                        AssetBundle b = AssetBundle.LoadFromMemory(ms.ToArray());
                        // If an embedded match gives no bundle, the loop goes on to other
                        // resources and then to the file next to the DLL.
                        if (b != null)
                        {
                            if (RuleLog.IsOn())
                                ModLog.Verbose("Plugin.LoadBundle: returns " + b + " (line 82)");
                            return b;
                        }
                    }
                }
            }
            string path = Path.Combine(Path.GetDirectoryName(asm.Location), BundleName);
            // Returns null when neither source gives a bundle; Awake treats that as fatal to
            // setup.
            AssetBundle file = File.Exists(path) ? AssetBundle.LoadFromFile(path) : null;
            if (RuleLog.IsOn())
                ModLog.Verbose("Plugin.LoadBundle: returns " + file + " (line 86)");
            return file;
        }

        private void WatchConfigFile()
        {
            try
            {
                string file = Config.ConfigFilePath;
                // Only this one file in its directory is watched; any error is caught and the mod
                // runs without live reloads.
                _cfgWatcher = new FileSystemWatcher(Path.GetDirectoryName(file), Path.GetFileName(file))
                {
                    NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName | NotifyFilters.Size
                };
                _cfgWatcher.Changed += (s, e) => { _cfgFileChanged = true; };
                _cfgWatcher.Created += (s, e) => { _cfgFileChanged = true; };
                _cfgWatcher.Renamed += (s, e) => { _cfgFileChanged = true; };
                _cfgWatcher.EnableRaisingEvents = true;
            }
            catch (Exception ex)
            {
                ModLog.Warn("Config file watcher not started (edits to the .cfg need a restart): " + ex.Message);
            }
        }

        private void TickConfigReload()
        {
            if (_cfgFileChanged)
            {
                _cfgFileChanged = false;
                // Each new event pushes the reload back, so a burst of writes gives a single
                // reload: a save at 10.0s reloads at 10.5s.
                _cfgReloadAt = Time.realtimeSinceStartup + 0.5f;
                _cfgRetries = 0;
            }
            if (_cfgReloadAt <= 0f || Time.realtimeSinceStartup < _cfgReloadAt)
            {
                if (RuleLog.IsOn())
                    ModLog.Every("Plugin.TickConfigReload:117", 2d,
                        "Plugin.TickConfigReload: returns (line 117) - when _cfgReloadAt <= 0f || Time.realtimeSinceStartup < _cfgReloadAt: _cfgReloadAt=" + _cfgReloadAt + ", Time.realtimeSinceStartup=" + Time.realtimeSinceStartup);
                return;
            }
            // Cleared before trying, so a missing file or a success does not repeat until the
            // watcher sees another change.
            _cfgReloadAt = 0f;
            try
            {
                // A missing file is skipped without a retry; a later Created or Renamed event
                // schedules a new attempt.
                if (!File.Exists(Config.ConfigFilePath))
                {
                    if (RuleLog.IsOn())
                        ModLog.Every("Plugin.TickConfigReload:121", 2d,
                            "Plugin.TickConfigReload: returns (line 121) - when !File.Exists(Config.ConfigFilePath): Config.ConfigFilePath=" + Config.ConfigFilePath);
                    return;
                }
                Config.Reload();
                ModLog.Info("Config file changed on disk - reloaded (retries so far " + _cfgRetries + ").");
            }
            catch (Exception ex)
            {
                // Failures at 10.5s retry at 11.5s, 12.5s and 13.5s; the fourth failure logs a
                // warning and stops retrying.
                if (++_cfgRetries <= 3)
                    _cfgReloadAt = Time.realtimeSinceStartup + 1f;
                else
                    ModLog.Warn("Config reload failed: " + ex.Message);
            }
        }

        private void OnDestroy()
        {
            if (RuleLog.IsOn())
                ModLog.Verbose("Plugin.OnDestroy: watcher=" + (_cfgWatcher != null) + ", installer=" + (_installer != null) + ", harmony=" + (_harmony != null));
            // The watcher is stopped first so no event can arrive while the rest is torn down.
            if (_cfgWatcher != null) { _cfgWatcher.EnableRaisingEvents = false; _cfgWatcher.Dispose(); _cfgWatcher = null; }
            if (_installer != null) { _installer.Uninstall(); _installer = null; }
            if (_harmony != null) _harmony.UnpatchSelf();
        }

        private void Update()
        {
            if (RuleLog.IsOn())
                ModLog.Every("Plugin.Update", 2d, "Plugin.Update: config reload due=" + (_cfgReloadAt > 0f) + ", mod on=" + ModSettings.On);
            TickConfigReload();
            PieceUnlock.Tick();
            MaterialFixer.Tick();
        }

        /// <summary>
        /// Lets code without its own MonoBehaviour run a coroutine on this plugin object; Unity
        /// stops it when the object is destroyed.
        /// </summary>
        internal void RunCoroutine(System.Collections.IEnumerator routine)
        {
            StartCoroutine(routine);
        }
    }
}
