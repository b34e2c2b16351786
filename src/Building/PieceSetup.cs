/*
 * Turns a bare bundle prefab into a network-persistent, rotatable build piece. It adds ZNetView,
 * Piece and DtpPiece, swaps mesh colliders for primitives, attaches wear with vanilla effects,
 * lifts snappoints to the root and moves everything into the piece layer. Prepare must run before
 * the prefab is spawned, since DtpPiece only finds snappoints that are direct children. For icons,
 * a flat placeholder is made at registration and later a 128x128 view is rendered with a camera
 * angle chosen per kind; Headless lets callers skip rendering where no graphics device exists.
 */
using System.Collections.Generic;
using DrainTarPit.Core;
using DrainTarPit.Drain;
using DrainTarPit.Pump;
using KydlCore.Common;
using UnityEngine;

namespace DrainTarPit.Building
{
    /// <summary>
    /// Finishes a prefab into a proper build piece: ZNetView, Piece,
    /// snappoints as direct children, the vanilla piece layer, wear and
    /// effects. Also holds the icon rendering shared by every piece.
    /// </summary>
    internal static class PieceSetup
    {
        /// <summary>
        /// Adds what a drain piece needs to build and be found again.
        /// </summary>
        public static void Prepare(GameObject prefab)
        {
            var nv = prefab.GetComponent<ZNetView>();
            if (nv == null) { nv = prefab.AddComponent<ZNetView>(); }
            // A persistent ZNetView keeps the piece's ZDO saved with the world, and the liquid
            // lock and hose look are stored in that ZDO.
            nv.m_persistent = true;

            if (prefab.GetComponent<Piece>() == null) { prefab.AddComponent<Piece>(); }
            // Rotation is enabled whether the Piece was already there or was just added.
            prefab.GetComponent<Piece>().m_canRotate = true;

            // The piece behaviour itself: tells the pump, strainer, nozzle,
            // hose and elbow apart and keeps the live network registry.
            if (prefab.GetComponent<DtpPiece>() == null) { prefab.AddComponent<DtpPiece>(); }

            // Colliders and wear are set up before the layer pass below, so the new colliders also
            // end up in the piece layer.
            ReplaceMeshColliders(prefab);
            AddWear(prefab);

            // Snappoints have to be direct children of the root GameObject.
            List<Transform> snaps = new List<Transform>();
            // The search covers every depth, including inactive objects, and leaves out the root
            // itself.
            foreach (Transform t in prefab.GetComponentsInChildren<Transform>(true))
            {
                if (t != prefab.transform && t.name.StartsWith("snappoint"))
                {
                    snaps.Add(t);
                }
            }
            foreach (Transform t in snaps)
            {
                // Passing true keeps each snappoint's world pose when it moves to the root.
                t.SetParent(prefab.transform, true);
            }

            // Everything into the vanilla "piece" layer, which the build
            // raycast masks on.
            int pieceLayer = LayerMask.NameToLayer("piece");
            // This walk runs after the reparenting, so it reaches the moved snappoints and the
            // added colliders, and it tags each snappoint.
            foreach (Transform t in prefab.GetComponentsInChildren<Transform>(true))
            {
                t.gameObject.layer = pieceLayer;
                if (t.name.StartsWith("snappoint"))
                {
                    t.tag = "snappoint";
                }
            }

            if (ModSettings.DebugLog.Value) ModLog.Info("Prepared " + prefab.name + ": " + snaps.Count + " snappoints, "
                + prefab.GetComponentsInChildren<Renderer>(true).Length + " renderers, "
                + prefab.GetComponentsInChildren<Collider>(true).Length + " colliders");
        }

        /// <summary>
        /// Hit and destroyed FX for the piece, taken from vanilla effect
        /// prefabs so there is nothing custom to ship. Any effect missing
        /// from this game version is skipped.
        /// </summary>
        private static void AddWear(GameObject prefab)
        {
            if (RuleLog.IsOn()) ModLog.Verbose("PieceSetup.AddWear(prefab=" + prefab + ")");
            // An existing WearNTear is kept as it is, and none of the settings below are applied.
            if (prefab.GetComponent<WearNTear>() != null) { if (RuleLog.IsOn()) ModLog.Verbose("PieceSetup.AddWear: returns (line 55) - inputs (prefab=" + prefab + ")"); return; }

            var wnt = prefab.AddComponent<WearNTear>();
            // The pump gets double health: with PieceHealth at 400, the pump has 800 and every
            // other piece 400.
            wnt.m_health = ModSettings.PieceHealth.Value * (prefab.name.Contains("Pump") ? 2f : 1f);
            wnt.m_materialType = WearNTear.MaterialType.Wood;
            wnt.m_supports = true;
            wnt.m_noSupportWear = false;
            wnt.m_noRoofWear = false;
            wnt.m_burnable = false;
            wnt.m_autoCreateFragments = false;
            wnt.m_hitEffect = Fx("vfx_SawDust", "sfx_wood_hit");
            wnt.m_destroyedEffect = Fx("vfx_SawDust", "sfx_wood_break");

            var piece = prefab.GetComponent<Piece>();
            if (piece != null)
            {
                piece.m_placeEffect = Fx("sfx_build_hammer_wood");
            }
        }

