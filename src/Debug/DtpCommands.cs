/*
 * Runs the `dtp` console command, which is marked as a cheat. It lower-cases the first argument
 * and sends it to one private handler per subcommand, or to the pool command table when no handler
 * matches, and otherwise prints the help text. Every handler reports through Print, so each line
 * goes both to the in-game console and to the mod log. The handlers read world state as it is at
 * call time: the local player, ZNetScene prefabs, the loaded PumpController objects and the
 * TarPits list. Most of them print a reason and stop when no world or player is present. Player
 * liquid fields and the InTar check are reached by reflection through Harmony's AccessTools.
 */
using System;
using System.Linq;
using DrainTarPit.Building;
using DrainTarPit.Core;
using DrainTarPit.Drain;
using DrainTarPit.Pump;
using DrainTarPit.Visuals;
using HarmonyLib;
using KydlCore.Common;
using UnityEngine;

namespace DrainTarPit.Debug
{
    // Test commands. Run from the in game console: `dtp`.
    internal class DtpCommands : KyCommand
    {
        public override string Name => "dtp";
        public override bool IsCheat => true;
        public override string Help =>
            "DrainTarPit test: dtp info | dtp spawn [prefab] | dtp anim <active|pump|off> | dtp pits | "
            + "dtp clips | dtp state | dtp hosecheck";

