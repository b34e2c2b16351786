/*
 * Starts the mod under BepInEx and Unity. Awake binds settings, watches the config file, registers
 * localized text and loads the asset bundle. Only if the bundle loads does it go on to preload
 * effects, hook piece registration to Jotunn, add console commands, run the content installer and
 * apply Harmony patches. Setting changes reach the installer through SettingChanged. Edits made to
 * the file on disk are flagged on watcher threads and reloaded later from Update on the main
 * thread. OnDestroy removes the watcher, the installer and the patches, in that order.
 */
using System;
using System.IO;
using System.Reflection;
using BepInEx;
using DrainTarPit.Bootstrap;
using DrainTarPit.Building;
using DrainTarPit.Debug;
using DrainTarPit.Effects;
using DrainTarPit.Visuals;
using HarmonyLib;
using KydlCore.Common;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace DrainTarPit
{
    /// <summary>
    /// Entry point. Loads the asset bundle, registers the pieces and console commands,
    /// installs the content setup and applies the Harmony patches.
    /// </summary>
    [BepInPlugin(ModGuid, ModName, ModVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [BepInDependency("com.velvemex.KydlCore", "1.0.0")]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
    public class Plugin : BaseUnityPlugin
    {
        public const string ModGuid = "com.velvemex.DrainTarPit";
        public const string ModName = "DrainTarPit";
        public const string ModVersion = "2.0.0";
        public const string BundleName = "draintarpit";

        internal static Plugin Instance;
        private Harmony _harmony;
        private ModInstaller _installer;
        internal static AssetBundle Bundle;

        // Live config reload: picks up a direct edit of the .cfg while the game runs.
        private FileSystemWatcher _cfgWatcher;
        /// <summary>
        /// Volatile because FileSystemWatcher raises its events on a thread-pool thread, while
        /// TickConfigReload reads and clears this flag on the Unity main thread.
        /// </summary>
        private volatile bool _cfgFileChanged;
        /// <summary>
        /// Realtime deadline for the next reload attempt; zero means no reload is pending.
        /// </summary>
        private float _cfgReloadAt;
        private int _cfgRetries;

        private void Awake()
        {
            Instance = this;
            // The predicate is evaluated each time something is logged, and ModSettings.Bind runs
            // only on the next lines, so the null check keeps early log calls from throwing.
            ModLog.Init(Logger, ModName, () => ModSettings.DebugLog != null && ModSettings.DebugLog.Value);
            ModLog.Info($"{ModName} {ModVersion} loaded (dll built {File.GetLastWriteTime(Assembly.GetExecutingAssembly().Location):yyyy-MM-dd HH:mm:ss})");

            ModSettings.Bind(Config);
            WatchConfigFile();

            // User-facing text via KydlCore's localization helper.
            Loc.Register(DtpText.WithKeys());

            Bundle = LoadBundle();
            if (Bundle == null)
            {
                ModLog.Error("Could not load asset bundle '" + BundleName + "'.");
                // Returning here skips pieces, commands, installer and patches, but the config
                // watcher and localization stay active and Update keeps ticking.
                return;
            }
            foreach (string n in Bundle.GetAllAssetNames())
            {
                ModLog.Verbose("bundle asset: " + n);
            }

            PumpFx.Preload();

            // Registration is deferred: RegisterAll runs when Jotunn raises the event, not at this
            // point.
            PrefabManager.OnVanillaPrefabsAvailable += PieceRegistrar.RegisterAll;
            CommandManager.Instance.AddConsoleCommand(new DtpCommands());

            _installer = new ModInstaller(Config);
            bool installed = _installer.Install();
            // Also fires for values changed by Config.Reload in TickConfigReload. The null check
            // covers events after OnDestroy has cleared the installer.
            Config.SettingChanged += (s, e) => { if (_installer != null) _installer.Refresh(); };
            ModLog.Verbose("Plugin: ModInstaller " + (installed ? "installed" : "reported a problem"));

            _harmony = new Harmony(ModGuid);
            PatchInstaller.Apply(_harmony, Assembly.GetExecutingAssembly());

            ModLog.Info("WaterAndTarPools " + (PoolHooks.PoolsInstalled
                ? "is loaded (" + PoolHooks.PoolsMod + ")"
                : "is loaded after this mod or not installed (pools / water come with it)"));
        }

        /// <summary>
        /// Load the Unity asset bundle from the embedded manifest resource 'draintarpit';
        /// a file next to the DLL is the fallback.
        /// </summary>
        private static AssetBundle LoadBundle()
        {
            Assembly asm = Assembly.GetExecutingAssembly();
            foreach (string res in asm.GetManifestResourceNames())
            {
                // Accepts the bare name or any name ending in ".draintarpit", such as a
                // namespace-prefixed resource.
                if (res != BundleName && !res.EndsWith("." + BundleName)) continue;
                using (Stream s = asm.GetManifestResourceStream(res))
                using (MemoryStream ms = new MemoryStream())
                {
                    if (s != null) s.CopyTo(ms);
                    AssetBundle b = AssetBundle.LoadFromMemory(ms.ToArray());
                    // The first candidate that yields a bundle wins; otherwise the search moves on
                    // to the next resource and finally to the file.
                    if (b != null) return b;
                }
            }
            string fileNextToDll = Path.Combine(Path.GetDirectoryName(asm.Location), BundleName);
            return File.Exists(fileNextToDll) ? AssetBundle.LoadFromFile(fileNextToDll) : null;
        }

        /// <summary>
        /// Watch the BepInEx .cfg and flag a reload when it changes on disk.
        /// </summary>
        private void WatchConfigFile()
        {
            try
            {
                string path = Config.ConfigFilePath;
                _cfgWatcher = new FileSystemWatcher(Path.GetDirectoryName(path), Path.GetFileName(path))
                {
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
                };
                _cfgWatcher.Changed += (s, e) => _cfgFileChanged = true;
                _cfgWatcher.Created += (s, e) => _cfgFileChanged = true;
                _cfgWatcher.Renamed += (s, e) => _cfgFileChanged = true;
                _cfgWatcher.EnableRaisingEvents = true;
            }
            catch (Exception ex)
            {
                // Failure is not fatal; settings still load and in-game changes still apply.
                ModLog.Warn("Config file watcher not started (edits to the .cfg need a restart): " + ex.Message);
            }
        }

        /// <summary>On the main thread: reload the settings once the file stops changing.</summary>
        private void TickConfigReload()
        {
            if (_cfgFileChanged)
            {
                _cfgFileChanged = false;
                // Each new flag pushes the deadline 0.5 s ahead and resets retries, so a burst of
                // writes leads to a single reload about 0.5 s after the last one seen.
                _cfgReloadAt = Time.realtimeSinceStartup + 0.5f;   // settle: editors write in bursts
                _cfgRetries = 0;
            }
            if (_cfgReloadAt <= 0f || Time.realtimeSinceStartup < _cfgReloadAt) return;
            _cfgReloadAt = 0f;
            try
            {
                // A missing file, such as one mid-replace, drops this reload without a retry; a
                // later watcher event schedules another.
                if (!File.Exists(Config.ConfigFilePath)) return;
                Config.Reload();
                ModLog.Info("Config file changed on disk - reloaded.");
            }
            catch (Exception ex)
            {
                // Example: a failed reload retries 1 s later, up to three retries; the fourth
                // failure logs a warning and stops until the file changes again.
                if (++_cfgRetries <= 3) _cfgReloadAt = Time.realtimeSinceStartup + 1f;
                else ModLog.Warn("Config reload failed: " + ex.Message);
            }
        }

        private void OnDestroy()
        {
            if (_cfgWatcher != null) { _cfgWatcher.EnableRaisingEvents = false; _cfgWatcher.Dispose(); _cfgWatcher = null; }
            if (_installer != null) { _installer.Uninstall(); _installer = null; }
            if (_harmony != null) _harmony.UnpatchSelf();
        }

        private void Update()
        {
            // Runs every frame, so the reload deadline is checked against realtime regardless of
            // game pause or time scale.
            TickConfigReload();
            PieceUnlock.Tick();
            MaterialFixer.Tick();
        }

        /// <summary>Run a coroutine on a live MonoBehaviour.</summary>
        internal void RunCoroutine(System.Collections.IEnumerator routine)
        {
            // Lets code without its own MonoBehaviour run coroutines through Instance; they stop
            // when this plugin object is destroyed.
            StartCoroutine(routine);
        }
    }
}
