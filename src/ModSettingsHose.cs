/*
 * Binds the six hose-look settings into ModSettings under two config sections, then wires each one
 * to a refresh request. Bind has to run before Hook, because Hook subscribes to the entries'
 * SettingChanged events without checking them for null. World-section entries ask MaterialFixer
 * for a world refresh, which re-shows hoses already built. Build-section entries ask for a plain
 * refresh instead. Both sections use the key Enable, which BepInEx keeps apart because it keys
 * entries by section and key together.
 */
using BepInEx.Configuration;
using DrainTarPit.Building;
using DrainTarPit.Presentation;
using DrainTarPit.Visuals;
using KydlCore.Common;

namespace DrainTarPit
{
    /// <summary>
    /// Hose-visual settings, two independent halves, both held by
    /// <see cref="ModSettings"/>.
    /// </summary>
    internal static class ModSettingsHose
    {
        /// <summary>
        /// These names are both the config file sections and the text in the log lines below.
        /// Renaming one makes BepInEx bind fresh defaults and leaves any saved values under the old
        /// name unread.
        /// </summary>
        internal const string WorldSection = "World Hose Visuals";
        internal const string BuildSection = "Build Time Hose Visuals";
        /// <summary>
        /// Bind returns the value saved in the config file when one exists, and the default given
        /// here only when it does not.
        /// </summary>
        public static void Bind(ConfigFile c)
        {
            // --- World half: the hoses already built ---
            ModSettings.WorldHoseEnable = c.Bind(
                WorldSection, "Enable", true,
                "Use the settings below for the hoses already built in the world. "
                + "Off = every hose shows the look it was built with.");
            ModSettings.WorldHoseStyle = c.Bind(
                WorldSection, "World Hose Style", WorldHoseStyleOption.Default,
                "How all hoses (straight + elbow) already built in the world are shown. "
                + "Default = each hose shows the style and opacity it was built with (its own "
                + "Build Hose Style / Build Hose Opacity). Transparent = every hose see-through "
                + "with World Hose Opacity. Solid = every hose opaque. "
                + "Applies right away to all loaded hoses and on every world load; it never changes "
                + "what a hose has stored, so going back to Default restores each hose's own look.");
            // The acceptable range makes BepInEx clamp the value, so a 1.5 in the file is read as
            // 1 and a negative value as 0.
            ModSettings.WorldHoseOpacity = c.Bind(
                WorldSection, "World Hose Opacity", 0.45f,
                new ConfigDescription(
                    "Opacity of all hoses in the world while World Hose Style = Transparent "
                    + "(0 = invisible, 1 = solid). Applies right away.",
                    new AcceptableValueRange<float>(0f, 1f)));
            // --- Build half: new hoses, stored per hose ---
            ModSettings.BuildHoseEnable = c.Bind(
                BuildSection, "Enable", true,
                "Use the settings below for the look of hoses you build. Off = new hoses are built solid.");
            ModSettings.BuildHoseStyle = c.Bind(
                BuildSection, "Build Hose Style", HoseStyleOption.Solid,
                "Style of a hose at the moment you build it: Transparent (the tar / water can be "
                + "seen moving through it) or Solid. "
                + "Stored on that hose for good. A change only affects hoses built from then on; "
                + "hoses already built keep the style they were built with.");
            ModSettings.BuildHoseOpacity = c.Bind(
                BuildSection, "Build Hose Opacity", 0.45f,
                new ConfigDescription(
                    "Opacity of a hose built with Build Hose Style = Transparent (0 = invisible, "
                    + "1 = solid). Stored on that hose for good; a change only affects hoses built "
                    + "from then on.",
                    new AcceptableValueRange<float>(0f, 1f)));
        }

        /// <summary>
        /// Wires the settings to their side effects. Each half has its own
        /// handlers, and only the half that changed is touched: a Build edit
        /// never restyles hoses already in the world, and a World edit never
        /// restyles hoses built from then on.
        /// </summary>
        public static void Hook()
        {
            // Each call to Hook adds one more subscription to every entry, so it must run once. A
            // second call would log and refresh twice per change.
            ModSettings.WorldHoseEnable.SettingChanged += (s, e) =>
            {
                ModLog.Verbose("Config: " + WorldSection + " Enable = " + ModSettings.WorldHoseEnable.Value + ", all loaded hoses are shown again");
                // World-side changes use the world refresh because they alter how hoses already
                // built are shown, not what those hoses store.
                MaterialFixer.RequestWorldRefresh();
            };
            ModSettings.BuildHoseEnable.SettingChanged += (s, e) =>
            {
                ModLog.Verbose("Config: " + BuildSection + " Enable = " + ModSettings.BuildHoseEnable.Value + ", for hoses built from now on");
                // Build-side changes only need the plain refresh, because the new values apply to
                // hoses built from now on.
                MaterialFixer.RequestRefresh();
            };
            ModSettings.WorldHoseStyle.SettingChanged += (s, e) =>
            {
                ModLog.Verbose("Config: World Hose Style = " + ModSettings.WorldHoseStyle.Value + ", all loaded hoses are shown again");
                MaterialFixer.RequestWorldRefresh();
            };
            ModSettings.WorldHoseOpacity.SettingChanged += (s, e) =>
            {
                // The "0.00" format rounds for the log only, so 0.456 is written as 0.46 while the
                // setting keeps its full value.
                ModLog.Verbose("Config: World Hose Opacity = " + ModSettings.WorldHoseOpacity.Value.ToString("0.00") + ", all loaded hoses are shown again");
                MaterialFixer.RequestWorldRefresh();
            };
            ModSettings.BuildHoseStyle.SettingChanged += (s, e) =>
            {
                ModLog.Verbose("Config: Build Hose Style = " + ModSettings.BuildHoseStyle.Value + ", for hoses built from now on");
                MaterialFixer.RequestRefresh();
            };
            ModSettings.BuildHoseOpacity.SettingChanged += (s, e) =>
            {
                ModLog.Verbose("Config: Build Hose Opacity = " + ModSettings.BuildHoseOpacity.Value.ToString("0.00") + ", for hoses built from now on");
                MaterialFixer.RequestRefresh();
            };
        }
    }
}