        public override void Run(string[] args)
        {
            // With no arguments the command behaves like `dtp info`, and lower-casing makes `DTP
            // Pits` land in the same case as `dtp pits`.
            string sub = args.Length > 0 ? args[0].ToLowerInvariant() : "info";
            switch (sub)
            {
                case "info":
                    Info();
                    break;

                case "spawn":
                    // With no second argument the pump prefab is spawned; the name is passed on as
                    // typed, not lower-cased, because the prefab lookup uses it as given.
                    Spawn(args.Length > 1 ? args[1] : "DTP_Pump_Manual");
                    break;

                case "anim":
                    // Only the mode word is lower-cased here; a missing one becomes the empty
                    // string, which Anim answers with its usage line.
                    Anim(args.Length > 1 ? args[1].ToLowerInvariant() : "");
                    break;

                case "pits":
                    Pits();
                    break;

                case "hosecheck":
                    Print(HoseCheck.Run());
                    break;

                case "state":
                    State();
                    break;

                case "clips":
                    // The clip names on the player model, so the pump poses can be matched to
                    // real clips.
                    Print(PlayerPumpAnimations.Describe(Player.m_localPlayer));
                    break;

                default:
                {
                    // Pool commands are handled by WaterAndTarPools.
                    if (PoolHooks.Commands.TryGetValue(sub, out var handler))
                    {
                        ModLog.Verbose("dtp " + sub + ": handled by WaterAndTarPools");
                        // The handler gets the arguments after the subcommand, so for `dtp foo a
                        // b` it receives [a, b].
                        handler(args.Skip(1).ToArray());
                    }
                    else
                    {
                        // An unknown subcommand prints the help with the registered pool command
                        // names appended after " | "; with none registered it prints the help
                        // alone.
                        Print(Help + (PoolHooks.Commands.Count > 0
                            ? " | " + string.Join(" | ", PoolHooks.Commands.Keys)
                            : ""));
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Every report is written twice, to the open console window and to the Info log, so a test
        /// session can also be read back from the log.
        /// </summary>
        internal static void Print(string s)
        {
            Console.instance.Print(s);
            ModLog.Info(s);
        }

        // ------------------------------------------------------------------ info

        private static void Info()
        {
            if (RuleLog.IsOn())
            {
                ModLog.Every("DtpCommands.Info", 2,
                    $"DtpCommands.Info: bundle loaded={Plugin.Bundle != null}");
            }
            // The shader is shown by name, or as "none" when ResolveShader returns null.
            var shader = MaterialFixer.ResolveShader();
            Print("Bundle: " + (Plugin.Bundle != null ? "loaded" : "NOT loaded") +
                  ", shader: " + (shader != null ? shader.name : "none"));
            // Each of the six piece prefabs is reported as "in ZNetScene" or "MISSING"; with no
            // world loaded ZNetScene.instance is null, so all six show MISSING.
            foreach (var name in new[]
                     {
                         "DTP_Pump_Manual", "DTP_Hose_Straight_1m", "DTP_Hose_Straight_2m",
                         "DTP_Hose_Elbow90", "DTP_Hose_IntakeStrainer", "DTP_Hose_OutletNozzle"
                     })
            {
                Print("  " + name + ": " + (ZNetScene.instance != null &&
                                             ZNetScene.instance.GetPrefab(name) != null
                    ? "in ZNetScene"
                    : "MISSING"));
            }
            // FirstOrDefault on an unsorted search takes whichever pump Unity returns first, not
            // the nearest one; State and Anim sort by distance instead.
            var pump = UnityEngine.Object.FindObjectsByType<PumpController>(FindObjectsSortMode.None).FirstOrDefault();
            Print("  pump animator: " + (pump != null
                ? pump.DescribeAnimator()
                : "(no pump in the world)"));
            // Each pose name is looked up through PlayerPumpAnimations.Get, and a null result is
            // reported as MISSING.
            foreach (var clip in new[] { "pumpenter", "pumpidle", "pumppush", "pumppull", "pumpcycle", "pumpexit" })
            {
                Print("  player clip " + clip + ": " + (PlayerPumpAnimations.Get(clip) != null
                    ? "ok"
                    : "MISSING"));
            }
        }

        // ------------------------------------------------------------------ spawn

        private static void Spawn(string name)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Verbose("DtpCommands.Spawn(name=" + name + ")");
            }
            var player = Player.m_localPlayer;
            // The guards run in the order player, scene, prefab, and each prints its own reason
            // and returns, so nothing is instantiated unless all three exist.
            if (player == null)
            {
                Print("No local player.");
                if (RuleLog.IsOn())
                {
                    ModLog.Verbose("DtpCommands.Spawn: returns (line 60) - inputs (name=" + name + ")");
                }
                return;
            }
            if (ZNetScene.instance == null)
            {
                Print("No world loaded (no ZNetScene): spawn works only in a world.");
                if (RuleLog.IsOn())
                {
                    ModLog.Verbose("DtpCommands.Spawn: returns (line 62) - inputs (name=" + name + ")");
                }
                return;
            }
            var prefab = ZNetScene.instance.GetPrefab(name);
            if (prefab == null)
            {
                Print("Prefab not found: " + name);
                if (RuleLog.IsOn())
                {
                    ModLog.Verbose("DtpCommands.Spawn: returns (line 64) - inputs (name=" + name + ")");
                }
                return;
            }

            // Three metres in front of the player, half a metre up, facing the player.
            Vector3 pos = player.transform.position + player.transform.forward * 3f + Vector3.up * 0.5f;
            // Adding 180 to the player's yaw turns the piece back toward the player: a player at
            // yaw 0, facing +Z, gets a piece at yaw 180, which faces -Z.
            var go = UnityEngine.Object.Instantiate(prefab, pos,
                Quaternion.Euler(0f, player.transform.eulerAngles.y + 180f, 0f));
            // Unity names an instantiated copy after its prefab with "(Clone)" appended, so
            // "DTP_Pump_Manual(Clone)" passes the StartsWith check.
            Print(go != null && go.name.StartsWith(name)
                ? "Spawned " + name + " at " + pos.ToString("0.0")
                : "Spawn of " + name + " did not produce the expected object");
        }

        // ------------------------------------------------------------------ pits

        private static void Pits()
        {
            if (RuleLog.IsOn())
            {
                ModLog.Verbose($"DtpCommands.Pits: {TarPits.All.Count} loaded tar pit(s)");
            }
            // p may be null, and every use below checks it: with no player the pits are still
            // listed, but without distances or per-position detail.
            var p = Player.m_localPlayer;
            // The player's own liquid fields, as the game reads them.
            if (p != null)
            {
                // These fields are read by reflection through CharField, so a field name that
                // Character lacks shows as "?" and does not throw.
                Print("  player liquid: tarLevel=" + CharField(p, "m_tarLevel") +
                      " waterLevel=" + CharField(p, "m_waterLevel") +
                      " liquidLevel=" + CharField(p, "m_liquidLevel") +
                      " cachedDepth=" + CharField(p, "m_cashedInLiquidDepth") +
                      " y=" + p.transform.position.y.ToString("0.00"));
            }
            if (p != null)
            {
                Print("  " + TarPitTracking.PlayerLiquidLine());
            }
            if (TarPits.All.Count == 0)
            {
                Print("No loaded tar pits.");
                if (RuleLog.IsOn())
                {
                    ModLog.Verbose(
                        $"DtpCommands.Pits: returns (line 78) - when TarPits.All.Count == 0: TarPits.All.Count={TarPits.All.Count}");
                }
                return;
            }
            // Null entries are skipped, and the pits are sorted nearest first. Without a player
            // every key is 0, and because OrderBy is a stable sort the list keeps its own order.
            foreach (var lv in TarPits.All.Where(x => x != null)
                         .OrderBy(x => p != null ? Vector3.Distance(x.transform.position, p.transform.position) : 0f))
            {
                var nview = TarPits.Nview(lv);
                // The ZDO is used only when the ZNetView exists and is valid; otherwise baseline
                // stays 0 and the "drained before" suffix is left out.
                var zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;
                // ZdoKeys.Float is given both key names, "DTP_baseline" and "TPD_baseline".
                float baseline = zdo != null ? ZdoKeys.Float(zdo, "DTP_baseline", "TPD_baseline") : 0f;
                // Example: a pit holding 12.34 m3 with a baseline of 40 prints "... : 12.3 m3 of
                // 40.0 (drained before)".
                Print("  " + lv.name + " @ " + lv.transform.position.ToString("0") +
                      (p != null ? " (" + Vector3.Distance(lv.transform.position, p.transform.position).ToString("0") + " m)" : "") +
                      ": " + TarPits.TotalVolume(lv).ToString("0.0") + " m3" +
                      (baseline > 0 ? " of " + baseline.ToString("0.0") + " (drained before)" : ""));
                if (p != null)
                {
                    Print("      " + TarPitDebug.DescribeAt(lv, p.transform.position) +
                          ", InTar=" + PlayerInTar(p));
                }
            }
        }

        private static string CharField(Character c, string name)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Verbose($"DtpCommands.CharField(c={c}, name={name})");
            }
            // AccessTools.Field looks the field up by name on Character whether or not it is
            // public; a name it does not find gives null, and the result is then "?".
            var f = AccessTools.Field(typeof(Character), name);
            object v = f != null ? f.GetValue(c) : null;
            // A float prints with two decimals (0.5f becomes "0.50"); any other value uses
            // ToString, and a missing field or a null value gives "?".
            string result = v is float fl ? fl.ToString("0.00") : v != null ? v.ToString() : "?";
            if (RuleLog.IsOn())
            {
                ModLog.Verbose("DtpCommands.CharField: returns " + result + " (line 94)");
            }
            return result;
        }

