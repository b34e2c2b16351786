/*
 * Runs the cheat console command "dtp", which sends its first argument to a static helper that
 * inspects or drives this mod's pieces in the loaded world. Each helper reports through Print, so
 * every line goes both to the in-game console and to the mod log. Helpers that need a pump search
 * the scene for PumpController objects on each call and keep no state between calls. An unknown
 * subcommand is handed to a command registered in PoolHooks.Commands if one has that name;
 * otherwise the help text is printed with those extra names added.
 */
using System;
using System.Linq;
using DrainTarPit.Building;
using DrainTarPit.Drain;
using DrainTarPit.Pump;
using DrainTarPit.Visuals;
using HarmonyLib;
using Jotunn.Entities;
using FensaroCore.Common;
using UnityEngine;

namespace DrainTarPit.Debug
{
    /// <summary>
    /// Because IsCheat is true, the game's cheat setting decides whether the command can run.
    /// </summary>
    internal class DtpCommands : ConsoleCommand
    {
        public override string Name        => "dtp";
        public override bool   IsCheat     => true;
        public override string Help        => "DrainTarPit test: dtp info | dtp spawn [prefab] | dtp anim <active|pump|off> | dtp pits | dtp clips | dtp state | dtp hosecheck";

        public override void Run(string[] args)
        {
            // With no arguments the command runs info. The subcommand is lower-cased before
            // matching, but spawn's prefab name is passed on exactly as typed.
            var sub = args.Length > 0 ? args[0].ToLowerInvariant() : "info";
            switch (sub)
            {
                case "info":  Info(); break;
                case "spawn": Spawn(args.Length > 1 ? args[1] : "DTP_Pump_Manual"); break;
                // A missing argument becomes an empty string, which falls to Anim's usage line.
                case "anim":  Anim(args.Length > 1 ? args[1].ToLowerInvariant() : ""); break;
                case "pits":  Pits(); break;
                case "hosecheck": Print(HoseCheck.Run()); break;
                case "state": State(); break;
                case "clips": Print(PlayerPumpAnimations.Describe(Player.m_localPlayer)); break;
                default:
                    // WaterAndTarPools' own test commands, if installed
                    if (PoolHooks.Commands.TryGetValue(sub, out var poolCommand))
                    {
                        // The forwarded command gets the arguments after the subcommand, so "dtp
                        // name a b" calls it with ["a", "b"].
                        ModLog.Verbose("dtp " + sub + ": handled by WaterAndTarPools");
                        poolCommand(args.Skip(1).ToArray());
                    }
                    else
                    {
                        // The help lists this command's own subcommands and then every name
                        // registered in PoolHooks.Commands.
                        Print(Help + (PoolHooks.Commands.Count > 0 ? " | " + string.Join(" | ", PoolHooks.Commands.Keys) : ""));
                    }
                    break;
            }
        }

        /// <summary>
        /// Writes to Console.instance without a null check, so the in-game console must exist.
        /// </summary>
        internal static void Print(string s)
        {
            Console.instance.Print(s);
            ModLog.Info(s);
        }

        /// <summary>
        /// Checks that the asset bundle is loaded, that the shader resolves, that each named prefab
        /// is in ZNetScene, and that each player pump clip is present.
        /// </summary>
        private static void Info()
        {
            var sh = MaterialFixer.ResolveShader();
            Print("Bundle: " + (Plugin.Bundle != null ? "loaded" : "NOT loaded") + ", shader: " + (sh != null ? sh.name : "none"));
            foreach (var name in new[] { "DTP_Pump_Manual", "DTP_Hose_Straight_1m", "DTP_Hose_Straight_2m", "DTP_Hose_Elbow90", "DTP_Hose_IntakeStrainer", "DTP_Hose_OutletNozzle" })
                Print("  " + name + ": " + ((ZNetScene.instance != null && ZNetScene.instance.GetPrefab(name) != null) ? "in ZNetScene" : "MISSING"));
            // Takes the first pump found in an unsorted search, which is not necessarily the
            // nearest one.
            var pump = UnityEngine.Object.FindObjectsByType<PumpController>(FindObjectsSortMode.None).FirstOrDefault();
            Print("  pump animator: " + (pump != null ? pump.DescribeAnimator() : "(no pump in the world)"));
            foreach (var c in new[] { "pumpenter", "pumpidle", "pumppush", "pumppull", "pumpcycle", "pumpexit" })
                Print("  player clip " + c + ": " + (PlayerPumpAnimations.Get(c) != null ? "ok" : "MISSING"));
        }

