/*
 * Stand-in for KydlCore's vanilla-prefab access (KydlCore.Common.KyPrefabs), from its callers:
 * WhenVanillaAvailable defers an action until the game's ZNetScene and ObjectDB exist (at once
 * if they already do, else polled each frame) and runs it once; Get finds a prefab of the
 * network scene by name; Asset<T> finds a named asset of type T among the game's prefabs (the
 * prefabs themselves, their components, and the materials and shaders of their renderers).
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace KydlCore.Common
{
    public static class KyPrefabs
    {
        /// <summary>True once the game's network scene and item database exist.</summary>
        public static bool VanillaAvailable => ZNetScene.instance != null && ObjectDB.instance != null;

        public static void WhenVanillaAvailable(Action action)
        {
            if (action == null) return;
            if (VanillaAvailable)
            {
                Run(action);
                return;
            }
            KyCoreRunner.Poll(() =>
            {
                if (!VanillaAvailable) return false;
                Run(action);
                return true;
            });
        }

        private static void Run(Action action)
        {
            try { action(); }
            catch (Exception e) { ModLog.Error("KyPrefabs: a vanilla-available action failed: " + e); }
        }

        public static GameObject Get(string name)
        {
            if (string.IsNullOrEmpty(name) || ZNetScene.instance == null) return null;
            return ZNetScene.instance.GetPrefab(name);
        }

        public static T Asset<T>(string name) where T : UnityEngine.Object
        {
            if (string.IsNullOrEmpty(name)) return null;
            foreach (GameObject prefab in GamePrefabs())
            {
                T found = FindIn<T>(prefab, name);
                if (found != null) return found;
            }
            return null;
        }

        private static IEnumerable<GameObject> GamePrefabs()
        {
            if (ZNetScene.instance != null && ZNetScene.instance.m_prefabs != null)
                foreach (GameObject p in ZNetScene.instance.m_prefabs)
                    if (p != null) yield return p;
            if (ObjectDB.instance != null && ObjectDB.instance.m_items != null)
                foreach (GameObject p in ObjectDB.instance.m_items)
                    if (p != null) yield return p;
        }

        private static T FindIn<T>(GameObject prefab, string name) where T : UnityEngine.Object
        {
            if (typeof(T) == typeof(GameObject))
                return prefab.name == name ? prefab as T : null;
            if (typeof(Component).IsAssignableFrom(typeof(T)))
            {
                foreach (Component c in prefab.GetComponentsInChildren<Component>(true))
                    if (c is T t && c.name == name) return t;
                return null;
            }
            if (typeof(T) == typeof(Material) || typeof(T) == typeof(Shader))
            {
                foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true))
                {
                    if (r == null || r.sharedMaterials == null) continue;
                    foreach (Material m in r.sharedMaterials)
                    {
                        if (m == null) continue;
                        if (typeof(T) == typeof(Material) && m.name == name) return m as T;
                        if (typeof(T) == typeof(Shader) && m.shader != null && m.shader.name == name) return m.shader as T;
                    }
                }
            }
            return null;
        }
    }
}
