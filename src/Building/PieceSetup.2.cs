using System.Collections.Generic;
using BepInEx.Configuration;
using DrainTarPit.Pump;
using KydlCore.Common;
using Jotunn.Managers;
using UnityEngine;

namespace DrainTarPit.Building {
  /// Common prefab prep: ZNetView + Piece + DtpPiece + WearNTear (wood material) + effects.
  internal static class PieceSetup {
    /// Adds the network view, Piece and DtpPiece, swaps mesh colliders for primitives, adds wear,
    /// moves snappoints under the root and puts everything on the piece layer.
    public static void Prepare(GameObject prefab) {
      ZNetView nv = prefab.GetComponent<ZNetView>();
      if (nv == null) nv = prefab.AddComponent<ZNetView>();
      nv.m_persistent = true;
      if (prefab.GetComponent<Piece>() == null) prefab.AddComponent<Piece>();
      prefab.GetComponent<Piece>().m_canRotate = true;
      if (prefab.GetComponent<DtpPiece>() == null) prefab.AddComponent<DtpPiece>();
      ReplaceMeshColliders(prefab);
      AddWear(prefab);
      List<Transform> snaps = new List<Transform>();
      foreach (Transform t in prefab.GetComponentsInChildren<Transform>(true))
        if (t != prefab.transform && t.name.StartsWith("snappoint")) snaps.Add(t);
      foreach (Transform s in snaps) s.SetParent(prefab.transform, true);
      int layer = LayerMask.NameToLayer("piece");
      foreach (Transform t in prefab.GetComponentsInChildren<Transform>(true)) {
        t.gameObject.layer = layer;
        if (t.name.StartsWith("snappoint")) t.tag = "snappoint";
      }
      if (ModSettings.DebugLog.Value)
        ModLog.Info("Prepared " + prefab.name + ": " + snaps.Count + " snappoints, "
                    + prefab.GetComponentsInChildren<Renderer>(true).Length + " renderers, "
                    + prefab.GetComponentsInChildren<Collider>(true).Length + " colliders");
    }

    /// Wood wear with vanilla hit/break/place effects; the pump gets double health.
    private static void AddWear(GameObject prefab) {
      if (prefab.GetComponent<WearNTear>() != null) return;
      WearNTear wear = prefab.AddComponent<WearNTear>();
      wear.m_health = ModSettings.PieceHealth.Value * (prefab.name.Contains("Pump") ? 2f : 1f);
      wear.m_materialType = WearNTear.MaterialType.Wood;
      wear.m_supports = true;
      wear.m_noSupportWear = false;
      wear.m_noRoofWear = false;
      wear.m_burnable = false;
      wear.m_autoCreateFragments = false;
      wear.m_hitEffect = Fx("vfx_SawDust", "sfx_wood_hit");
      wear.m_destroyedEffect = Fx("vfx_SawDust", "sfx_wood_break");
      Piece piece = prefab.GetComponent<Piece>();
      if (piece != null) piece.m_placeEffect = Fx("sfx_build_hammer_wood");
    }

    /// Builds an effect list from vanilla prefabs; missing ones are skipped.
    private static EffectList Fx(params string[] names) {
      List<EffectList.EffectData> list = new List<EffectList.EffectData>();
      foreach (string fxName in names) {
        GameObject fx = PrefabManager.Cache.GetPrefab<GameObject>(fxName);
        if (fx != null) list.Add(new EffectList.EffectData { m_prefab = fx });
        else ModLog.Verbose("Vanilla effect prefab '" + fxName + "' not found - skipped.");
      }
      return new EffectList { m_effectPrefabs = list.ToArray() };
    }

    /// Headless dedicated server: no GPU, so icon rendering is never done there.
    public static bool Headless {
      get { return SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null; }
    }

    /// MeshColliders (found in the pipe models) are coerced to triggers by the game: the ghost would pass through terrain.
    /// Replaced with primitives (a single capsule / a box for the elbow) and the MeshCollider destroyed.
    private static void ReplaceMeshColliders(GameObject prefab) {
      foreach (MeshCollider old in prefab.GetComponentsInChildren<MeshCollider>(true)) {
        GameObject go = old.gameObject;
        Mesh mesh = old.sharedMesh;
        if (mesh == null) { old.enabled = false; continue; }
        Bounds b = mesh.bounds;
        if (prefab.name.Contains("Elbow")) {
          BoxCollider c = go.AddComponent<BoxCollider>();
          c.center = b.center;
          c.size = b.size;
        } else {
          CapsuleCollider c = go.AddComponent<CapsuleCollider>();
          c.direction = 2;                                 // Z, along the pipe
          c.center = b.center;
          c.radius = Mathf.Max(b.extents.x, b.extents.y);
          c.height = b.size.z;
        }
        try { UnityEngine.Object.DestroyImmediate(old, true); }
        catch { old.enabled = false; }
        ModLog.Verbose("Replaced MeshCollider on " + prefab.name + " with a primitive collider.");
      }
    }

    /// Icon view per piece: elbows are seen at a 45 deg pitch, the other hose pieces side-on;
    /// the pump and unknown pieces keep the default view.
    private static void ApplyIconView(GameObject prefab, RenderManager.RenderRequest req) {
      DtpKind kind = DtpPiece.KindOf(prefab.name);
      if (kind == DtpKind.Pump || kind == DtpKind.Other) return;
      req.Rotation = kind == DtpKind.Elbow ? Quaternion.Euler(45, 0, 0)
                                           : Quaternion.Euler(20, 90, 0);
      req.DistanceMultiplier = 1f;
      ModLog.Verbose("Icon view " + prefab.name + ": fills its own icon box");
    }

    public static Sprite Placeholder() {
      Texture2D t = new Texture2D(64, 64, TextureFormat.RGBA32, false);
      Color32[] px = new Color32[64 * 64];
      for (int i = 0; i < px.Length; i++) px[i] = new Color32(70, 55, 40, 255);
      t.SetPixels32(px);
      t.Apply();
      return Sprite.Create(t, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f));
    }

    /// Renders the model as the piece's icon (128x128, uncached). Returns null on failure.
    public static Sprite RenderIcon(GameObject prefab) {
      try {
        var req = new RenderManager.RenderRequest(prefab) { Width = 128, Height = 128, UseCache = false };
        ApplyIconView(prefab, req);
        Sprite s = RenderManager.Instance.Render(req);
        if (s == null) ModLog.Warn("Icon render returned null for " + prefab.name);
        return s;
      } catch (System.Exception e) { ModLog.Warn("Icon render failed for " + prefab.name + ": " + e.Message); return null; }
    }
  }
}
