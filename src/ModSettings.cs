/*
 * Declares the mod's settings as static config entries and binds them to the BepInEx config file
 * in one pass through Bind. Most entries stay null until Bind runs. The group switches (On,
 * BuildingOn, EffectsOn, DrainOn) and the Eff* hose properties treat a null switch as on, so they
 * still answer before binding. Values saved under earlier section or key names are read from the
 * file's orphaned entries and used as defaults for the renamed switches. Once everything is bound,
 * DropRemoved empties that orphan table and saves the file, so every Old call has to come before
 * it. A second set of values lives in static readonly Tunable fields, which are built when the
 * class initialises rather than in Bind.
 */
using BepInEx.Configuration;
using KydlCore.Common;
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Reflection;
using DrainTarPit.Core;


namespace DrainTarPit
{
    /// <summary>
    /// Config entries of the mod: main switches, building keys, effects, drain and pump tuning.
    /// </summary>
    internal static class ModSettings
    {
        /// <summary>Entries persisted under their old names / section spots (config renames, regrouping). <c>sectionAndKey</c>
        /// is (section, key) pairs; a value that no longer parses as bool is ignored.</summary>
        internal static bool Old(ConfigFile c, params string[] sectionAndKey)
        {
            // The message is only formatted when RuleLog.IsOn() is true, so the logging costs
            // nothing while that log is off.
            if (RuleLog.IsOn()) ModLog.Verbose($"ModSettings.Old(c={c})");
            // OrphanedEntries is found by reflection with both public and non-public flags, so the
            // lookup works whatever the property's visibility. It holds values found in the file
            // that no bound entry claims, keyed by ConfigDefinition, with the raw text as the
            // value.
            var prop = typeof(ConfigFile).GetProperty("OrphanedEntries", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            // If the property is missing or isn't an IDictionary, orph is null. The loop condition
            // then fails at once and the method falls through to true.
            var orph = prop != null ? prop.GetValue(c, null) as System.Collections.IDictionary : null;
            // Arguments are read as (section, key) pairs in order, and the first pair with a
            // parsable value wins; a trailing unpaired string is skipped by the i + 1 bound.
            // Example: Old(c, "General", "Enable mod", "General", "EnableAll") with only EnableAll
            // = false in the file skips the first pair, finds the second and returns false.
            for (int i = 0; orph != null && i + 1 < sectionAndKey.Length; i += 2)
            {
                // ConfigDefinition compares by section and key, so a freshly built definition
                // finds the stored one through Contains.
                var def = new ConfigDefinition(sectionAndKey[i], sectionAndKey[i + 1]);
                // A value that is missing, isn't a string, or doesn't read as true or false after
                // trimming is skipped, and the next pair is tried instead of throwing.
                if (orph.Contains(def) && bool.TryParse(((orph[def] as string) ?? "").Trim(), out bool v))
                {
                    if (RuleLog.IsOn()) ModLog.Verbose($"ModSettings.Old: returns {v} (line 129)");
                    return v;
                }
            }
            // With no usable old value every switch fed by Old defaults to on in a fresh file. The
            // result only serves as the default of the new entry: when the new key is already in
            // the file, BepInEx uses that stored value instead.
            if (RuleLog.IsOn()) ModLog.Verbose($"ModSettings.Old: returns true (line 133) - inputs (c={c})");
            return true;
        }

        // ---- General / Debug ----
        public static ConfigEntry<bool> EnableMod;     // [Main] master switch for the whole mod
        public static ConfigEntry<bool> DebugLog;      // [Debug] verbose logging for bug reports
        /// <summary>
        /// A null EnableMod counts as on, so code that asks before Bind has run sees the mod as
        /// enabled. BuildingOn, EffectsOn and DrainOn all chain through this switch.
        /// </summary>
        public static bool On => EnableMod == null || EnableMod.Value;

        // ---- Visuals: hose / nozzle appearance ----
        public static ConfigEntry<bool> WorldHoseEnable;
        public static ConfigEntry<bool> BuildHoseEnable;
        public static ConfigEntry<WorldHoseStyleOption> WorldHoseStyle;
        public static ConfigEntry<float> WorldHoseOpacity;
        public static ConfigEntry<HoseStyleOption> BuildHoseStyle;
        public static ConfigEntry<float> BuildHoseOpacity;

        /// <summary>World hose style in effect: the default style while the world hose option is off.</summary>
        public static WorldHoseStyleOption EffWorldStyle
        {
            get
            {
                // With the switch off this returns the enum's Default member, not the entry's own
                // default as the build properties below do. A null WorldHoseEnable falls through
                // to the chosen style.
                if (WorldHoseEnable != null && !WorldHoseEnable.Value) return WorldHoseStyleOption.Default;
                return WorldHoseStyle.Value;
            }
        }

        /// <summary>Build hose style in effect: the entry's default while the build hose option is off.</summary>
        public static HoseStyleOption EffBuildStyle
        {
            get
            {
                // DefaultValue is typed object, so the cast unboxes the entry's default. While the
                // switch is off the player's chosen style is ignored but stays stored in the file.
                if (BuildHoseEnable != null && !BuildHoseEnable.Value) return (HoseStyleOption)BuildHoseStyle.DefaultValue;
                return BuildHoseStyle.Value;
            }
        }

        /// <summary>Build hose opacity in effect: the entry's default while the build hose option is off.</summary>
        public static float EffBuildOpacity
        {
            get
            {
                // Same rule as EffBuildStyle: with the build hose option off, a stored opacity is
                // ignored in favour of the entry's default.
                if (BuildHoseEnable != null && !BuildHoseEnable.Value) return (float)BuildHoseOpacity.DefaultValue;
                return BuildHoseOpacity.Value;
            }
        }

        // ---- Building build-time keys ----
        public static ConfigEntry<bool> BuildingEnable;       // tilt / roll while the piece is held (keys / pad below); off = flat only
        /// <summary>
        /// Needs the master switch as well. A null BuildingEnable counts as on, as with the other
        /// group switches.
        /// </summary>
        public static bool BuildingOn => On && (BuildingEnable == null || BuildingEnable.Value);
        public static ConfigEntry<KeyCode> TiltKey;       // hold while scrolling to pitch the held piece
        public static ConfigEntry<KeyCode> RollKey;       // hold TiltKey too to roll it
        public static ConfigEntry<KeyCode> TiltResetKey;
        public static KyPadCombo TiltPad;      // gamepad combos: tilt / roll / reset
        public static KyPadCombo RollPad;
        public static KyPadCombo TiltResetPad;
        public static ConfigEntry<float> TiltStep;        // degrees per scroll step

        // ---- Effects: pump sounds and the pour ----
        public static ConfigEntry<bool> EffectsEnable;        // [Main] pump sounds + liquid effects (off = silent no-op)
        /// <summary>True only when mod and effects are on.</summary>
        public static bool EffectsOn => On && (EffectsEnable == null || EffectsEnable.Value);
        public static ConfigEntry<bool> SoundEffects;         // on/off for all sounds of this mod
        public static ConfigEntry<float> EffectsVolume;       // volume of the pump / nozzle sounds (0 = silent)
        public static ConfigEntry<bool> ScratchSounds;        // pump sound as progressive phases: scratch up + scratch down + pump_up hit
        public static ConfigEntry<bool> TarSplashSound;       // tar pouring out of the nozzle
        public static ConfigEntry<bool> TarSlugFlow;          // liquid slug travelling through the (see-through) hoses, on every stroke
        public static ConfigEntry<float> LiquidFlowSpeed;     // m/s of that slug (tar + water)
        public static ConfigEntry<float> NozzleFlowAmount;    // how much the nozzle throws out on each stroke; 0 = off
        public static ConfigEntry<bool> NozzlePuddle;         // small puddle that spreads and fades on the ground
        public static ConfigEntry<float> NozzlePressure;      // m/s the liquid leaves the nozzle with (higher = throws further)
        public static ConfigEntry<float> NozzleFlowSeconds;   // how long each press keeps the stream on
        public static ConfigEntry<float> PourSoundOffset;     // sound timing fine tune (negative = earlier)

        // ---- Pit drain (liquid drained out of pits / pools) ----
        public static ConfigEntry<bool> DrainEnable;          // [Main] any drain at all (off = the pump does nothing)
        /// <summary>
        /// False whenever the master switch is off, whatever DrainEnable holds.
        /// </summary>
        public static bool DrainOn => On && (DrainEnable == null || DrainEnable.Value);
        public static ConfigEntry<float> VolumePerStroke;     // m3 drained per pump stroke
        public static ConfigEntry<float> DrainRadius;         // the strainer pulls from the pit within this of its tip (funnel, strongest at the tip)
        public static ConfigEntry<float> StrainerSearchRadius; // strainer "in tar" check: tar within this (sideways) of its tip (0 = straight under the tip)
        public static ConfigEntry<float> StrainerReach;       // tip may hang a little above the surface and still count as submerged
        public static ConfigEntry<float> MinTarDepth;         // tar depth under the tip needed to count as 'in tar'
        public static ConfigEntry<int> MaxChainPieces;        // longest hose chain followed (pump -> strainer / nozzle)
        public static ConfigEntry<float> SnapTolerance;       // max distance between snap points of two pieces
        public static ConfigEntry<float> RefillMinutes;       // how long a drained volume takes to seep back (restarts on every pump stroke)

        /// <summary>
        /// Must be called with the mod's config file before the entries are used. Order matters
        /// inside: Capture runs before the first Bind, every Old lookup runs before DropRemoved
        /// clears the orphans, and Apply gets the captured array only after all entries exist,
        /// including those of ModSettingsHose, BindDrain and BindPump.
        /// </summary>
        public static void Bind(ConfigFile c)
        {
            // The array returned here is held until the end of Bind and handed to Apply once every
            // entry is bound.
            string[] capturedLines = ModSettingsCommaFix.Capture(c);
            // The default comes from the earlier keys "Enable mod" or "EnableAll" in General,
            // checked in that order. ConfigOrder.First builds the description for this entry.
            EnableMod = c.Bind("General", "Enable Mod", Old(c, "General", "Enable mod", "General", "EnableAll"),
                ConfigOrder.First("Switches the whole mod on / off while playing. Off: no pumping, no liquid moving, no sounds or effects from this mod; pieces already built stay in the world and can still be built."));
            // The debug switch sits in its own DebugLog section under the key Enable and takes no
            // old value, so a fresh file starts with it off.
            DebugLog = c.Bind("DebugLog", "Enable", false,
                "Writes detailed lines about everything the mod does to the BepInEx log (for bug reports). Leave off while playing normally.");
            // ModSettingsHose.Bind runs here, after EnableMod and DebugLog are bound and before
            // the building entries.
            ModSettingsHose.Bind(c);
            // The switch now lives in General as Enable Building. Old reads its former place,
            // Building / Enable, so a player who had it off keeps it off.
            BuildingEnable = c.Bind("General", "Enable Building", Old(c, "Building", "Enable"), "Tilting and rolling the held piece while building (the keys below). Off = pieces are placed flat, the keys do nothing.");
            TiltKey = c.Bind("Building", "TiltKey", KeyCode.LeftAlt, "Hold while scrolling to tilt the held piece up/down (pitch) instead of turning it (the gamepad has TiltPad).");
            RollKey = c.Bind("Building", "RollKey", KeyCode.LeftControl, "Hold together with TiltKey while scrolling to roll the piece around its own axis instead of pitching it.");
            TiltResetKey = c.Bind("Building", "TiltResetKey", KeyCode.Backspace, "Resets pitch and roll of the held piece to flat.");
            // The three gamepad combos are bound through KyPadCombo.Bind with a default combo
            // text. They share the LT + LB prefix and differ only in the face button.
            TiltPad = KyPadCombo.Bind(c, "Building", "TiltPad", "JoyLTrigger+JoyLBumper+JoyButtonX", "Gamepad: hold LT + LB + X while you rotate the held piece to tilt it (pitch) instead of turning it (same as TiltKey).");
            RollPad = KyPadCombo.Bind(c, "Building", "RollPad", "JoyLTrigger+JoyLBumper+JoyButtonY", "Gamepad: hold LT + LB + Y together with TiltPad to roll the piece instead of pitching it (same as RollKey).");
            TiltResetPad = KyPadCombo.Bind(c, "Building", "TiltResetPad", "JoyLTrigger+JoyLBumper+JoyButtonB", "Gamepad: hold LT + LB and press B to reset pitch and roll to flat (same as TiltResetKey).");
            // AcceptableValueRange keeps the step between 5 and 90 degrees. BepInEx clamps an
            // out-of-range value, so 120 in the file is read as 90.
            TiltStep = c.Bind("Building", "TiltStep", 45f, new ConfigDescription("Degrees per scroll step for pitch/roll.", new AcceptableValueRange<float>(5f, 90f)));

            // Same rename pattern as the building switch: the old Effects / Enable value, if
            // present, becomes the default.
            EffectsEnable = c.Bind("General", "Enable Effects", Old(c, "Effects", "Enable"), "Everything you see and hear when pumping: the sounds, the liquid slug in the hoses, the stream out of the nozzle. Off = the pump works silently and nothing is shown.");
            SoundEffects = c.Bind("Effects", "SoundEffects", true,
                "All sounds of this mod (pump strokes, the liquid coming out of the nozzle). Off = the mod makes no sound at all.");
            // Clamped to 0..1, so a stored 1.5 is read as 1.
            EffectsVolume = c.Bind("Effects", "EffectsVolume", 0.6f, new ConfigDescription("Volume of the pump sounds and of the tar coming out of the nozzle (0 = silent).", new AcceptableValueRange<float>(0f, 1f)));
            ScratchSounds = c.Bind("Effects", "ScratchSounds", true, "Pump stroke sound in three parts: a scratch while the piston rises, a scratch while it falls, and the lever hit when it reaches the bottom. Off = only the lever hit.");
            TarSplashSound = c.Bind("Effects", "TarSplashSound", true, "Play the sound of tar pouring out of the nozzle. Off = tar pours silently.");
            TarSlugFlow = c.Bind("Effects", "TarSlugFlow", true,
                "Show a slug of tar travelling through the hoses on every pump stroke (strainer -> pump -> nozzle; see-through hoses).");
            LiquidFlowSpeed = c.Bind("Effects", "LiquidFlowSpeed", 3.5f, new ConfigDescription(
                "Speed (m/s) of the liquid slug through the hoses (tar and water).", new AcceptableValueRange<float>(0.5f, 10f)));
            // Clamped to 0..4; at 0 the description says the pour is off entirely, not just small.
            NozzleFlowAmount = c.Bind("Effects", "NozzleFlowAmount", 1f, new ConfigDescription(
                "How much liquid visibly pours out of the nozzle on every stroke (a falling stream, splashes where it lands and a puddle that fades). 0 = off, 1 = default, 4 = a lot. Shown to every player near the pump.",
                new AcceptableValueRange<float>(0f, 4f)));
            NozzlePuddle = c.Bind("Effects", "NozzlePuddle", true, "Show a small puddle on the ground where the stream lands (it spreads and fades after a few seconds). Off = just the stream and splashes.");
            // The lower bound is 0.5 m/s, which the description calls a drip, so the stream can't
            // be set to zero speed here.
            NozzlePressure = c.Bind("Effects", "NozzlePressure", 4.5f, new ConfigDescription(
                "Speed (m/s) the liquid leaves the nozzle with. Higher = the stream shoots further away from the nozzle before it falls (a nozzle pointing sideways throws it in an arc). 0.5 = it just drips out.",
                new AcceptableValueRange<float>(0.5f, 12f)));
            NozzleFlowSeconds = c.Bind("Effects", "NozzleFlowSeconds", 0.45f, new ConfigDescription(
                "How long (seconds) the stream keeps running after each press (a short, strong spurt that fades out). Lower = it stops sooner after the last press.",
                new AcceptableValueRange<float>(0.1f, 3f)));
            // Range of half a second either way around 0. A Bluetooth delay of 0.2 s would be set
            // as -0.2 so the sound starts earlier.
            PourSoundOffset = c.Bind("Effects", "PourSoundOffset", 0f, new ConfigDescription(
                "Fine tuning (seconds) of the pour sound against the stream at the nozzle. Negative = the sound comes earlier, positive = later. Use it if your audio output has a delay (Bluetooth, large buffers).",
                new AcceptableValueRange<float>(-0.5f, 0.5f)));

            // The drain and pump entries are bound after the effects ones and before Apply and
            // DropRemoved, because both groups use Old for their switches.
            BindDrain(c);
            BindPump(c);

            // Apply receives the array captured at the start of Bind, now that every entry it may
            // touch exists.
            ModSettingsCommaFix.Apply(c, capturedLines);
            // Runs after every Old lookup, because it empties the orphan table those lookups read.
            // An Old-based entry bound after this point would always fall back to true.
            DropRemoved(c);
            // ModSettingsHose.Hook is called only once all entries are bound and the file has been
            // saved.
            ModSettingsHose.Hook();
            // Logs each change of the master switch at info level. The handler stays attached for
            // the life of the entry.
            EnableMod.SettingChanged += (s, e) => ModLog.Info("Config: Enable Mod = " + EnableMod.Value + (EnableMod.Value ? ", the mod is on" : ", the mod is inert (no pumping, effects or menus)"));
            ModLog.Verbose("Config: bound (Enable Mod " + EnableMod.Value + ", debug log " + DebugLog.Value + ")");
        }

        /// <summary>Drops the orphaned entries (settings no longer bound) and saves the file; returns how many were removed.</summary>
        private static int DropRemoved(ConfigFile c)
        {
            // n stays 0 when the orphan table can't be reached, which skips the info line below.
            int n = 0;
            try
            {
                var prop = typeof(ConfigFile).GetProperty("OrphanedEntries", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                // The pattern match skips the clear when the property is missing or isn't an
                // IDictionary, but the file is still saved.
                if (prop?.GetValue(c, null) is System.Collections.IDictionary orph)
                {
                    // Counted before Clear, since the count is what gets reported and returned.
                    n = orph.Count;
                    orph.Clear();
                }
                // BepInEx writes both bound and orphaned entries on save. With the orphans
                // cleared, only current settings are written back to disk.
                c.Save();
                if (n > 0) ModLog.Info("Config: " + n + " entry(ies) that are no longer settings were removed from the file");
            }
            catch (TargetInvocationException e) { ModLog.Warn("Config: old entries could not be removed: " + e.InnerException?.Message); }
            catch (System.IO.IOException e) { ModLog.Warn("Config: the file could not be saved after removing old entries: " + e.Message); }
            // If Save throws an IOException after the clear, the cleared count is still returned,
            // and the orphans are already gone from memory.
            return n;
        }

        /// <summary>
        /// Binds the drain group. It is called from Bind before DropRemoved because DrainEnable
        /// reads its old place through Old.
        /// </summary>
        private static void BindDrain(ConfigFile c)
        {
            if (RuleLog.IsOn()) ModLog.Verbose($"ModSettings.BindDrain(c={c})");
            // The old Drain / Enable value is the fallback. Per the description, with this off a
            // stroke moves nothing, while the pieces can still be built and used.
            DrainEnable = c.Bind("General", "Enable Drain", Old(c, "Drain", "Enable"), "Pumping liquid out of pits and pools. Off = a stroke moves nothing (the pump and the hoses can still be built and used).");
            // Default 6 m3 within 5..30, so a stored 2 is clamped up to 5 and a stroke always
            // moves at least that much while draining is on.
            VolumePerStroke = c.Bind("Drain", "VolumePerStroke", 6f, new ConfigDescription("Cubic meters of liquid moved per pump stroke.", new AcceptableValueRange<float>(5f, 30f)));
            // Range 0.25..8 m. With the default 4 the pull covers an 8 m wide circle around the
            // strainer, strongest at its centre.
            DrainRadius = c.Bind("Drain", "DrainRadius", 4f, new ConfigDescription("Meters around the strainer that tar is pulled from. The pull is strongest at the strainer and fades towards the edge, so the pit gets a funnel instead of a flat hole; tar outside the radius flows in.", new AcceptableValueRange<float>(0.25f, 8f)));
            // At 0 only the tar straight under the tip is checked; the default 1 also accepts tar
            // up to a metre to the side.
            StrainerSearchRadius = c.Bind("Drain", "StrainerSearchRadius", 1f, new ConfigDescription("The strainer counts as 'in tar' if there is tar this close (m, sideways) to its tip, and pulls from the deepest tar around it. 0 = only straight under the tip.", new AcceptableValueRange<float>(0f, 3f)));
            StrainerReach = c.Bind("Drain", "StrainerReach", 0.5f, new ConfigDescription("How far (m) the strainer tip may hang ABOVE the liquid surface and still pump.", new AcceptableValueRange<float>(0f, 2f)));
            MinTarDepth = c.Bind("Drain", "MinTarDepth", 0.1f, new ConfigDescription("Minimum tar depth (m) under the strainer tip for it to count as 'in tar'.", new AcceptableValueRange<float>(0.01f, 2f)));
            // Integer range 2..100 caps how many hose pieces are followed from the pump.
            MaxChainPieces = c.Bind("Drain", "MaxChainPieces", 40, new ConfigDescription("Longest hose chain (pieces) that is followed from the pump to a strainer / nozzle.", new AcceptableValueRange<int>(2, 100)));
            SnapTolerance = c.Bind("Drain", "SnapTolerance", 0.3f, new ConfigDescription("Max distance (m) between two snap points for two pieces to count as connected.", new AcceptableValueRange<float>(0.05f, 1f)));
            // Range 10..120 minutes of world time. Per the description the timer restarts with
            // each stroke, so steady pumping keeps a pit from refilling.
            RefillMinutes = c.Bind("Drain", "RefillMinutes", 60f, new ConfigDescription("Minutes (world time) for a drained tar pit to seep back to its original volume. Restarts with every pump stroke.", new AcceptableValueRange<float>(10f, 120f)));
        }

        /// <summary>
        /// Bound in BindPump. The MaxAutoStep and MaxAutoRaise tunables cap how far it may move the
        /// player.
        /// </summary>
        public static ConfigEntry<bool> AutoReach;             // [Main] move the player towards the lever while pumping

        /// <summary>
        /// Kept apart from BindDrain but called right after it, still before DropRemoved, for the
        /// same Old reason.
        /// </summary>
        private static void BindPump(ConfigFile c)
        {
            if (RuleLog.IsOn()) ModLog.Verbose($"ModSettings.BindPump(c={c})");
            // Stored in the Drain section, while its old value is looked up under General /
            // AutoReach.
            AutoReach = c.Bind("Drain", "AutoReach", Old(c, "General", "AutoReach"), "While pumping, move the player just far enough towards the lever (and, only if that is not enough, up) for both hands to reach the handle at the top of the stroke. Turn off to use StandHeight / StandForward only.");
        }

        // ---- Tunables ----
        public static readonly Tunable<string> TestOutDir = new Tunable<string>("DebugLog", "TestOutDir", "", "Folder where the console tests (dtp ptest ...) write their report DrainTarPit.PoolTests.txt. Empty = the BepInEx config folder.");
        /// <summary>
        /// Tunable fields are static readonly and built when the class initialises, so they exist
        /// before Bind runs and aren't touched by it. The numeric form takes a default, then a
        /// minimum and maximum, before the description.
        /// </summary>
        public static readonly Tunable<string> ShaderName = new Tunable<string>("Visuals", "ShaderName", "Custom/Piece", "Valheim shader the pump / hose materials are swapped to; falls back to Custom/Piece, then Standard.");
        public static readonly Tunable<bool> UseMaskMap = new Tunable<bool>("Visuals", "UseMaskMap", true, "Use the packed mask textures for metallic / smoothness (off = scalar values).");
        /// <summary>
        /// Default 1.5 within 0.1..4. Its description says it is read when the pieces are prepared
        /// at game start, so a change shows after a restart.
        /// </summary>
        public static readonly Tunable<float> AlbedoBrightness = new Tunable<float>("Visuals", "AlbedoBrightness", 1.5f, 0.1f, 4f, "Brightens the colour textures of all pump / hose pieces (gamma lift). Read when the pieces are prepared (game start).");
        /// <summary>
        /// Per the description the pump gets twice this, so with the default 400 the pump has 800.
        /// </summary>
        public static readonly Tunable<float> PieceHealth = new Tunable<float>("Building", "PieceHealth", 400f, 1f, 100000f, "Health of the hoses, strainer, nozzle and pool sign; the pump has twice this. Structural support is not changed.");
        public static readonly Tunable<float> SoundTailSeconds = new Tunable<float>("Effects", "SoundTailSeconds", 0.3f, 0f, 5f, "The lever sound (pump_up) is faded out this many seconds after its loudest moment.");
        public static readonly Tunable<bool> DrySound = new Tunable<bool>("Effects", "DrySound", true, "Pump sounds go to the game's Effects mixer group (no outdoor reverb), with the game's sound-effects volume.");
        public static readonly Tunable<bool> PumpDroplets = new Tunable<bool>("Effects", "PumpDroplets", false, "Puff of droplets at the pump's outlet on every stroke.");
        public static readonly Tunable<bool> SyncPour = new Tunable<bool>("Effects", "SyncPour", true, "Stream, splashes, puddle, pour sound and deposit happen when the slug of that stroke reaches the nozzle.");
        public static readonly Tunable<float> TarSlugLength = new Tunable<float>("Effects", "TarSlugLength", 2f, 0.1f, 10f, "Length (m) of the liquid slug in the hoses.");
        /// <summary>
        /// Range 0..50 for the multiplier on the pit's viscosity value while it is being pumped.
        /// </summary>
        public static readonly Tunable<float> PitFlowBoost = new Tunable<float>("Drain", "PitFlowBoost", 9f, 0f, 50f, "While a pit is pumped its tar flows towards the hole faster: multiplies the pit's viscosity value (9 = about 3x faster).");
        /// <summary>
        /// Range 0..300 s; the boost lasts this long after the last stroke.
        /// </summary>
        public static readonly Tunable<float> PitFlowBoostSeconds = new Tunable<float>("Drain", "PitFlowBoostSeconds", 20f, 0f, 300f, "How long (s) after the last stroke a pit keeps PitFlowBoost.");
        /// <summary>
        /// SetFromConfigOf links the water tunables to the WaterAndTarPools config, as their
        /// descriptions state. WaterSplashOffset has no such link and keeps its own value.
        /// </summary>
        public static readonly Tunable<bool> AllowWater = new Tunable<bool>("Pools", "AllowWater", false, "Strainers built in water pump water (sea / lake / a pump pool). On while WaterAndTarPools is installed.").SetFromConfigOf("WaterAndTarPools");
        public static readonly Tunable<float> MinWaterDepth = new Tunable<float>("Pools", "MinWaterDepth", 0.3f, 0f, 5f, "Minimum water depth (m) at the strainer tip for it to count as 'in water' (WaterAndTarPools config).").SetFromConfigOf("WaterAndTarPools");
        public static readonly Tunable<bool> WaterSplashSound = new Tunable<bool>("Effects", "WaterSplashSound", true, "Water splash where the pumped water comes down (WaterAndTarPools config).").SetFromConfigOf("WaterAndTarPools");
        public static readonly Tunable<float> WaterSplashVolume = new Tunable<float>("Effects", "WaterSplashVolume", 0.6f, 0f, 2f, "Volume of the water splash (WaterAndTarPools config).").SetFromConfigOf("WaterAndTarPools");
        public static readonly Tunable<float> WaterSplashOffset = new Tunable<float>("Effects", "WaterSplashOffset", -0.3f, -2f, 2f, "Seconds added to the moment the water splash plays (negative = earlier).");
        public static readonly Tunable<bool> WaterSlugFlow = new Tunable<bool>("Effects", "WaterSlugFlow", true, "Slug of water travelling through see-through hoses (WaterAndTarPools config).").SetFromConfigOf("WaterAndTarPools");
        /// <summary>
        /// Range 0..50; at 0 pumping costs no stamina.
        /// </summary>
        public static readonly Tunable<float> StaminaPerStroke = new Tunable<float>("Pump", "StaminaPerStroke", 3f, 0f, 50f, "Stamina used per pump stroke.");
        /// <summary>
        /// With the defaults, holding the use button for 0.4 s switches to continuous pumping,
        /// which loops until release.
        /// </summary>
        public static readonly Tunable<float> HoldToCycleSeconds = new Tunable<float>("Pump", "HoldToCycleSeconds", 0.4f, 0.05f, 3f, "Hold the use button (E) this long to switch from single strokes to continuous pumping. Release to stop.");
        /// <summary>
        /// 1.2 s per loop is only the fallback; once the Cycle clip is found its real length is
        /// used instead.
        /// </summary>
        public static readonly Tunable<float> CycleStrokeSeconds = new Tunable<float>("Pump", "CycleStrokeSeconds", 1.2f, 0.2f, 5f, "Fallback seconds per loop while pumping continuously; the real Cycle clip length is used when the clip is found.");
        public static readonly Tunable<bool> FacePump = new Tunable<bool>("Pump", "FacePump", true, "Turn the player towards the lever when mounting the pump (the stand point is rotated at runtime). Turn off to use the stand_point's own rotation.");
        /// <summary>
        /// Added on top of the facing direction, in -180..180 degrees, to correct player models
        /// that face the wrong way.
        /// </summary>
        public static readonly Tunable<float> StandYawOffset = new Tunable<float>("Pump", "StandYawOffset", 0f, -180f, 180f, "Extra yaw (degrees) added to the facing direction when mounting. Use 90 / -90 / 180 if the player stands sideways or backwards at the pump.");
        /// <summary>
        /// Holds the name of the vanilla animator bool; the default attach_chair pins the player
        /// while its clip is replaced by the pump clips.
        /// </summary>
        public static readonly Tunable<string> AttachBool = new Tunable<string>("Pump", "AttachBool", "attach_chair", "Vanilla player animator bool used to pin the player in place while pumping. Its clip is replaced by the pump clips.");
        /// <summary>
        /// Range 0.5..20 m. With the default 3, a mounted player pushed more than 3 m from the
        /// stand point is released at once.
        /// </summary>
        public static readonly Tunable<float> MaxPumpDistance = new Tunable<float>("Pump", "MaxPumpDistance", 3f, 0.5f, 20f, "If the mounted player ends up further than this (m) from the stand point (pushed, teleported, ...) they are released at once.");
        public static readonly Tunable<bool> HandIK = new Tunable<bool>("Pump", "HandIK", true, "Pin the player's hands to the lever handle with IK while pumping (stops the hands clipping through the lever).");
        /// <summary>
        /// Range 0..2 s for blending the hands onto and off the handle.
        /// </summary>
        public static readonly Tunable<float> HandIKBlendSeconds = new Tunable<float>("Pump", "HandIKBlendSeconds", 0.35f, 0f, 2f, "Seconds to blend the hands onto / off the handle when mounting / stepping away.");
        /// <summary>
        /// Half of the hand gap: the default 0.17 puts the two hands 0.34 m apart on the handle.
        /// </summary>
        public static readonly Tunable<float> GripSpread = new Tunable<float>("Pump", "GripSpread", 0.17f, 0f, 0.5f, "Half the distance (m) between the two hands on the handle.");
        public static readonly Tunable<float> GripUp = new Tunable<float>("Pump", "GripUp", 0f, -0.5f, 0.5f, "Move the grip point up (+) / down (-) from the lever's interact_point (m). Tweak if the hands sit above/below the handle. The arms can only reach so far: to get the whole player higher use StandHeight.");
        /// <summary>
        /// The default -0.025 m moves the grip slightly back towards the player along the lever.
        /// </summary>
        public static readonly Tunable<float> GripForward = new Tunable<float>("Pump", "GripForward", -0.025f, -0.5f, 0.5f, "Move the grip point along the lever (+ = away from you, towards the pump column, m).");
        public static readonly Tunable<bool> HandRotate = new Tunable<bool>("Pump", "HandRotate", true, "Turn the hands palm-down onto the handle bar (overhand grip) instead of leaving them in the animation's orientation. Turn off to compare / if the hands twist wrongly on a modded player model.");
        /// <summary>
        /// 0 leaves the hand open and 1 wraps it tight; the default 0.79 is most of the way closed.
        /// Needs a rig with finger bones.
        /// </summary>
        public static readonly Tunable<float> FingerCurl = new Tunable<float>("Pump", "FingerCurl", 0.79f, 0f, 1f, "How far the fingers curl around the handle bar (0 = open hand, 1 = tight wrap). Needs a player rig with finger bones.");
        public static readonly Tunable<float> GripPalmOffset = new Tunable<float>("Pump", "GripPalmOffset", -0.002f, -0.2f, 0.2f, "Gap (m) between the palm and the top of the handle bar. Lower = hands sink into the bar, higher = hands float above it.");
        public static readonly Tunable<float> ThumbCurl = new Tunable<float>("Pump", "ThumbCurl", 0.8f, 0f, 1f, "How far the thumb curls down and under the handle bar (0 = thumb keeps the animation pose, 1 = tight wrap). Needs finger bones.");
        public static readonly Tunable<float> ThumbSpread = new Tunable<float>("Pump", "ThumbSpread", 25f, 0f, 90f, "Degrees the thumb is swung away from the fist (sideways, before it curls under the bar). Raise it if the thumb still sits against the index finger, lower it if it sticks out.");
        /// <summary>
        /// 0 gives hard cuts between clips; the default 0.12 s cross-fades each phase change.
        /// </summary>
        public static readonly Tunable<float> ClipBlendSeconds = new Tunable<float>("Pump", "ClipBlendSeconds", 0.12f, 0f, 1f, "Seconds to cross-fade between the pump clips (Enter / Idle / Push / Pull / Cycle / Exit). 0 = hard cuts like before. Removes the pose popping at every phase change.");
        /// <summary>
        /// When on, MaxBackBend and MaxKneeBend cap the bend. The back is used first, and the knees
        /// only when the back alone is not enough.
        /// </summary>
        public static readonly Tunable<bool> BendToReach = new Tunable<bool>("Pump", "BendToReach", true, "When the hands cannot reach the lever handle (typically at the bottom of the stroke), bend the player to get there: first forward from the back (spine), then down at the knees. The bend follows the lever, so it is deepest when the lever is down. Turn off for the plain clips.");
        public static readonly Tunable<float> MaxBackBend = new Tunable<float>("Pump", "MaxBackBend", 45f, 0f, 90f, "Most (degrees, spread over spine / chest / upper chest) the player may bend forward from the back to reach the handle.");
        public static readonly Tunable<float> MaxKneeBend = new Tunable<float>("Pump", "MaxKneeBend", 0.08f, 0f, 0.5f, "Most (m) the hips may sink with bent knees (feet stay on the ground) when the back bend alone is not enough.");
        /// <summary>
        /// Only takes effect with BendToReach on. 0 lets the hips follow the clips, while the
        /// default 0.85 holds them nearly still.
        /// </summary>
        public static readonly Tunable<float> HipLock = new Tunable<float>("Pump", "HipLock", 0.85f, 0f, 1f, "How much the hips are held still while pumping (0 = they follow the clips like before, 1 = fixed at their calm position; the feet stay planted by leg IK). The stroke then comes from the upper body: the back bends towards the lever and the arms push. Needs BendToReach.");
        /// <summary>
        /// Rate in 1/s within 0.5..30; the default 8 is a middle ground between soft and snappy.
        /// </summary>
        public static readonly Tunable<float> BendSmooth = new Tunable<float>("Pump", "BendSmooth", 8f, 0.5f, 30f, "How fast (1/s) the back bend follows the lever. Lower = softer, more rounded movement; higher = snappier.");
        public static readonly Tunable<bool> FreezeIdle = new Tunable<bool>("Pump", "FreezeIdle", true, "Hold the Idle pose still instead of looping the Idle clip. The Idle clip makes the left leg twitch every loop; with this on the legs stay calm (the arms follow the lever IK anyway).");
        /// <summary>
        /// Offsets from the stand point, each within -1..1 m. The default StandForward of -0.28
        /// places the player a little back from the lever. Per AutoReach's description, turning
        /// AutoReach off leaves only these offsets.
        /// </summary>
        public static readonly Tunable<float> StandHeight = new Tunable<float>("Pump", "StandHeight", 0f, -1f, 1f, "Lifts (+) or lowers (-) the player at the pump (m). Raise it if the hands cannot reach the handle (arms stretched, hands below the lever). Applied when you step onto the pump.");
        public static readonly Tunable<float> StandForward = new Tunable<float>("Pump", "StandForward", -0.28f, -1f, 1f, "Moves the player towards (+) or away from (-) the lever (m).");
        public static readonly Tunable<float> StandSide = new Tunable<float>("Pump", "StandSide", 0f, -1f, 1f, "Moves the player sideways (m). + = to the player's right when facing the lever.");
        /// <summary>
        /// These cap AutoReach: with the defaults the player moves at most 0.25 m towards the
        /// lever, then at most 0.15 m up.
        /// </summary>
        public static readonly Tunable<float> MaxAutoStep = new Tunable<float>("Pump", "MaxAutoStep", 0.25f, 0f, 1f, "Most (m) AutoReach may step the player towards the lever.");
        public static readonly Tunable<float> MaxAutoRaise = new Tunable<float>("Pump", "MaxAutoRaise", 0.15f, 0f, 1f, "Most (m) AutoReach may then lift the player (a standing player should barely float).");
    }
}
