/*
 * Stand-in for KydlCore's icon renderer (KydlCore.Common.KyIcons / KyIconRequest), from its
 * caller PieceSetup. There is no renderer here: Render plainly returns a blank (transparent)
 * sprite of the requested size, named after the prefab; the view settings are only kept on the
 * request.
 */
using UnityEngine;

namespace KydlCore.Common
{
    public sealed class KyIconRequest
    {
        public KyIconRequest(GameObject prefab)
        {
            Prefab = prefab;
        }

        public GameObject Prefab { get; }
        public int Width { get; set; } = 64;
        public int Height { get; set; } = 64;
        public Quaternion Rotation { get; set; } = Quaternion.identity;
        public float DistanceMultiplier { get; set; } = 1f;

        public override string ToString() =>
            "KyIconRequest(" + (Prefab != null ? Prefab.name : "null") + ", " + Width + "x" + Height + ")";
    }

    public static class KyIcons
    {
        public static Sprite Render(KyIconRequest req)
        {
            if (req == null || req.Prefab == null || req.Width <= 0 || req.Height <= 0) return null;
            Texture2D tex = new Texture2D(req.Width, req.Height, TextureFormat.RGBA32, false);
            Color32[] pixels = new Color32[req.Width * req.Height];
            tex.SetPixels32(pixels);
            tex.Apply();
            Sprite sprite = Sprite.Create(tex, new Rect(0f, 0f, req.Width, req.Height), new Vector2(0.5f, 0.5f));
            sprite.name = req.Prefab.name + "_icon";
            return sprite;
        }
    }
}
