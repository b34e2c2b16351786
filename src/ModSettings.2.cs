/*
 * Declares the mod's BepInEx config entries and turns them into the switches the rest of the mod
 * reads. Bind runs the whole setup in a fixed order. It first snapshots the raw cfg lines, then
 * binds the General, hose, Building, Effects, Drain and pump entries. After that it corrects
 * decimal-comma numbers from the snapshot, drops leftover lines, saves, and finally hooks the hose
 * settings. Until Bind runs, the entry fields are null and the On-style properties count a null
 * switch as on. Each feature switch is also gated by EnableAll, so turning EnableAll off turns
 * every derived switch off.
 */
using System.Collections;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using KydlCore.Common;
using UnityEngine;

namespace DrainTarPit
{
    internal static partial class ModSettings
    {
        // ---- General ----
        public static ConfigEntry<bool> EnableAll;
        public static ConfigEntry<bool> DebugLog;

        // ---- Hoses ----
        public static ConfigEntry<bool> WorldHoseEnable;
        /// <summary>
        /// These two switches decide whether the Eff* properties below hand out the chosen hose
        /// style and opacity or fall back to defaults.
        /// </summary>
        public static ConfigEntry<bool> BuildHoseEnable;
        public static ConfigEntry<WorldHoseStyleOption> WorldHoseStyle;
        public static ConfigEntry<float> WorldHoseOpacity;
        public static ConfigEntry<HoseStyleOption> BuildHoseStyle;
        public static ConfigEntry<float> BuildHoseOpacity;

        // ---- Building ----
        public static ConfigEntry<bool> BuildingEnable;
        public static ConfigEntry<KeyCode> TiltKey;
        public static ConfigEntry<KeyCode> RollKey;
        public static ConfigEntry<KeyCode> TiltResetKey;
        public static ConfigEntry<float> TiltStep;

        // ---- Effects ----
        public static ConfigEntry<bool> EffectsEnable;
        public static ConfigEntry<bool> SoundEffects;
        public static ConfigEntry<float> EffectsVolume;
        public static ConfigEntry<bool> ScratchSounds;
        public static ConfigEntry<bool> TarSplashSound;
        public static ConfigEntry<bool> TarSlugFlow;
        public static ConfigEntry<float> LiquidFlowSpeed;
        public static ConfigEntry<float> NozzleFlowAmount;
        public static ConfigEntry<bool> NozzlePuddle;
        public static ConfigEntry<float> NozzlePressure;
        public static ConfigEntry<float> NozzleFlowSeconds;
        public static ConfigEntry<float> PourSoundOffset;

        // ---- Drain ----
        public static ConfigEntry<bool> DrainEnable;
        public static ConfigEntry<float> VolumePerStroke;
        public static ConfigEntry<float> DrainRadius;
        public static ConfigEntry<float> StrainerSearchRadius;
        public static ConfigEntry<float> StrainerReach;
        public static ConfigEntry<float> MinTarDepth;
        public static ConfigEntry<int> MaxChainPieces;
        public static ConfigEntry<float> SnapTolerance;
        public static ConfigEntry<float> RefillMinutes;

        // ---- Pump ----
        public static ConfigEntry<bool> AutoReach;


        // The mod is on unless EnableAll is switched off. Off = nothing listens, nothing pumps
        // or flows; already-built pumps/hoses stay in the world and can still be built.
        public static bool On { get { return EnableAll == null || EnableAll.Value; } }

        // Building keys only act when both this and the mod are on.
        public static bool BuildingOn { get { return On && (BuildingEnable == null || BuildingEnable.Value); } }

        // Sounds and pictures (pour, slug, splashes). Off = a stroke still moves the liquid,
        // but nothing visible or audible from this mod is made.
        public static bool EffectsOn { get { return On && (EffectsEnable == null || EffectsEnable.Value); } }

        // Off = strokes move nothing. The pump and the hoses can still be built and used.
        public static bool DrainOn { get { return On && (DrainEnable == null || DrainEnable.Value); } }

