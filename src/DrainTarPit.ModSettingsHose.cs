/*
 * Binds the six hose-look settings and wires their live updates. Bind stores each entry in
 * ModSettings: the two Enable switches go in the General section, and the style and opacity
 * entries go under the World and Build sections. Hook must run after Bind, because it subscribes
 * to those stored entries. Changes to World settings ask MaterialFixer to refresh the whole world,
 * while changes to Build settings ask for a plain refresh.
 */
using BepInEx.Configuration;
using DrainTarPit.Visuals;
using KydlCore.Common;
using KydlCore.ServerSync;
using DrainTarPit.Core;

namespace DrainTarPit
{
    // Two places a hose's look is decided:
    //   World = the hoses already built. One on/off (Enable) and the style + opacity that every hose
    //           in the world is shown with.
    //   Build = the look a hose gets when someone builds it. One on/off (Enable) and the style +
    //           opacity a new hose is stored with.
    // A hose keeps what it was built with (World never changes what a hose has stored). New hoses with
    // Enable off are built solid; each hose shows its own look when Enable is off.
    internal static class ModSettingsHose
    {
        /// <summary>
        /// These section names form part of each entry's key in the config file and are also passed
        /// to ModSettings.Old. Renaming one leaves values saved under the old name unread.
        /// </summary>
        internal const string WorldSection = "World Hose Visuals";
        internal const string BuildSection = "Build Time Hose Visuals";

        public static void Bind(ConfigFile c)
        {
            if (RuleLog.IsOn()) ModLog.Verbose($"ModSettingsHose.Bind(c={c})");

            // The default is whatever ModSettings.Old returns for this section's "Enable" key, not
            // a fixed value.
            ModSettings.WorldHoseEnable = c.Bind("General", "Enable World Hose Visuals",
                ModSettings.Old(c, WorldSection, "Enable"),
                "Use the settings below for the hoses already built in the world. Off = every hose shows the look it was built with.");
            // World Hose Style starts at Default, so a fresh config shows every hose with its own
            // stored look.
            ModSettings.WorldHoseStyle = c.Bind(WorldSection, "World Hose Style", WorldHoseStyleOption.Default,
                "How all hoses (straight + elbow) already built in the world are shown. Default = each hose shows the style and opacity it was built with (its own Build Hose Style / Build Hose Opacity). Transparent = every hose see-through with World Hose Opacity. Solid = every hose opaque. Applies right away to all loaded hoses and on every world load; it never changes what a hose has stored, so going back to Default restores each hose's own look.");
            // The AcceptableValueRange keeps the value between 0 and 1. 0.45 is the starting
            // opacity for both world and build hoses.
            ModSettings.WorldHoseOpacity = c.Bind(WorldSection, "World Hose Opacity", 0.45f,
                new ConfigDescription("Opacity of all hoses in the world while World Hose Style = Transparent (0 = invisible, 1 = solid). Applies right away.",
                    new AcceptableValueRange<float>(0f, 1f)));
            ModSettings.BuildHoseEnable = c.Bind("General", "Enable Build Time Hose Visuals",
                ModSettings.Old(c, BuildSection, "Enable"),
                "Use the settings below for the look of hoses you build. Off = new hoses are built solid.");
            // New hoses default to Solid, so a fresh config builds opaque hoses even with the
            // build switch on.
            ModSettings.BuildHoseStyle = c.Bind(BuildSection, "Build Hose Style", HoseStyleOption.Solid,
                "Style of a hose at the moment you build it: Transparent (the tar / water can be seen moving through it) or Solid. Stored on that hose for good. A change only affects hoses built from then on; hoses already built keep the style they were built with.");
            ModSettings.BuildHoseOpacity = c.Bind(BuildSection, "Build Hose Opacity", 0.45f,
                new ConfigDescription("Opacity of a hose built with Build Hose Style = Transparent (0 = invisible, 1 = solid). Stored on that hose for good; a change only affects hoses built from then on.",
                    new AcceptableValueRange<float>(0f, 1f)));
        }

        // Live changes: the world toggle refreshes every hose in the world right away, the build toggle
        // affects hoses built from then on.
        public static void Hook()
        {
            // Each call of Hook adds another set of handlers, so calling it twice doubles every
            // log line and refresh request.
            ModSettings.WorldHoseEnable.SettingChanged += (s, e) =>
            {
                ModLog.Verbose("Config: World Hose Visuals Enable = " + ModSettings.WorldHoseEnable.Value + ", all loaded hoses are shown again");
                // The world switch goes through RequestWorldRefresh like the world style and
                // opacity. Turning it off has to put every loaded hose back to its stored look.
                MaterialFixer.RequestWorldRefresh();
            };
            ModSettings.BuildHoseEnable.SettingChanged += (s, e) =>
            {
                ModLog.Verbose("Config: Build Time Hose Visuals Enable = " + ModSettings.BuildHoseEnable.Value + ", for hoses built from now on");
                // Build changes only call RequestRefresh, because hoses already standing keep the
                // look stored on them.
                MaterialFixer.RequestRefresh();
            };
            ModSettings.WorldHoseStyle.SettingChanged += (s, e) =>
            {
                ModLog.Verbose("Config: World Hose Style = " + ModSettings.WorldHoseStyle.Value + ", all loaded hoses are shown again");
                MaterialFixer.RequestWorldRefresh();
            };
            ModSettings.WorldHoseOpacity.SettingChanged += (s, e) =>
            {
                // Opacity is logged to two decimals, so 0.456 shows as 0.46, while the entry keeps
                // the full value.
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