        /// <summary>EffectList built from whichever vanilla prefab names exist.</summary>
        private static EffectList Fx(params string[] names)
        {
            // Names with no vanilla prefab are dropped, so the effect array can be shorter than
            // the names given, or empty.
            List<EffectList.EffectData> list = new List<EffectList.EffectData>();
            foreach (string n in names)
            {
                GameObject p = KyPrefabs.Get(n);
                if (p != null)
                {
                    list.Add(new EffectList.EffectData { m_prefab = p });
                }
                else
                {
                    ModLog.Verbose("Vanilla effect prefab '" + n + "' not found - skipped.");
                }
            }
            EffectList res = new EffectList { m_effectPrefabs = list.ToArray() };
            if (RuleLog.IsOn()) ModLog.Verbose("PieceSetup.Fx: returns " + res + " (line 77)");
            return res;
        }

        /// <summary>
        /// True on a headless server build (no graphics device).
        /// </summary>
        public static bool Headless
        {
            get { return SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null; }
        }

        /// <summary>
        /// Swaps every MeshCollider for a matching primitive collider: a box
        /// for the elbow, a capsule along Z for everything else.
        /// </summary>
        private static void ReplaceMeshColliders(GameObject prefab)
        {
            MeshCollider[] mcs = prefab.GetComponentsInChildren<MeshCollider>(true);
            foreach (MeshCollider mc in mcs)
            {
                GameObject go = mc.gameObject;
                Mesh mesh = mc.sharedMesh;
                // A collider without a mesh has no bounds to copy, so it is only disabled and left
                // in place.
                if (mesh == null) { mc.enabled = false; continue; }

                // The bounds are in the mesh's local space, the same space as a collider on that
                // GameObject.
                Bounds b = mesh.bounds;
                if (prefab.name.Contains("Elbow"))
                {
                    BoxCollider box = go.AddComponent<BoxCollider>();
                    box.center = b.center;
                    box.size = b.size;
                }
                else
                {
                    CapsuleCollider cap = go.AddComponent<CapsuleCollider>();
                    // Direction 2 is Unity's Z axis. Example: bounds of size (0.2, 0.3, 1.0) give
                    // a radius of 0.15 and a height of 1.0.
                    cap.direction = 2;
                    cap.center = b.center;
                    cap.radius = Mathf.Max(b.extents.x, b.extents.y);
                    cap.height = b.size.z;
                }

                try
                {
                    // The second argument allows the destroy on a prefab asset loaded from the
                    // bundle; if it throws, the mesh collider is disabled instead, leaving the
                    // added primitive to collide.
                    Object.DestroyImmediate(mc, true);
                }
                catch (System.Exception ex)
                {
                    mc.enabled = false;
                    ModLog.Verbose("PieceSetup: " + ex.GetType().FullName + ": " + ex.Message + " while destroying a MeshCollider on " + prefab.name + " - disabled it instead");
                }
                ModLog.Verbose("Replaced MeshCollider on " + prefab.name + " with a primitive collider.");
            }
        }

        /// <summary>
        /// Tilts the icon camera for the hose pieces; the pump and unknown
        /// pieces keep the default view.
        /// </summary>
        private static void ApplyIconView(GameObject prefab, KyIconRequest req)
        {
            DtpKind kind = DtpPiece.KindOf(prefab.name);
            // The strainer and nozzle take the straight-piece view; the pump and unknown names
            // keep the request's default view.
            if (kind == DtpKind.Pump || kind == DtpKind.Other) { if (RuleLog.IsOn()) ModLog.Verbose("PieceSetup.ApplyIconView: returns (line 122) - inputs (prefab=" + prefab + ", req=" + req + ")"); return; }

            // 20° down / 90° yaw for straight pieces, 45° down for the elbow,
            // no centre shift.
            req.Rotation = kind == DtpKind.Elbow ? Quaternion.Euler(45f, 0f, 0f) : Quaternion.Euler(20f, 90f, 0f);
            req.DistanceMultiplier = 1f;
            ModLog.Verbose("Icon view " + prefab.name + ": fills its own icon box");
        }

        /// <summary>Flat earth square, used until the real icon is rendered.</summary>
        public static Sprite Placeholder()
        {
            if (RuleLog.IsOn()) ModLog.Verbose("PieceSetup.Placeholder: creating the 64x64 placeholder icon (headless=" + Headless + ")");
            // A new texture and sprite are made on every call, one per registered piece.
            Texture2D tex = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            Color32[] pixels = new Color32[64 * 64];
            for (int i = 0; i < pixels.Length; i++)
            {
                pixels[i] = new Color32(70, 55, 40, 255);
            }
            tex.SetPixels32(pixels);
            tex.Apply();
            Sprite res = Sprite.Create(tex, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f));
            if (RuleLog.IsOn()) ModLog.Verbose("PieceSetup.Placeholder: returns " + res + " (line 138)");
            return res;
        }

        /// <summary>
        /// Renders a 128x128 icon of the piece. Needs a running game with a
        /// GPU; returns null when the render fails.
        /// </summary>
        public static Sprite RenderIcon(GameObject prefab)
        {
            try
            {
                KyIconRequest req = new KyIconRequest(prefab) { Width = 128, Height = 128 };
                // The view is set on the request before rendering; a null result is passed back,
                // and RefreshIcons then keeps the placeholder.
                ApplyIconView(prefab, req);

                Sprite icon = KyIcons.Render(req);
                if (icon == null)
                {
                    ModLog.Warn("Icon render returned null for " + prefab.name);
                }
                return icon;
            }
            catch (System.Exception ex)
            {
                ModLog.Warn("Icon render failed for " + prefab.name + ": " + ex.Message);
                return null;
            }
        }
    }
}