        private static string PlayerInTar(Player p)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Verbose($"DtpCommands.PlayerInTar(p={p})");
            }
            // Character.InTar is called with no arguments through reflection, and its result is
            // printed as text; the result is "?" when no such method is found.
            var m = AccessTools.Method(typeof(Character), "InTar");
            string result = m != null ? m.Invoke(p, null).ToString() : "?";
            if (RuleLog.IsOn())
            {
                ModLog.Verbose("DtpCommands.PlayerInTar: returns " + result + " (line 102)");
            }
            return result;
        }

        private static void State()
        {
            if (RuleLog.IsOn())
            {
                ModLog.Verbose($"DtpCommands.State: local player={Player.m_localPlayer != null}");
            }
            var p = Player.m_localPlayer;
            // Takes the pump nearest the player. With no player every key is 0, so the first pump
            // found is used.
            var pump = UnityEngine.Object.FindObjectsByType<PumpController>(FindObjectsSortMode.None)
                .OrderBy(x => p != null ? Vector3.Distance(x.transform.position, p.transform.position) : 0f)
                .FirstOrDefault();
            Print(pump == null ? "No pump loaded." : "Pump state: " + pump.DescribeState());
        }

        private static void Anim(string what)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Verbose("DtpCommands.Anim(what=" + what + ")");
            }
            var player = Player.m_localPlayer;
            if (player == null)
            {
                Print("No local player.");
                if (RuleLog.IsOn())
                {
                    ModLog.Verbose("DtpCommands.Anim: returns (line 117) - inputs (what=" + what + ")");
                }
                return;
            }
            // Unlike State, this ordering always measures from the player, because the check above
            // has already returned when there is none.
            var pump = UnityEngine.Object.FindObjectsByType<PumpController>(FindObjectsSortMode.None)
                .OrderBy(x => Vector3.Distance(x.transform.position, player.transform.position))
                .FirstOrDefault();
            if (pump == null)
            {
                Print("No pump nearby.");
                if (RuleLog.IsOn())
                {
                    ModLog.Verbose("DtpCommands.Anim: returns (line 119) - inputs (what=" + what + ")");
                }
                return;
            }
            // "active" and "off" switch the pump through SetActive, and "pump" runs one Stroke.
            // Each is confirmed by the "Pump: <what>" line after the switch, while any other word
            // prints the usage and returns before that confirmation.
            switch (what)
            {
                case "active":
                    pump.SetActive(true);
                    break;
                case "off":
                    pump.SetActive(false);
                    break;
                case "pump":
                    pump.Stroke();
                    break;
                default:
                    Print("dtp anim <active|pump|off>");
                    if (RuleLog.IsOn())
                    {
                        ModLog.Verbose("DtpCommands.Anim: returns (line 125) - inputs (what=" + what + ")");
                    }
                    return;
            }
            Print("Pump: " + what);
        }
    }
}