        // Off = every hose looks like the vanilla default (style and opacity ignored).
        public static WorldHoseStyleOption EffWorldStyle
        {
            // With the switch off, the enum's Default member comes back whatever WorldHoseStyle
            // holds; a null switch counts as on, so the chosen style is returned.
            get { return WorldHoseEnable != null && !WorldHoseEnable.Value ? WorldHoseStyleOption.Default : WorldHoseStyle.Value; }
        }
        // Off = new hoses use the default style and opacity.
        public static HoseStyleOption EffBuildStyle
        {
            // Unlike the world style, the fallback here is the entry's own bound default (its
            // DefaultValue), not a fixed enum member, so changing the default at bind time changes
            // what "off" looks like.
            get { return BuildHoseEnable != null && !BuildHoseEnable.Value ? Default(BuildHoseStyle) : BuildHoseStyle.Value; }
        }
        public static float EffBuildOpacity
        {
            // Same rule for opacity: while BuildHoseEnable is off, a user's edited opacity is
            // ignored and the bound default is returned instead.
            get { return BuildHoseEnable != null && !BuildHoseEnable.Value ? Default(BuildHoseOpacity) : BuildHoseOpacity.Value; }
        }
        /// <summary>
        /// An unbound entry yields default(T) (false, 0 or the enum's zero value); otherwise
        /// DefaultValue, stored as object, is cast back to T, which matches because the entry is a
        /// ConfigEntry&lt;T&gt;.
        /// </summary>
        private static T Default<T>(ConfigEntry<T> e) { return e == null ? default(T) : (T)e.DefaultValue; }

        // ------------------------------------------------------------------
        // Bind / hook / inert
        // ------------------------------------------------------------------
        public static void Bind(ConfigFile c)
        {
            // The file text is read before anything is bound or saved, because DropRemoved's Save
            // later rewrites the file and would replace the comma text Apply needs. The result is
            // null when there is no file yet, which Apply treats as nothing to fix.
            string[] originals = ModSettingsCommaFix.Capture(c);

            // BepInEx returns the value already stored under this section and key, or the default
            // true when the file has none; On reads the entry returned here.
            EnableAll = c.Bind("General", "EnableAll", true,
                "Switches the whole mod on / off while playing. Off: no pumping, no liquid moving, no sounds or effects from this mod; pieces already built stay in the world and can still be built.");
            // Lives in its own DebugLog section under the key Enable, the same section the
            // TestOutDir tunable names.
            DebugLog = c.Bind("DebugLog", "Enable", false,
                "Writes detailed lines about everything the mod does to the BepInEx log (for bug reports). Leave off while playing normally.");

            // The hose entries are bound between General and Building, but their hook is only
            // attached at the end, after the file has been saved.
            ModSettingsHose.Bind(c);
            #region Building
            BuildingEnable = c.Bind("Building", "Enable", true,
                "Tilting and rolling the held piece while building (the keys below). Off = pieces are placed flat, the keys do nothing.");
            TiltKey = c.Bind("Building", "TiltKey", KeyCode.LeftAlt,
                "Hold while scrolling to tilt the held piece up/down (pitch) instead of turning it. Keyboard/mouse only.");
            RollKey = c.Bind("Building", "RollKey", KeyCode.LeftControl,
                "Hold together with TiltKey while scrolling to roll the piece around its own axis instead of pitching it.");
            TiltResetKey = c.Bind("Building", "TiltResetKey", KeyCode.Backspace,
                "Resets pitch and roll of the held piece to flat.");
            // AcceptableValueRange makes BepInEx clamp the stored value, so 120 in the file is
            // read as 90 and 2 as 5.
            TiltStep = c.Bind("Building", "TiltStep", 45.0f,
                new ConfigDescription("Degrees per scroll step for pitch/roll.",
                    new AcceptableValueRange<float>(5f, 90f)));
            #endregion
            #region Effects
            EffectsEnable = c.Bind("Effects", "Enable", true,
                "Everything you see and hear when pumping: the sounds, the liquid slug in the hoses, the stream out of the nozzle. Off = the pump works silently and nothing is shown.");
            SoundEffects = c.Bind("Effects", "SoundEffects", true,
                "All sounds of this mod (pump strokes, the liquid coming out of the nozzle). Off = the mod makes no sound at all.");
            // Clamped to 0..1, so a file value of 1.5 is read as 1.
            EffectsVolume = c.Bind("Effects", "EffectsVolume", 0.6f,
                new ConfigDescription("Volume of the pump sounds and of the tar coming out of the nozzle (0 = silent).",
                    new AcceptableValueRange<float>(0f, 1f)));
            ScratchSounds = c.Bind("Effects", "ScratchSounds", true,
                "Pump stroke sound in three parts: a scratch while the piston rises, a scratch while it falls, and the lever hit when it reaches the bottom. Off = only the lever hit.");
            TarSplashSound = c.Bind("Effects", "TarSplashSound", true,
                "Play the sound of tar pouring out of the nozzle. Off = tar pours silently.");

            TarSlugFlow = c.Bind("Effects", "TarSlugFlow", true,
                "Show a slug of tar travelling through the hoses on every pump stroke (strainer -> pump -> nozzle; see-through hoses).");
            LiquidFlowSpeed = c.Bind("Effects", "LiquidFlowSpeed", 3.5f,
                new ConfigDescription("Speed (m/s) of the liquid slug through the hoses (tar and water).",
                    new AcceptableValueRange<float>(0.5f, 10f)));
            NozzleFlowAmount = c.Bind("Effects", "NozzleFlowAmount", 1.0f,
                new ConfigDescription("How much liquid visibly pours out of the nozzle on every stroke (a falling stream, splashes where it lands and a puddle that fades). 0 = off, 1 = default, 4 = a lot. Shown to every player near the pump.",
                    new AcceptableValueRange<float>(0f, 4f)));
            NozzlePuddle = c.Bind("Effects", "NozzlePuddle", true,
                "Show a small puddle on the ground where the stream lands (it spreads and fades after a few seconds). Off = just the stream and splashes.");
            NozzlePressure = c.Bind("Effects", "NozzlePressure", 4.5f,
                new ConfigDescription("Speed (m/s) the liquid leaves the nozzle with. Higher = the stream shoots further away from the nozzle before it falls (a nozzle pointing sideways throws it in an arc). 0.5 = it just drips out.",
                    new AcceptableValueRange<float>(0.5f, 12f)));
            NozzleFlowSeconds = c.Bind("Effects", "NozzleFlowSeconds", 0.45f,
                new ConfigDescription("How long (seconds) the stream keeps running after each press (a short, strong spurt that fades out). Lower = it stops sooner after the last press.",
                    new AcceptableValueRange<float>(0.1f, 3f)));
            // The range allows a shift of at most half a second either way; for example, -0.8 in
            // the file is read as -0.5.
            PourSoundOffset = c.Bind("Effects", "PourSoundOffset", 0.0f,
                new ConfigDescription("Fine tuning (seconds) of the pour sound against the stream at the nozzle. Negative = the sound comes earlier, positive = later. Use it if your audio output has a delay (Bluetooth, large buffers).",
                    new AcceptableValueRange<float>(-0.5f, 0.5f)));
            // The Drain entries are bound here, right after the Effects entries, by BindDrain in
            // the other part of this class.
            BindDrain(c);
            #endregion
            // BindPump binds only AutoReach, into the General section; the other pump settings are
            // static Tunable fields and are not bound here.
            BindPump(c);

            // This must follow every Bind call, because Apply only corrects keys that ContainsKey
            // already finds; an entry bound afterwards would keep the value BepInEx parsed.
            ModSettingsCommaFix.Apply(c, originals);
            // This also has to run after all binds: BepInEx holds file lines with no bound entry
            // as orphans and takes a new entry's stored value from them, so clearing them earlier
            // would reset later entries to their defaults.
            DropRemoved(c);
            ModSettingsHose.Hook();

            // Each change of EnableAll during play is logged; the derived switches need no refresh
            // because they read .Value on every access.
            EnableAll.SettingChanged += delegate
            {
                ModLog.Info("Config: EnableAll = " + EnableAll.Value
                    + (EnableAll.Value ? ", the mod is on" : ", the mod is inert (no pumping, effects or menus)"));
            };
            ModLog.Verbose("Config: bound (EnableAll " + EnableAll.Value + ", debug log " + DebugLog.Value + ")");
        }

