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
using UnityEngine.Playables;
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
        /// <summary>Names of bundle objects (children, clips, prefabs, animator parameters) left out of the placeholder bundle, or null.</summary>
        public string[] BundleWithout;
        /// <summary>The game's sound prefabs play into no mixer group (--no-mixer).</summary>
        public bool NoMixer;
        /// <summary>The game has none of the sprite, UI and particle shaders (--no-particle-shaders).</summary>
        public bool NoParticleShaders;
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
                    case "--no-mixer": o.NoMixer = true; break;
                    case "--no-particle-shaders": o.NoParticleShaders = true; break;
                    case var w when w.StartsWith("--bundle-without="): o.BundleWithout = w.Substring(17).Split(','); break;
                    default: throw new ArgumentException("unknown flag " + a + " (--no-tools, --no-bundle, --headless, --pools, --bundle-without=NAME[,NAME], --no-mixer, --no-particle-shaders)");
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
            if (options.NoParticleShaders)
                foreach (string shader in new[] { "Sprites/Default", "UI/Default", "Legacy Shaders/Particles/Alpha Blended", "Particles/Standard Unlit" })
                    Object.DestroyImmediate(Shader.Find(shader));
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
        /// a copy alone in the plug-in folder, loaded from there (the libraries it uses stay shared);
        /// with --bundle-without, the copy sits beside a copy of the bundle that lacks those objects.
        /// </summary>
        private Assembly LoadMod()
        {
            string dll = Path.Combine(AppContext.BaseDirectory, "DrainTarPit.dll");
            if (Options.Bundle && Options.BundleWithout == null)
                return Assembly.LoadFrom(dll);
            Directory.CreateDirectory(Paths.PluginPath);
            string copy = Path.Combine(Paths.PluginPath, "DrainTarPit.dll");
            File.Copy(dll, copy, true);
            File.Delete(Path.Combine(Paths.PluginPath, "draintarpit"));
            if (Options.Bundle)
                File.WriteAllLines(Path.Combine(Paths.PluginPath, "draintarpit"), BundleWithout(Path.Combine(AppContext.BaseDirectory, "draintarpit"), Options.BundleWithout));
            return new PluginContext().LoadFromAssemblyPath(copy);
        }

        private sealed class PluginContext : AssemblyLoadContext
        {
            protected override Assembly Load(AssemblyName name) => null;
        }

        private void MakeWorld()
        {
            ZNet.StartLocalWorld();
            if (Options.NoMixer)
                foreach (AudioSource source in Resources.FindObjectsOfTypeAll<AudioSource>())
                    source.outputAudioMixerGroup = null;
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
                    var was = Touching(Player);
                    Player.transform.position = Vec(w, 1);
                    TellTriggers(Player, was);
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
                    ScrollWith(Num(w, 1), w.Skip(2).Select(Key).ToArray());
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
                case "network":
                    Show(KydlCore.ServerSync.KyNetwork.Describe());
                    break;
                case "cfg":
                    ShowConfigFile();
                    break;
                case "zdo":
                    Zdo(Vec(w, 1), w.Length > 4 ? w[4] : null, w.Length > 5 ? w[5] : null);
                    break;
                case "destroy":
                    DestroyAt(Vec(w, 1));
                    break;
                case "peer":
                    ZNet.instance.GetPeers().Add(new ZNetPeer { m_uid = long.Parse(w[1], CultureInfo.InvariantCulture), m_refPos = Vec(w, 2) });
                    Show("host: peer " + w[1] + " joined at " + Vec(w, 2));
                    break;
                case "rpc":
                    DrainRequest(w[1], Vec(w, 2), w.Length > 5 ? (int)Num(w, 5) : 1);
                    break;
                case "remote":
                    AddRemote(w[1], Vec(w, 2));
                    break;
                case "leave":
                    Leave(w[1]);
                    break;
                case "net":
                    NetWrite(w);
                    break;
                case "remove":
                    Remove(Vec(w, 1));
                    break;
                case "show":
                    ShowPlayer(w.Length > 1 ? w[1] : null);
                    break;
                case "lever":
                    ShowLever(Vec(w, 1));
                    break;
                case "tire":
                    Player.UseStamina(Num(w, 1));
                    Show("host: " + Player.GetPlayerName() + " spent " + w[1] + " stamina (as running would), stamina " + Player.GetStamina().ToString("0.0", CultureInfo.InvariantCulture));
                    break;
                case "fx":
                    ShowFx();
                    break;
                case "logout":
                    Logout();
                    break;
                case "drop":
                    Drop(w[1], Vec(w, 2));
                    break;
                case "items":
                    ShowItems();
                    break;
                case "depth":
                    ShowDepth(Vec(w, 1));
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

        /// <summary>The player looks at the nearest built thing with a hover text within 2 m of the point.</summary>
        private void Look(Vector3 point)
        {
            GameObject best = null;
            float bestD = 2f;
            foreach (MonoBehaviour mb in Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None))
            {
                if (!(mb is Hoverable) || mb.GetComponent<ZNetView>() == null || !mb.GetComponent<ZNetView>().IsValid())
                    continue; // the placement ghost is no built piece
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
            int turned = (int)typeof(Player).GetField("m_placeRotation", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Player);
            Steps((w.Length > 5 ? Num(w, 5) : 0f) - turned * 22.5f, 22.5f);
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
            section = section.Trim('[', ']').Replace('_', ' ');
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
            // The game runs on while the mod's file watcher hears of the write on its own thread, in
            // real time: frames until the mod has reloaded the file, and again when it wrote the file
            // itself while reloading (a setting changed), at most 5 s for each.
            DateTime written = File.GetLastWriteTimeUtc(ConfigFile);
            int reloads = Reloads();
            var clock = System.Diagnostics.Stopwatch.StartNew();
            while (clock.ElapsedMilliseconds < 5000)
            {
                System.Threading.Thread.Sleep(20);
                Wait(0.1f);
                if (Reloads() == reloads)
                    continue;
                reloads = Reloads();
                if (File.GetLastWriteTimeUtc(ConfigFile) == written)
                    return;
                written = File.GetLastWriteTimeUtc(ConfigFile);
                clock.Restart();
            }
            Show("host: the mod did not reload the file within 5 s");
        }

        /// <summary>How many times the mod has said it reloaded the .cfg in the output of this line so far.</summary>
        private int Reloads()
        {
            lock (_pending)
                return _pending.ToString().Split("Config file changed on disk - reloaded").Length - 1;
        }

        public void Shutdown()
        {
            if (Quit)
                return;
            Quit = true;
            Object.Destroy(Chainloader.ManagerObject);
            Frame();
            Flush();
            int patched = HarmonyLib.Harmony.GetAllPatchedMethods().Count(m => HarmonyLib.Harmony.GetPatchInfo(m).Owners.Contains(ModGuid));
            Show("host: game closed - plug-ins destroyed, " + patched + " method(s) still patched by the mod, settings tab "
                 + (KyHub.HasTab(ModGuid, "settings") ? "still there" : "gone"));
        }

        /// <summary>cfg: the .cfg on disk as an editor shows it, without the comment and blank lines.</summary>
        private void ShowConfigFile()
        {
            if (!File.Exists(ConfigFile))
            {
                Show("host: no file " + ConfigFile);
                return;
            }
            foreach (string l in File.ReadAllLines(ConfigFile))
                if (l.Trim().Length > 0 && !l.TrimStart().StartsWith("#"))
                    Show("cfg: " + l);
        }

        /// <summary>scroll +1|-1 [KEY ...]: one step of the mouse wheel with the keys held.</summary>
        private void ScrollWith(float step, KeyCode[] keys)
        {
            foreach (KeyCode k in keys)
                Input.SetKey(k, true);
            ZInput.SetScroll(step);
            Frame();
            foreach (KeyCode k in keys)
                Input.SetKey(k, false);
            Frame();
        }

        /// <summary>remote NAME x y z: another player joins, standing at the point; his client is another session.</summary>
        private void AddRemote(string name, Vector3 at)
        {
            long id = Player.GetAllPlayers().Count + 1;
            Player p = Player.CreateRemote(at, id, name);
            Frame();
            Show("host: remote player " + name + " (id " + id + ") at " + p.transform.position);
        }

        /// <summary>
        /// leave NAME: another player's client drops out (a crash or a drop-out); the game removes his
        /// object with its ZDO, and the server hands what his session owned to the player who stays.
        /// </summary>
        private void Leave(string name)
        {
            Player p = Player.GetAllPlayers().FirstOrDefault(x => x.GetPlayerName() == name && x != Player);
            if (p == null)
            {
                Show("host: no remote player " + name);
                return;
            }
            long session = p.GetComponent<ZNetView>().GetZDO().GetOwner();
            ZNetScene.instance.Destroy(p.gameObject);
            foreach (ZNetView nview in Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
                if (nview.IsValid() && nview.GetZDO().GetOwner() == session) nview.GetZDO().SetOwner(ZDOMan.GetSessionID());
            Frame();
            Show("host: " + name + " left, his object is gone");
        }

        /// <summary>
        /// net NAME x y z KEY VALUE [KEY VALUE...]: the values NAME's client wrote into the ZDO of the
        /// piece nearest the point arrive here (NAME's session owns it then). VALUE: true/false (bool),
        /// x,y,z (Vector3), a number with a point (float), a number ending in L (long), +N (the int
        /// plus N), a whole number (int), anything else a string ("" the empty one).
        /// </summary>
        private void NetWrite(string[] w)
        {
            Player p = Player.GetAllPlayers().FirstOrDefault(x => x.GetPlayerName() == w[1] && x != Player);
            ZNetView nview = NearestPiece(Vec(w, 2))?.GetComponent<ZNetView>();
            if (p == null || nview == null || !nview.IsValid())
            {
                Show("host: no remote player " + w[1] + " or no piece there");
                return;
            }
            ZDO zdo = nview.GetZDO();
            zdo.SetOwner(p.GetComponent<ZNetView>().GetZDO().GetOwner());
            var set = new List<string>();
            for (int i = 5; i + 1 < w.Length; i += 2)
            {
                string k = w[i], v = w[i + 1];
                if (v == "true" || v == "false") zdo.Set(k, v == "true");
                else if (v.Count(c => c == ',') == 2) zdo.Set(k, Vec(v.Split(','), 0));
                else if (v.StartsWith("+")) zdo.Set(k, zdo.GetInt(k, 0) + int.Parse(v.Substring(1), CultureInfo.InvariantCulture));
                else if (v.EndsWith("L")) zdo.Set(k, long.Parse(v.TrimEnd('L'), CultureInfo.InvariantCulture));
                else if (v.Contains('.')) zdo.Set(k, Num(w, i + 1));
                else if (int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n)) zdo.Set(k, n);
                else zdo.Set(k, v == "\"\"" ? "" : v);
                set.Add(k + "=" + v);
            }
            Frame();
            Show("host: " + w[1] + "'s client wrote " + string.Join(" ", set) + " on " + nview.name);
        }

        /// <summary>The built piece nearest the point, within 2 m.</summary>
        private static Piece NearestPiece(Vector3 point)
        {
            return Object.FindObjectsByType<Piece>(FindObjectsSortMode.None)
                .Where(x => x.GetComponent<ZNetView>() != null && x.GetComponent<ZNetView>().IsValid() && Vector3.Distance(x.transform.position, point) < 2f)
                .OrderBy(x => Vector3.Distance(x.transform.position, point)).FirstOrDefault();
        }

        /// <summary>remove x y z: the hammer removes the piece nearest the point.</summary>
        private void Remove(Vector3 point)
        {
            Piece piece = NearestPiece(point);
            if (piece == null)
            {
                Show("host: nothing to remove there");
                return;
            }
            string name = piece.name;
            WearNTear wear = piece.GetComponent<WearNTear>();
            if (wear != null) wear.Remove();
            else ZNetScene.instance.Destroy(piece.gameObject);
            Frame();
            Show("host: removed " + name);
        }

        /// <summary>
        /// show [NAME]: the local (or the named) player: where he is and what he is attached to, his
        /// stamina, the clips playing on his model, and, near a pump, how far each palm centre is
        /// from the lever's bar (the line through interact_point along its right axis) and how far
        /// the fingers and thumbs are bent.
        /// </summary>
        private void ShowPlayer(string name)
        {
            Player p = name == null ? Player : Player.GetAllPlayers().FirstOrDefault(x => x.GetPlayerName() == name);
            if (p == null)
            {
                Show("host: no player " + name);
                return;
            }
            var attach = (Transform)typeof(Player).GetField("m_attachPoint", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(p);
            Show("host: " + p.GetPlayerName() + " at " + p.transform.position + (p.IsAttached() && attach != null ? ", attached to " + attach.name + " of " + attach.root.name : ", not attached")
                 + ", stamina " + p.GetStamina().ToString("0.0", CultureInfo.InvariantCulture));
            Animator a = p.GetComponentInChildren<Animator>();
            var clips = PlayableLog.ClipsOn(a).Where(c => c.weight > 0.005f).Select(c => c.clip.name + " " + c.weight.ToString("0.00", CultureInfo.InvariantCulture));
            Show("host: clips on " + p.GetPlayerName() + ": " + (clips.Any() ? string.Join(", ", clips) : "none"));
            Transform bar = Object.FindObjectsByType<Transform>(FindObjectsSortMode.None)
                .Where(t => t.name == "interact_point" && Vector3.Distance(t.position, p.transform.position) < 3f)
                .OrderBy(t => Vector3.Distance(t.position, p.transform.position)).FirstOrDefault();
            if (bar == null)
                return;
            string Hand(HumanBodyBones hand, HumanBodyBones middle)
            {
                Vector3 palm = a.GetBoneTransform(hand).position + (a.GetBoneTransform(middle).position - a.GetBoneTransform(hand).position) * 0.6f;
                Vector3 off = palm - bar.position;
                return (off - Vector3.Project(off, bar.right)).magnitude.ToString("0.00", CultureInfo.InvariantCulture) + " m";
            }
            string Bend(HumanBodyBones bone) => Quaternion.Angle(Quaternion.identity, a.GetBoneTransform(bone).localRotation).ToString("0", CultureInfo.InvariantCulture) + "°";
            Show("host: palms from the lever bar: right " + Hand(HumanBodyBones.RightHand, HumanBodyBones.RightMiddleProximal)
                 + ", left " + Hand(HumanBodyBones.LeftHand, HumanBodyBones.LeftMiddleProximal)
                 + "; fingers bent " + Bend(HumanBodyBones.RightMiddleIntermediate) + " / " + Bend(HumanBodyBones.LeftMiddleIntermediate)
                 + ", thumbs " + Bend(HumanBodyBones.RightThumbIntermediate) + " / " + Bend(HumanBodyBones.LeftThumbIntermediate));
        }

        /// <summary>lever x y z: the parameters of the Animator of the piece nearest the point, and the triggers it got so far.</summary>
        private void ShowLever(Vector3 point)
        {
            Animator a = NearestPiece(point)?.GetComponentInChildren<Animator>(true);
            if (a == null)
            {
                Show("host: no animator there");
                return;
            }
            var ps = a.parameters.Where(x => x.type != AnimatorControllerParameterType.Trigger).Select(x => x.name + "=" + a.GetBool(x.name));
            Show("host: lever " + string.Join(" ", ps) + ", triggers so far: " + string.Join(" ", a.triggerHistory.GroupBy(t => t).Select(g => g.Key + " x" + g.Count())));
        }

        /// <summary>The placeholder bundle's lines without the named objects (a "go", "clip", "audio" or "prefab" line and the lines nested under it, or an animator parameter).</summary>
        private static IEnumerable<string> BundleWithout(string bundle, string[] names)
        {
            int skipDeeper = -1;
            foreach (string line in File.ReadAllLines(bundle))
            {
                int indent = line.Length - line.TrimStart().Length;
                if (skipDeeper >= 0 && indent > skipDeeper && line.Trim().Length > 0)
                    continue;
                skipDeeper = -1;
                string[] t = line.Trim().Split(' ');
                if (t.Length > 1 && names.Any(n => t[1] == n || Path.GetFileNameWithoutExtension(t[1]) == n))
                {
                    skipDeeper = indent;
                    continue;
                }
                int at = line.IndexOf(" params=", StringComparison.Ordinal);
                if (at >= 0)
                {
                    string[] ps = line.Substring(at + 8).Split(' ')[0].Split(',');
                    string kept = string.Join(",", ps.Where(x => !names.Contains(x.Split(':')[0])));
                    yield return line.Replace(" params=" + string.Join(",", ps), " params=" + kept);
                    continue;
                }
                yield return line;
            }
        }

        private int _soundsShown;

        /// <summary>
        /// fx: the sounds the engine played since the last fx line (clip, where, clip time it started
        /// from, volume, pitch, mixer group) and the mod's effect objects alive now (pour, splash,
        /// puddle, droplets, slugs) with their colours (start colour, or the slug's material colour).
        /// </summary>
        private void ShowFx()
        {
            IReadOnlyList<AudioSource.PlayRecord> played = AudioSource.history;
            for (int i = _soundsShown; i < played.Count; i++)
            {
                AudioSource.PlayRecord r = played[i];
                Show(string.Format(CultureInfo.InvariantCulture, "host: sound {0} at {1}, time {2:0.00} s, clip from {3:0.00} s, volume {4:0.00}, pitch {5:0.00}, group {6}",
                    r.clipName, r.position, r.time, r.startTime, r.volume, r.pitch, r.group ?? "none"));
            }
            _soundsShown = played.Count;
            foreach (ParticleSystem ps in Object.FindObjectsByType<ParticleSystem>(FindObjectsSortMode.InstanceID))
                if (ps.name.StartsWith("DTP_"))
                    Show("host: " + ps.name + " at " + ps.transform.position + " pointing " + ps.transform.forward + ", " + ps.particleCount + " particles, colour " + Colour(ps.main.startColor));
            foreach (MeshFilter mf in Object.FindObjectsByType<MeshFilter>(FindObjectsSortMode.InstanceID))
                if (mf.name == "slug" && mf.sharedMesh != null)
                    Show("host: slug " + mf.sharedMesh.name + " of " + mf.sharedMesh.vertexCount + " vertices around " + mf.sharedMesh.bounds.center
                         + ", colour " + mf.GetComponent<MeshRenderer>().sharedMaterial.color);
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

        /// <summary>The networked object nearest the point (within 1 m), else the pool whose grid holds it (the nearest centre).</summary>
        private static ZNetView NetObjectAt(Vector3 point)
        {
            ZNetView best = null;
            float bestD = 1.5f;
            foreach (ZNetView nv in Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
            {
                if (!nv.IsValid() || nv.GetComponent<Player>() != null)
                    continue;
                LiquidVolume v = nv.GetComponent<LiquidVolume>();
                Vector3 d3 = nv.transform.position - point;
                float d = v != null && Mathf.Abs(d3.x) <= v.m_width * v.m_scale / 2f && Mathf.Abs(d3.z) <= v.m_width * v.m_scale / 2f ? 1f + 0.01f * d3.magnitude : d3.magnitude;
                if (d < bestD) { bestD = d; best = nv; }
            }
            return best;
        }

        /// <summary>
        /// zdo x y z KEY [VALUE]: shows (or, with VALUE, writes as a saved world would hold it) a key of
        /// the ZDO of the object at the point; VALUE true/false is a bool, 12L a long, 1.5 a float, 2 an int.
        /// </summary>
        private void Zdo(Vector3 point, string key, string value)
        {
            ZNetView nv = NetObjectAt(point);
            if (nv == null || key == null)
            {
                Show("host: no networked object there");
                return;
            }
            ZDO z = nv.GetZDO();
            if (value != null)
            {
                if (value == "true" || value == "false") z.Set(key, value == "true");
                else if (value.EndsWith("L")) z.Set(key, long.Parse(value.TrimEnd('L'), CultureInfo.InvariantCulture));
                else if (value.Contains(".")) z.Set(key, float.Parse(value, CultureInfo.InvariantCulture));
                else z.Set(key, int.Parse(value, CultureInfo.InvariantCulture));
                Frame();
            }
            string shown = z.GetInt(key, 0) != 0 ? z.GetInt(key, 0).ToString(CultureInfo.InvariantCulture)
                : z.GetFloat(key, 0f) != 0f ? z.GetFloat(key, 0f).ToString("0.###", CultureInfo.InvariantCulture)
                : z.GetLong(key, 0L) != 0L ? z.GetLong(key, 0L).ToString(CultureInfo.InvariantCulture) + "L"
                : z.GetVec3(key, Vector3.zero) != Vector3.zero ? z.GetVec3(key, Vector3.zero).ToString() : "unset";
            Show("host: " + nv.name + " " + key + " = " + shown);
        }

        /// <summary>destroy x y z: the object at the point is removed with its ZDO, as the game removes a piece or a pool.</summary>
        private void DestroyAt(Vector3 point)
        {
            ZNetView nv = NetObjectAt(point);
            if (nv == null)
            {
                Show("host: nothing to destroy there");
                return;
            }
            string name = nv.name;
            ZNetScene.instance.Destroy(nv.gameObject);
            Frame();
            Show("host: destroyed " + name);
        }

        /// <summary>
        /// rpc SENDER x y z [N]: the pool at the point gets N drain requests (centre x y z, radius 4 m,
        /// 6 m3, the pump's defaults) from peer SENDER ("self" = this session) in one frame, as the
        /// network would deliver them; shows the pool's volume before and after.
        /// </summary>
        private void DrainRequest(string sender, Vector3 centre, int count)
        {
            ZNetView nv = NetObjectAt(centre);
            LiquidVolume v = nv != null ? nv.GetComponent<LiquidVolume>() : null;
            if (v == null)
            {
                Show("host: no pool there");
                return;
            }
            long from = sender == "self" ? ZDOMan.GetSessionID() : long.Parse(sender, CultureInfo.InvariantCulture);
            float before = v.GetTotalVolume();
            for (int i = 0; i < count; i++)
            {
                ZPackage pkg = new ZPackage();
                pkg.Write(centre);
                pkg.Write(4f);
                pkg.Write(6f);
                pkg.Write(centre + Vector3.up * 2f);
                pkg.Write(ZDOID.None);
                nv.ReceiveRPC(from, "DTP_Drain", pkg);
            }
            Frame();
            Show("host: " + v.name + " " + before.ToString("0.0", CultureInfo.InvariantCulture) + " m3 -> " + v.GetTotalVolume().ToString("0.0", CultureInfo.InvariantCulture) + " m3");
        }

        /// <summary>
        /// drop ITEM x y z: one ITEM (an ObjectDB item prefab) is dropped into the world at the point,
        /// as the game drops it; the engine then tells the triggers it lies in (a pool's surface) that
        /// it entered them, as its next physics step would.
        /// </summary>
        private void Drop(string name, Vector3 at)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
            if (prefab == null || prefab.GetComponent<ItemDrop>() == null)
            {
                Show("host: no item " + name);
                return;
            }
            ItemDrop item = ItemDrop.DropItem(prefab.GetComponent<ItemDrop>().m_itemData, 1, at, Quaternion.identity);
            TellTriggers(item, new HashSet<(Collider, Collider)>());
            Frame();
            Show("host: dropped " + item.name + " at " + item.transform.position);
        }

        /// <summary>Each of the object's colliders paired with every other trigger collider its bounds overlap now.</summary>
        private static HashSet<(Collider body, Collider trigger)> Touching(Component obj)
            => new HashSet<(Collider, Collider)>(obj.GetComponentsInChildren<Collider>().SelectMany(body =>
                Physics.OverlapBox(body.bounds.center, body.bounds.extents, Quaternion.identity, ~0, QueryTriggerInteraction.Collide)
                    .Where(t => t.isTrigger && t != body).Select(t => (body, t))));

        /// <summary>
        /// What the engine's next physics step does for an object moved without it: the triggers it
        /// touched before (was) and no longer touches get OnTriggerExit, the ones it touches now
        /// and did not before get OnTriggerEnter.
        /// </summary>
        private static void TellTriggers(Component obj, HashSet<(Collider body, Collider trigger)> was)
        {
            var now = Touching(obj);
            foreach (var (body, t) in was.Where(x => !now.Contains(x)))
                t.SendMessage("OnTriggerExit", body, SendMessageOptions.DontRequireReceiver);
            foreach (var (body, t) in now.Where(x => !was.Contains(x)))
                t.SendMessage("OnTriggerEnter", body, SendMessageOptions.DontRequireReceiver);
        }

        /// <summary>items: every item lying in the world: where, its liquid level (tar or water, the higher) and whether its body sleeps.</summary>
        private void ShowItems()
        {
            FieldInfo tar = typeof(Floating).GetField("m_tarLevel", BindingFlags.Instance | BindingFlags.NonPublic);
            FieldInfo water = typeof(Floating).GetField("m_waterLevel", BindingFlags.Instance | BindingFlags.NonPublic);
            foreach (ItemDrop item in Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.InstanceID))
            {
                Floating f = item.GetComponent<Floating>();
                Rigidbody rb = item.GetComponent<Rigidbody>();
                string level = f == null ? "none" : Mathf.Max((float)tar.GetValue(f), (float)water.GetValue(f)).ToString("0.00", CultureInfo.InvariantCulture);
                Show("host: item " + item.name + " at " + item.transform.position + ", liquid level " + level + ", " + (rb != null && rb.IsSleeping() ? "asleep" : "awake"));
            }
        }

        /// <summary>
        /// depth x y z: the pool whose grid holds the point, at the grid point nearest it: the liquid
        /// depth now, the depth its ZDO has saved, and how often its surface mesh was rebuilt.
        /// </summary>
        private void ShowDepth(Vector3 point)
        {
            LiquidVolume v = NetObjectAt(point)?.GetComponent<LiquidVolume>();
            if (v == null)
            {
                Show("host: no pool there");
                return;
            }
            float half = v.m_width * v.m_scale * 0.5f;
            int i = Mathf.Clamp(Mathf.RoundToInt((point.x - (v.transform.position.x - half)) / v.m_scale), 0, v.m_width);
            int j = Mathf.Clamp(Mathf.RoundToInt((point.z - (v.transform.position.z - half)) / v.m_scale), 0, v.m_width);
            int index = j * (v.m_width + 1) + i;
            var depths = (List<float>)typeof(LiquidVolume).GetField("m_depths", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(v);
            string saved = "none";
            byte[] data = v.GetComponent<ZNetView>().GetZDO().GetByteArray("LiquidData");
            if (data != null)
            {
                ZPackage pkg = new ZPackage(data);
                pkg.ReadInt();
                pkg.ReadInt();
                for (int k = 0; k < index; k++)
                    pkg.ReadSingle();
                saved = pkg.ReadSingle().ToString("0.000", CultureInfo.InvariantCulture);
            }
            Show("host: " + v.name + " depth " + depths[index].ToString("0.000", CultureInfo.InvariantCulture) + " m at grid point " + i + "," + j
                 + ", saved " + saved + ", surface mesh rebuilt " + v.GetMeshUpdateCount() + " times");
        }

        /// <summary>A particle start colour: one colour, or "min - max" for two.</summary>
        private static string Colour(ParticleSystem.MinMaxGradient g)
            => g.mode == ParticleSystemGradientMode.TwoColors ? g.colorMin + " - " + g.colorMax : g.color.ToString();
    }
}
