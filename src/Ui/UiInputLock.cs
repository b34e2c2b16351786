using System.Collections.Generic;
using HarmonyLib;
using KydlCore.Common;
using UnityEngine;

// Drain Tar Pit UI input lock.
//
// While one of the tar-pit menus is open the game must not react to the
// player's input (walking around, scroll-wheel zoom). But only while OUR menu
// is open -- the instant it closes, normal game input must resume.
//
// Implementation: Harmony postfixes on two game methods whose results the
// input consumers poll:
//   * ZInput.GetMouseScrollWheel  -> returns 0 while a UI holds the lock.
//   * TextInput.IsVisible         -> returns true while a UI holds the lock,
//                                    so the game treats input as taken.
//
// Holding the lock also frees the mouse cursor and makes it visible.
//
// The lock is re-entrant via tokens: Hold(token)/Release(token), so two menus
// can never release each other's lock.

namespace DrainTarPit.Ui
{
    /// <summary>
    /// Game-input freeze used by the mod's menus. See the file header above.
    /// </summary>
    internal static class UiInputLock
    {
        private static Harmony _harmony;
        private static readonly HashSet<string> Holders = new HashSet<string>();
        private static int _patched;

        internal static int Count => Holders.Count;

        internal static void Install()
        {
            try
            {
                _harmony = new Harmony("com.example.DrainTarPit.uilock");

                var visibleMi = AccessTools.Method(typeof(TextInput), nameof(TextInput.IsVisible));
                if (visibleMi != null)
                {
                    _harmony.Patch(visibleMi,
                        postfix: new HarmonyMethod(typeof(UiInputLock), nameof(VisiblePostfix)));
                    _patched++;
                }
                else ModLog.Warn("UiInputLock: TextInput.IsVisible not found - the player can still move while a DrainTarPit menu is open");

                // Patch every scroll-wheel overload; all must return 0.
                foreach (var m in AccessTools.GetDeclaredMethods(typeof(ZInput)))
                {
                    if (m.Name != nameof(ZInput.GetMouseScrollWheel) || m.ReturnType != typeof(float))
                        continue;
                    if (m.IsGenericMethod)
                        continue;
                    _harmony.Patch(m,
                        postfix: new HarmonyMethod(typeof(UiInputLock), nameof(ScrollPostfix)));
                    _patched++;
                }

                ModLog.Verbose($"UiInputLock: {_patched} game method(s) patched (TextInput.IsVisible + ZInput.GetMouseScrollWheel)");
            }
            catch (HarmonyException ex) { ModLog.Warn($"UiInputLock: patching failed: {ex.Message}"); }
            catch (System.Exception ex) { ModLog.Warn($"UiInputLock: install failed: {ex.Message}"); }
        }

        /// <summary>
        /// Freeze input (and hold the cursor free) on behalf of a named holder.
        /// A holder can stop holding at any time with <see cref="Release"/>;
        /// holders accumulate as independent tokens.
        /// </summary>
        internal static int Hold(string who)
        {
            Holders.Add(who);
            // Keep the cursor free and visible for the menu.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            ModLog.Verbose($"UiInputLock: held by '{who}' ({Holders.Count} holder(s))");
            return Holders.Count;
        }

        internal static int Release(string who)
        {
            int before = Holders.Count;
            Holders.Remove(who);
            if (before != Holders.Count)
                ModLog.Verbose($"UiInputLock: released by '{who}' ({Holders.Count} holder(s) left)");
            return Holders.Count;
        }

        private static void VisiblePostfix(ref bool __result)
        {
            if (Holders.Count > 0) __result = true;
        }

        private static void ScrollPostfix(ref float __result)
        {
            if (Holders.Count > 0) __result = 0f;
        }
    }
}