        // Entries that BepInEx found in the file but that are no longer bound are dropped,
        // so nobody edits a dead line.
        private static int DropRemoved(ConfigFile c)
        {
            int removed = 0;
            // Only reflection failures and IO errors while saving are caught and logged; any other
            // exception propagates out of Bind.
            try
            {
                // The property is looked up by reflection with both public and non-public flags,
                // so it is found whatever its visibility. If it is missing or is not an
                // IDictionary, nothing is cleared but the file is still saved.
                PropertyInfo pi = typeof(ConfigFile).GetProperty("OrphanedEntries",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                IDictionary orphans = pi != null ? pi.GetValue(c, null) as IDictionary : null;
                // Count is taken before Clear, so with three stale keys the method returns 3 and
                // logs 3.
                if (orphans != null) { removed = orphans.Count; orphans.Clear(); }
                // Save rewrites the file from the bound entries, which also writes out the values
                // Apply corrected.
                c.Save();
                if (removed > 0) ModLog.Info("Config: " + removed + " entry(ies) that are no longer settings were removed from the file");
            }
            catch (TargetInvocationException e) { ModLog.Warn("Config: old entries could not be removed: " + (e.InnerException != null ? e.InnerException.Message : null)); }
            catch (System.IO.IOException e) { ModLog.Warn("Config: the file could not be saved after removing old entries: " + e.Message); }
            return removed;
        }

        private static void BindPump(ConfigFile c)
        {
            // Bound to the General section rather than Pump, so it sits next to EnableAll in the
            // file.
            AutoReach = c.Bind("General", "AutoReach", true,
                "While pumping, move the player just far enough towards the lever (and, only if that is not enough, up) for both hands to reach the handle at the top of the stroke. Turn off to use StandHeight / StandForward only.");
        }
    }
}
