/*
 * The example host: does the loader's and the game's part for the mod, and no more. Boot points
 * the loader's config folder at the host's folder, loads the plug-ins through the chainloader
 * (the core library, KydlTools unless left out, the pools mod's stand-in when asked, then the mod
 * from its plug-in folder), runs frames, and makes the game's world: the network scene with the
 * vanilla prefabs, ObjectDB, console, HUD and camera, the local player and one tar pit. Do runs one
 * typed line, either a game-console line or one of the player's actions, and returns what the game
 * would show (log, console, messages). The tests boot the mod through this class too.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using KydlCore.Common;
using KydlCore.Features.Hub.Contracts;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace DrainTarPit.Example
{
    public sealed class HostOptions
    {
        public bool Tools = true;
        public bool Bundle = true;
        public bool Headless;
        public bool Pools;
        /// <summary>Folder that holds BepInEx/config; the working directory when null.</summary>
        public string Root;

        public static HostOptions Parse(IEnumerable<string> args)
        {
            var o = new HostOptions();
            foreach (string a in args)
            {
                switch (a)
                {
                    case "--no-tools": o.Tools = false; break;
                    case "--no-bundle": o.Bundle = false; break;
                    case "--headless": o.Headless = true; break;
                    case "--pools": o.Pools = true; break;
                    default: throw new ArgumentException("unknown flag " + a + " (--no-tools, --no-bundle, --headless, --pools)");
                }
            }
            return o;
        }
    }

    public sealed class Host : ILogListener
    {
        public const float FrameTime = 1f / 30f;
        public const string ModGuid = "com.velvemex.DrainTarPit";

        private readonly StringBuilder _pending = new StringBuilder();
        private readonly Action<string> _echo;

        public HostOptions Options { get; }
        public string ConfigFile { get; }
        public Player Player { get; private set; }
        public LiquidVolume Pit { get; private set; }
        public bool Quit { get; private set; }

        private Host(HostOptions options, Action<string> echo)
        {
            Options = options;
            _echo = echo;
            string root = Path.GetFullPath(options.Root ?? Directory.GetCurrentDirectory());
            Paths.BepInExRootPath = Path.Combine(root, "BepInEx");
            Paths.ConfigPath = Path.Combine(Paths.BepInExRootPath, "config");
            Paths.PluginPath = Path.Combine(Paths.BepInExRootPath, "plugins");
            ConfigFile = Path.Combine(Paths.ConfigPath, ModGuid + ".cfg");
        }

        /// <summary>Starts the game with the mod; echo receives every line as it is shown.</summary>
        public static Host Boot(HostOptions options, Action<string> echo = null)
        {
            var host = new Host(options, echo);
            Logger.Listeners.RemoveAll(l => l is ConsoleLogListener);
            Logger.Listeners.Add(host);
            if (options.Headless)
                SystemInfo.SetGraphicsDeviceType(GraphicsDeviceType.Null);
            var plugins = new List<Type> { typeof(KydlCore.KydlCorePlugin) };
            if (options.Tools)
                plugins.Add(typeof(KydlTools.KydlToolsPlugin));
            if (options.Pools)
                plugins.Add(typeof(WaterAndTarPools.PoolsPlugin));
            plugins.Add(host.LoadMod().GetType("DrainTarPit.Plugin", true));
            Chainloader.Load(plugins.ToArray());
            EngineLoop.Frame(FrameTime);
            host.MakeWorld();
            EngineLoop.Run(1f, FrameTime);
            return host;
        }

        /// <summary>
        /// The mod's DLL as the loader finds it: beside the placeholder bundle, or, with --no-bundle,
        /// a copy alone in the plug-in folder, loaded from there (the libraries it uses stay shared).
        /// </summary>
        private Assembly LoadMod()
        {
            string dll = Path.Combine(AppContext.BaseDirectory, "DrainTarPit.dll");
            if (Options.Bundle)
                return Assembly.LoadFrom(dll);
            Directory.CreateDirectory(Paths.PluginPath);
            string copy = Path.Combine(Paths.PluginPath, "DrainTarPit.dll");
            File.Copy(dll, copy, true);
            File.Delete(Path.Combine(Paths.PluginPath, "draintarpit"));
            return new PluginContext().LoadFromAssemblyPath(copy);
        }

        private sealed class PluginContext : AssemblyLoadContext
        {
            protected override Assembly Load(AssemblyName name) => null;
        }

        private void MakeWorld()
        {
            ZNet.StartLocalWorld();
            Terminal.m_cheat = true;
            Player = Player.CreateLocal(new Vector3(0f, 0f, 10f));
            Pit = LiquidVolume.CreateTarPit(Vector3.zero);
            Player.EquipHammer();
        }

        public void LogEvent(object sender, LogEventArgs e) => Show(e.ToString());

        private void Show(string line)
        {
            lock (_pending)
                _pending.AppendLine(line);
            _echo?.Invoke(line);
        }

        /// <summary>Everything shown since the last call: log, console lines and HUD messages.</summary>
        public string TakeOutput()
        {
            Flush();
            lock (_pending)
            {
                string s = _pending.ToString();
                _pending.Clear();
                return s;
            }
        }

        private void Flush()
        {
            if (Console.instance != null)
                foreach (string l in Console.instance.TakeLines())
                    Show("console: " + l);
            if (MessageHud.instance != null)
                foreach (var m in MessageHud.instance.TakeMessages())
                    Show("message (" + m.Key + "): " + m.Value);
        }

        public void Wait(float seconds)
        {
            EngineLoop.Run(seconds, FrameTime);
            Flush();
        }

        /// <summary>Runs one typed line and returns what it showed.</summary>
        public string Do(string line)
        {
            TakeOutput();
            string[] w = line.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length > 0)
            {
                try { Act(w); }
                catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is ArgumentException)
                {
                    Show("host: " + e.Message);
                }
            }
            return TakeOutput();
        }

        private void Act(string[] w)
        {
            switch (w[0].ToLowerInvariant())
            {
                case "goto":
                    Player.transform.position = Vec(w, 1);
                    Frame();
                    break;
                case "look":
                    Look(Vec(w, 1));
                    break;
                case "hover":
                    Frame();
                    Show("hover: " + Player.m_hoverText.Replace("\n", " / "));
                    break;
                case "use":
                    Press(() => ZInput.SetButton("Use", true), () => ZInput.SetButton("Use", false));
                    break;
                case "altuse":
                    ZInput.SetButton("AltPlace", true);
                    Press(() => ZInput.SetButton("Use", true), () => ZInput.SetButton("Use", false));
                    ZInput.SetButton("AltPlace", false);
                    break;
                case "hold":
                    Hold(w[1], Num(w, 2));
                    break;
                case "key":
                    KeyCode k = Key(w[1]);
                    Press(() => Input.SetKey(k, true), () => Input.SetKey(k, false));
                    break;
                case "scroll":
                    ZInput.SetScroll(Num(w, 1));
                    Frame();
                    break;
                case "select":
                    Player.EquipHammer();
                    Show(Player.SelectPiece(w[1]) ? "host: " + w[1] + " selected" : "host: " + w[1] + " is not in the hammer or not known");
                    Frame();
                    break;
                case "place":
                    Player.SetPlacementTarget(Vec(w, 1));
                    Frame();
                    Place();
                    break;
                case "build":
                    Build(w);
                    break;
                case "damage":
                    Player.Damage(w.Length > 1 ? Num(w, 1) : 5f);
                    Frame();
                    break;
                case "learn":
                    Player.PickUp(w[1], w.Length > 2 ? (int)Num(w, 2) : 50);
                    Frame();
                    break;
                case "wait":
                    Wait(Num(w, 1));
                    break;
                case "hub":
                    Show(KyHub.Describe());
                    break;
                case "test":
                    Show("test: " + TestLabSupport.RunHook(w[1], w.Length > 2 ? w[2] : null));
                    break;
                case "edit":
                    Edit(w[1], w[2], string.Join(" ", w.Skip(3)));
                    break;
                case "quit":
                    Shutdown();
                    break;
                case "pit":
                    LiquidVolume pit = LiquidVolume.CreateTarPit(Vec(w, 1), type: w.Length > 4 && w[4] == "water" ? LiquidType.Water : LiquidType.Tar,
                        name: w.Length > 4 && w[4] == "water" ? "WaterPool" : "TarPit");
                    Frame();
                    Show("host: " + pit.name + " at " + pit.transform.position);
                    break;
                case "remove":
                    Remove(Vec(w, 1));
                    break;
                case "logout":
                    Logout();
                    break;
                default:
                    Console.instance.TryRunCommand(string.Join(" ", w));
                    Frame();
                    break;
            }
        }

        private void Frame() => EngineLoop.Frame(FrameTime);

        private void Press(Action down, Action up)
        {
            down();
            Frame();
            up();
            Frame();
        }

        /// <summary>hold use S, or hold KEY S: the button or key is held for S seconds.</summary>
        private void Hold(string what, float seconds)
        {
            if (what.Equals("use", StringComparison.OrdinalIgnoreCase))
            {
                ZInput.SetButton("Use", true);
                Wait(seconds);
                ZInput.SetButton("Use", false);
            }
            else
            {
                KeyCode k = Key(what);
                Input.SetKey(k, true);
                Wait(seconds);
                Input.SetKey(k, false);
            }
            Frame();
        }

        /// <summary>The player looks at the nearest thing with a hover text within 2 m of the point.</summary>
        private void Look(Vector3 point)
        {
            GameObject best = null;
            float bestD = 2f;
            foreach (MonoBehaviour mb in Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None))
            {
                if (!(mb is Hoverable))
                    continue;
                float d = Vector3.Distance(mb.transform.position, point);
                if (d < bestD) { bestD = d; best = mb.gameObject; }
            }
            Player.m_hovering = best;
            Frame();
            Show(best != null ? "host: looking at " + best.name + " / " + Player.m_hoverText.Replace("\n", " / ") : "host: nothing to look at there");
        }

        /// <summary>
        /// build NAME x y z [yaw [pitch [roll]]]: selects the piece in the hammer, turns it with the
        /// scroll wheel (22.5° a step), tilts it with the default tilt keys (45° a step), places it.
        /// </summary>
        private void Build(string[] w)
        {
            Player.EquipHammer();
            if (!Player.SelectPiece(w[1]))
            {
                Show("host: " + w[1] + " is not in the hammer or not known");
                return;
            }
            Player.SetPlacementTarget(Vec(w, 2));
            Frame();
            Steps(w.Length > 5 ? Num(w, 5) : 0f, 22.5f);
            Input.SetKey(KeyCode.LeftAlt, true);
            Steps(w.Length > 6 ? Num(w, 6) : 0f, 45f);
            Input.SetKey(KeyCode.LeftControl, true);
            Steps(w.Length > 7 ? Num(w, 7) : 0f, 45f);
            Input.SetKey(KeyCode.LeftControl, false);
            Input.SetKey(KeyCode.LeftAlt, false);
            Frame();
            Place();
        }

        private void Steps(float degrees, float step)
        {
            int n = Mathf.RoundToInt(degrees / step);
            for (int i = 0; i < Math.Abs(n); i++)
            {
                ZInput.SetScroll(Math.Sign(n));
                Frame();
            }
        }

        private void Place()
        {
            GameObject before = Player.m_lastPlacedPiece;
            Press(() => ZInput.SetButton("Attack", true), () => ZInput.SetButton("Attack", false));
            GameObject placed = Player.m_lastPlacedPiece;
            if (placed != null && placed != before)
                Show("host: placed " + placed.name + " at " + placed.transform.position + " rotation " + placed.transform.rotation.eulerAngles);
            else
                Show("host: nothing placed");
            Player.ClearPlacementTarget();
        }

        /// <summary>edit SECTION KEY VALUE: writes the value into the .cfg on disk, as an editor would.</summary>
        private void Edit(string section, string key, string value)
        {
            section = section.Trim('[', ']');
            key = key.Replace('_', ' ');
            List<string> lines = File.ReadAllLines(ConfigFile).ToList();
            string current = "";
            int at = -1, sectionEnd = -1;
            for (int i = 0; i < lines.Count; i++)
            {
                string t = lines[i].Trim();
                if (t.StartsWith("[") && t.EndsWith("]")) { current = t.Substring(1, t.Length - 2); continue; }
                if (current != section) continue;
                sectionEnd = i + 1;
                if (t.Split('=')[0].Trim() == key) at = i;
            }
            string entry = key + " = " + value;
            if (at >= 0) lines[at] = entry;
            else if (sectionEnd >= 0) lines.Insert(sectionEnd, entry);
            else { lines.Add("[" + section + "]"); lines.Add(entry); }
            File.WriteAllLines(ConfigFile, lines);
            Show("host: wrote [" + section + "] " + entry);
        }

        public void Shutdown()
        {
            if (Quit)
                return;
            Quit = true;
            Object.Destroy(Chainloader.ManagerObject);
            Frame();
            Flush();
        }

        /// <summary>remove x y z: the nearest networked object within 2 m of the point is destroyed through the network scene.</summary>
        private void Remove(Vector3 point)
        {
            ZNetView best = Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None)
                .Where(v => v.gameObject != Player.gameObject && Vector3.Distance(v.transform.position, point) < 2f)
                .OrderBy(v => Vector3.Distance(v.transform.position, point)).FirstOrDefault();
            if (best == null)
            {
                Show("host: nothing to remove there");
                return;
            }
            string name = best.name;
            ZNetScene.instance.Destroy(best.gameObject);
            Frame();
            Show("host: removed " + name);
        }

        /// <summary>logout: the player leaves to the main menu; the player, the networked objects and the network scene go, the console stays.</summary>
        private void Logout()
        {
            Object.Destroy(Player.gameObject);
            foreach (ZNetView v in Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
                Object.Destroy(v.gameObject);
            if (ZNetScene.instance != null)
                Object.Destroy(ZNetScene.instance.gameObject);
            Frame();
            Show("host: logged out (no world, no player)");
        }

        private static float Num(string[] w, int i) => float.Parse(w[i], NumberStyles.Float, CultureInfo.InvariantCulture);
        private static Vector3 Vec(string[] w, int i) => new Vector3(Num(w, i), Num(w, i + 1), Num(w, i + 2));
        private static KeyCode Key(string name) => (KeyCode)Enum.Parse(typeof(KeyCode), name, true);
    }
}
