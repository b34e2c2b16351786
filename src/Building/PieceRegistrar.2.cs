using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using DrainTarPit.Pump;
using DrainTarPit.Visuals;
using HarmonyLib;
using KydlCore.Common;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace DrainTarPit.Building {
  /// Loads the 6 prefabs from the AssetBundle, builds them in code and registers them with Jotunn. One task per class.
  internal static class PieceRegistrar {
    internal const int ExpectedPieces = 6;                  // the 6 DTP prefabs
    internal static readonly List<string> Registered = new List<string>();

    /// Runs when vanilla prefabs exist (Piece.Awake needs m_allPieceTables). Never throws: errors are logged one by one.
    public static void RegisterAll() {
      PrefabManager.OnVanillaPrefabsAvailable -= RegisterAll;
      try {
        Register("assets/prefabs/dtp_pump_manual.prefab", "dtp_piece_pump", true, new[] {
          Req("Wood", 10), Req("Iron", 5), Req("LeatherScraps", 4), Req("Resin", 5) });   // Hydraulic Manual Pump
        Register("assets/prefabs/dtp_hose_intakestrainer.prefab", "dtp_piece_strainer", false, new[] {
          Req("Iron", 2), Req("LeatherScraps", 2), Req("Tar", 2) });                      // Hose Intake Strainer
        Register("assets/prefabs/dtp_hose_outletnozzle.prefab", "dtp_piece_nozzle", false, new[] {
          Req("Iron", 2), Req("LeatherScraps", 1), Req("Tar", 2) });                      // Hose Outlet Nozzle
        Register("assets/prefabs/dtp_hose_straight_1m.prefab", "dtp_piece_hose1", false, new[] {
          Req("LeatherScraps", 1), Req("Tar", 1) });                                      // Hose, Straight (1m)
        Register("assets/prefabs/dtp_hose_straight_2m.prefab", "dtp_piece_hose2", false, new[] {
          Req("LeatherScraps", 2), Req("Tar", 2) });                                      // Hose, Straight (2m)
        Register("assets/prefabs/dtp_hose_elbow90.prefab", "dtp_piece_elbow", false, new[] {
          Req("LeatherScraps", 2), Req("Tar", 2) });                                      // Hose, Elbow (90°)
      } catch (System.Exception e) {
        ModLog.Error("RegisterAll failed: " + e);
      }
      ModLog.Check("PieceRegistrar: pieces registered", Registered.Count, ExpectedPieces);
      if (!PieceSetup.Headless) Plugin.Instance.RunCoroutine(RefreshIcons());
    }
    private static readonly List<GameObject> IconPrefabs = new List<GameObject>();

    // Renders each registered piece's icon once the world and the local player exist. Never throws.
    private static IEnumerator RefreshIcons() {
      while (ZNetScene.instance == null || Player.m_localPlayer == null) yield return null;
      yield return new WaitForSeconds(3f);               // character-creation rig has to be gone before viewer render
      foreach (GameObject prefab in IconPrefabs) {
        Sprite icon = PieceSetup.RenderIcon(prefab);     // the model paints itself into its own icon box
        Piece pieceComp = prefab.GetComponent<Piece>();
        if (icon != null && pieceComp != null) pieceComp.m_icon = icon;
        yield return null;
      }
      ModLog.Info("Icons refreshed.");
    }

    private static RequirementConfig Req(string item, int amount) {
      return new RequirementConfig(item, amount, 0, true);
    }

    private static void Register(string assetPath, string key, bool isPump, RequirementConfig[] reqs) {
      try {
        GameObject prefab = Plugin.Bundle.LoadAsset<GameObject>(assetPath);
        if (prefab == null) { ModLog.Error("Missing in bundle: " + assetPath); return; }
        MaterialFixer.Apply(prefab);
        MaterialFixer.MakeHosesClear(prefab);
        PieceSetup.Prepare(prefab);
        if (isPump && prefab.GetComponent<PumpController>() == null) prefab.AddComponent<PumpController>();
        Piece pieceComp = prefab.GetComponent<Piece>();
        if (pieceComp.m_icon == null) pieceComp.m_icon = PieceSetup.Placeholder();
        IconPrefabs.Add(prefab);

        PieceConfig config = new PieceConfig {
          Name = Loc.Token(key), Description = Loc.Token(key + "_desc") + PieceTilt.HelpText(),
          PieceTable = PieceTables.Hammer,
          // custom hammer category derived from prefab name
          Category = KyCategory.For(prefab.name), Requirements = reqs };
        PieceManager.Instance.AddPiece(new CustomPiece(prefab, true, config));
        Registered.Add(prefab.name);
        ModLog.Info("Registered piece " + prefab.name + " (" + Registered.Count + " of " + ExpectedPieces + ")");
      } catch (System.Exception e) {
        ModLog.Error("Failed to register '" + assetPath + "': " + e);
      }
    }

  }

  /// Holding the tilt key while placing a DTP piece lets it be tilted: the mouse wheel pitches it by the tilt step, or -
  /// with the roll key also held - rolls it. Implemented by replacing the yaw-only rotation Player.UpdatePlacementGhost
  /// applies to the ghost, and by undoing the vanilla wheel rotation while those keys are down; nothing else changes.
  internal static class PieceTilt {
    private static readonly System.Reflection.FieldInfo GhostField = AccessTools.Field(typeof(Player), "m_placementGhost");
    private static readonly System.Reflection.FieldInfo PlaceRotField = AccessTools.Field(typeof(Player), "m_placeRotation");

    public static float Pitch;                // accumulated tilt steps, in degrees
    public static float Roll;                 // side tilt for the roll key, in degrees
    public static bool GhostIsDtp;
    private static GameObject _lastGhost;

    public static bool IsDtpGhost(Player p) {
      GameObject ghost = GhostField.GetValue(p) as GameObject;
      return ghost != null && ghost.name.StartsWith("DTP_");
    }

    public static int GetPlaceRotation(Player p) {
      return (int)PlaceRotField.GetValue(p);
    }

    /// Used by the Patch_UpdatePlacementGhost transpiler in place of Quaternion.Euler for the yaw call.
    public static Quaternion Euler(float x, float y, float z) {
      return GhostIsDtp ? Quaternion.Euler(x + Pitch, y, z + Roll) : Quaternion.Euler(x, y, z);
    }

    /// Called right after Player.UpdatePlacement: catches the tilt key + wheel case and turns it into a pitch
    /// or a side tilt (with the roll key), resetting with the reset key.
    public static void HandleInput(Player p, bool takeInput, int rotationBefore) {
      BepInEx.IInputSystem input = BepInEx.UnityInput.Current;
      if (!takeInput || !ModSettings.BuildingOn || !IsDtpGhost(p)) {
        if (input.GetKeyDown(ModSettings.TiltResetKey.Value) || input.GetKeyDown(ModSettings.RollKey.Value))
          ModLog.Verbose("PieceTilt: " + ModSettings.TiltResetKey.Value + " / " + ModSettings.RollKey.Value + " pressed, ignored (no DTP piece is being placed)");
        return;
      }
      if (input.GetKeyDown(ModSettings.TiltResetKey.Value)) { Pitch = 0; Roll = 0; Show(p); return; }
      if (!input.GetKey(ModSettings.TiltKey.Value)) return;          // tilt key not held: the step stays a turn
      int rotation = GetPlaceRotation(p);
      if (rotation == rotationBefore) return;                        // the wheel did not move the rotation this frame
      PlaceRotField.SetValue(p, rotationBefore);                     // undo the vanilla turn, the diff is used for the tilt
      int sign = rotation > rotationBefore ? 1 : -1;
      float step = ModSettings.TiltStep.Value;
      if (input.GetKey(ModSettings.RollKey.Value)) Roll = Mathf.Repeat(Roll + sign * step, 360f);
      else Pitch = Mathf.Repeat(Pitch + sign * step, 360f);
      Show(p);
    }

    private static void Show(Player p) {
      p.Message(MessageHud.MessageType.TopLeft, Loc.T("dtp_tilt_hud",
        Mathf.RoundToInt(Pitch).ToString(), Mathf.RoundToInt(Roll).ToString()));
    }

    /// Resets the tilt whenever the ghost object changes.
    public static void TrackGhost(Player p) {
      GameObject ghost = GhostField.GetValue(p) as GameObject;
      if (ghost == _lastGhost) return;
      _lastGhost = ghost;
      Pitch = 0; Roll = 0;
    }

    /// Second description line naming the tilt controls, appended to the description of every DTP piece.
    public static string HelpText() {
      return "\n\n" + Loc.Token("dtp_tilt_help");
    }
  }

  /// Teaches the local player each DTP piece once the material it needs is known.
  internal static class PieceUnlock {
    private static float _next;

    internal static bool IsOurs(string prefabName) {
      return PieceUnlockRules.IsOurs(PieceRegistrar.Registered, prefabName);
    }

    internal static bool Open(Player p, string prefabName) {
      return PieceLearning.KnowsMaterial(p, PieceUnlockRules.Needs(PieceUnlockRules.Clean(prefabName)));
    }

    /// Checks at most every 2 seconds; returns how many pieces were learned.
    internal static int Tick() {
      if (Time.time < _next) return 0;
      _next = Time.time + 2f;
      Player p = Player.m_localPlayer;
      if (p == null || !ModSettings.On) return 0;
      return LearnOpenPieces(p);
    }

    internal static int LearnOpenPieces(Player p) {
      int learned = 0;
      foreach (string pieceName in PieceRegistrar.Registered) {
        if (Open(p, pieceName) && PieceLearning.Learn(p, pieceName)) {
          learned++;
          ModLog.Info("PieceUnlock: " + pieceName + " learned (" + PieceUnlockRules.Needs(pieceName) + " has been collected)");
        }
      }
      return learned;
    }
  }

  /// Routes the ghost's yaw rotation through PieceTilt so DTP pieces can be tilted.
  [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
  internal static class Patch_UpdatePlacementGhost {
    /// Classifies the ghost first: TrackGhost may reset the tilt when the ghost object changes (re-enabled after a
    /// deactivation), so it has to run before the transpiled yaw call reads Pitch and Roll.
    private static void Prefix(Player __instance) {
      PieceTilt.TrackGhost(__instance);
      PieceTilt.GhostIsDtp = PieceTilt.IsDtpGhost(__instance);
    }

    /// Replaces the Quaternion.Euler yaw call (found shortly after a m_placeRotationDegrees field read)
    /// with PieceTilt.Euler, keeping the rest of the method untouched.
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) {
      MethodInfo eulerOrig = AccessTools.Method(typeof(Quaternion), "Euler", new[] { typeof(float), typeof(float), typeof(float) });
      MethodInfo euler = AccessTools.Method(typeof(PieceTilt), nameof(PieceTilt.Euler));
      FieldInfo rotationDegrees = AccessTools.Field(typeof(Player), "m_placeRotationDegrees");
      List<CodeInstruction> list = new List<CodeInstruction>(instructions);
      int replaced = 0;
      for (int i = 0; i < list.Count; i++) {
        MethodInfo callee = list[i].operand as MethodInfo;
        if (list[i].opcode != OpCodes.Call || callee != eulerOrig) continue;
        bool afterRotationRead = false;
        for (int j = System.Math.Max(0, i - 8); j < i; j++)
          if (list[j].opcode == OpCodes.Ldfld && list[j].operand as FieldInfo == rotationDegrees) { afterRotationRead = true; break; }
        if (!afterRotationRead) continue;
        list[i].operand = euler;
        replaced++;
      }
      if (replaced == 0) ModLog.Error("PieceTilt: could not find the yaw Quaternion.Euler call in Player.UpdatePlacementGhost - vertical rotation disabled (game update?).");
      else ModLog.Verbose("PieceTilt: patched " + replaced + " Euler call(s) in UpdatePlacementGhost.");
      return list;
    }
  }

  /// Fires PieceTilt.HandleInput after each UpdatePlacement pass.
  [HarmonyPatch(typeof(Player), "UpdatePlacement")]
  internal static class Patch_UpdatePlacement {
    private static void Prefix(Player __instance, ref int __state) {
      __state = PieceTilt.GetPlaceRotation(__instance);
    }

    private static void Postfix(Player __instance, bool takeInput, int __state) {
      PieceTilt.HandleInput(__instance, takeInput, __state);
    }
  }

  /// Decides whether a DTP piece counts as known in the build menu.
  [HarmonyPatch(typeof(Player), "HaveRequirements", new[] { typeof(Piece), typeof(Player.RequirementMode) })]
  internal static class Player_HaveRequirements_Unlock {
    private static void Postfix(Player __instance, Piece piece, Player.RequirementMode mode, ref bool __result) {
      if (mode != Player.RequirementMode.IsKnown || piece == null) return;
      string pieceName = piece.gameObject.name;
      bool ours = PieceUnlock.IsOurs(pieceName);
      __result = PieceUnlockRules.KnownAnswer(__result, ModSettings.On, ours, ours && PieceUnlock.Open(__instance, pieceName));
    }
  }
}
