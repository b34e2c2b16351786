/*
 * Stand-in for the part of KydlCore that runs every frame: one hidden, never destroyed GameObject
 * whose Update lets the core poll for the game's singletons (KyPrefabs.WhenVanillaAvailable) and
 * hand the registered text to a newly created game Localization (Loc). It is made on first need.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace KydlCore.Common
{
    internal sealed class KyCoreRunner : MonoBehaviour
    {
        private static KyCoreRunner _instance;
        private static readonly List<Func<bool>> Pollers = new List<Func<bool>>();

        /// <summary>Calls `poll` every frame until it returns true.</summary>
        internal static void Poll(Func<bool> poll)
        {
            Pollers.Add(poll);
            if (_instance == null)
            {
                GameObject go = new GameObject("KydlCore");
                UnityEngine.Object.DontDestroyOnLoad(go);
                _instance = go.AddComponent<KyCoreRunner>();
            }
        }

        private void Update()
        {
            for (int i = Pollers.Count - 1; i >= 0; i--)
            {
                bool done;
                try { done = Pollers[i](); }
                catch (Exception e)
                {
                    ModLog.Error("KydlCore: " + e);
                    done = true;
                }
                if (done) Pollers.RemoveAt(i);
            }
        }

        private void OnDestroy()
        {
            if (_instance == this) _instance = null;
        }
    }
}