        private static void Spawn(string name)
        {
            var player = Player.m_localPlayer;
            if (player == null) { Print("No local player."); return; }
            if (ZNetScene.instance == null) { Print("No world loaded (no ZNetScene): spawn works only in a world."); return; }
            var prefab = ZNetScene.instance.GetPrefab(name);
            if (prefab == null) { Print("Prefab not found: " + name); return; }
            // Places the object 3 m in front of the player and 0.5 m up. The extra 180° of yaw
            // turns it to face the player.
            var pos = player.transform.position + player.transform.forward * 3f + Vector3.up * 0.5f;
            var go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.Euler(0f, player.transform.eulerAngles.y + 180f, 0f));
            // the clone keeps the prefab's name, with the "(Clone)" suffix
            Print(go != null && go.name.StartsWith(name) ? "Spawned " + name + " at " + pos.ToString("0.0") : "Spawn of " + name + " did not produce the expected object");
        }

        // What is under the player and in the pits.
        private static void Pits()
        {
            // Reports the player's liquid fields, then lists every loaded pit with its volume,
            // nearest first.
            var player = Player.m_localPlayer;
            if (player != null)
            {
                Print("  player liquid: tarLevel=" + CharField(player, "m_tarLevel") +
                      " waterLevel=" + CharField(player, "m_waterLevel") +
                      " liquidLevel=" + CharField(player, "m_liquidLevel") +
                      " cachedDepth=" + CharField(player, "m_cashedInLiquidDepth") +
                      " y=" + player.transform.position.y.ToString("0.00"));
            }
            if (player != null)
                Print("  " + TarPitTracking.PlayerLiquidLine());
            if (TarPits.All.Count == 0) { Print("No loaded tar pits."); return; }
            // Null pits are skipped. Without a player every key is 0, and because OrderBy is
            // stable the list order stays as it is.
            foreach (var lv in TarPits.All.Where(x => x != null).OrderBy(x => player != null ? Vector3.Distance(x.transform.position, player.transform.position) : 0f))
            {
                var nview = TarPits.Nview(lv);
                var zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;
                // A baseline above zero is printed as the volume the pit held before it was
                // drained.
                var baseline = zdo != null ? zdo.Float("DTP_baseline", "TPD_baseline") : 0f;
                Print("  " + lv.name + " @ " + lv.transform.position.ToString("0") +
                      (player != null ? " (" + Vector3.Distance(lv.transform.position, player.transform.position).ToString("0") + " m)" : "") +
                      ": " + TarPits.TotalVolume(lv).ToString("0.0") + " m3" +
                      (baseline > 0f ? " of " + baseline.ToString("0.0") + " (drained before)" : ""));
                if (player != null)
                    Print("      " + TarPitDebug.DescribeAt(lv, player.transform.position) + ", InTar=" + PlayerInTar(player));
            }
        }

        /// <summary>
        /// Reads a field of Character by reflection. A float is shown with two decimals, another
        /// value with ToString, and a missing field or null value as "?".
        /// </summary>
        private static string CharField(Character c, string name)
        {
            var f = AccessTools.Field(typeof(Character), name);
            var v = f != null ? f.GetValue(c) : null;
            return v is float ? ((float)v).ToString("0.00") : (v != null ? v.ToString() : "?");
        }
        private static string PlayerInTar(Player p)
        {
            // Calls Character's InTar method by reflection on the player and prints its result, or
            // "?" when the method is not found.
            var m = AccessTools.Method(typeof(Character), "InTar");
            return m != null ? m.Invoke(p, null).ToString() : "?";
        }

        private static void State()
        {
            var player = Player.m_localPlayer;
            // Chooses the pump nearest the player. With no player, all distances are 0 and the
            // first pump found is used.
            var pump = UnityEngine.Object.FindObjectsByType<PumpController>(FindObjectsSortMode.None)
                .OrderBy(x => player != null ? Vector3.Distance(x.transform.position, player.transform.position) : 0f).FirstOrDefault();
            Print(pump == null ? "No pump loaded." : "Pump state: " + pump.DescribeState());
        }

        private static void Anim(string what)
        {
            var player = Player.m_localPlayer;
            if (player == null) { Print("No local player."); return; }
            // Acts on the pump nearest the player, however far away it is.
            var pump = UnityEngine.Object.FindObjectsByType<PumpController>(FindObjectsSortMode.None)
                .OrderBy(x => Vector3.Distance(x.transform.position, player.transform.position)).FirstOrDefault();
            if (pump == null) { Print("No pump nearby."); return; }
            switch (what)
            {
                case "active": pump.SetActive(true);  break;
                case "off":    pump.SetActive(false); break;
                case "pump":   pump.Stroke();         break;
                // An unknown mode prints the usage line and returns before the confirmation line.
                default: Print("dtp anim <active|pump|off>"); return;
            }
            Print("Pump: " + what);
        }
    }
}
