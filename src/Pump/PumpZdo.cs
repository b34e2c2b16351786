/*
 * Names the ZDO keys and RPCs that carry the pump's state between players, adds a liveness check,
 * and hooks three game methods to keep a pumping player in place. Each patch asks
 * PumpController.For whether this player is at a pump, and does nothing when it gets null.
 * Stopping the attach first goes through the pump's AllowAttachStop. The detach is reported
 * afterwards, and only once the player really is no longer attached. Damage is passed on to the
 * pump. The animator's own IK is skipped for a player whose hands PumpHandIK has pinned.
 */
using System.Reflection;
using DrainTarPit.Core;
using HarmonyLib;
using KydlCore.Common;
using UnityEngine;

namespace DrainTarPit.Pump
{
    /// <summary>ZDO keys and RPC names for the pump.</summary>
    internal static class PumpZdo
    {
        public const string Strokes = "DTP_strokes";       // int - total pump pulls so far
        public const string SplashSeq = "DTP_splashSeq";    // int - bumps every stroke; clients splash on change
        public const string SplashVol = "DTP_splashVol";    // float - how much this latest stroke moved
        public const string Nozzle = "DTP_nozzle";          // Vector3 - point right behind the nozzle, 0,0,0 = not set
        public const string NozzleDir = "DTP_nozzleDir";    // Vector3 - where the nozzle points
        public const string User = "DTP_user";               // long - player id pumping right now (0 = free)
        public const string UserName = "DTP_userName";       // string - that player's display name
        public const string Phase = "DTP_phase";             // int - handle phase
        public const string PhaseSeq = "DTP_phaseSeq";       // int - bumps every phase change
        public const string Active = "DTP_active";           // bool - true while the pump is switched on
        public const string Pumping = "DTP_pumping";         // bool - true while a continuous cycle runs
        public const string PumpSeq = "DTP_pumpSeq";         // int - bumps on each stroke of the mounted user
        public const string Liquid = "DTP_pumpLiquid";       // int - PumpLiquid being pumped
        public const string RpcMount = "DTP_Mount";           // ask the server "can I work the pump?"
        public const string RpcMountReply = "DTP_MountReply";// server -> requester: reply to the mount request

        /// <summary>True while the player is around and not dead.</summary>
        public static bool IsAlive(long playerId)
        {
            if (RuleLog.IsOn()) ModLog.Every("PumpZdo.IsAlive", 2.0, $"PumpZdo.IsAlive(playerId={playerId})");
            // Looks the player up by id among the players the game knows here; an id with no
            // player object counts as not alive, the same as a dead player.
            var p = Player.GetPlayer(playerId);
            bool r = p != null && !p.IsDead();
            if (RuleLog.IsOn()) ModLog.Every("PumpZdo.IsAlive:20", 2.0, $"PumpZdo.IsAlive: returns {r} (line 20)");
            return r;
        }
    }

    /// <summary>Let go of the pump when the attach stops.</summary>
    [HarmonyPatch(typeof(Player), "AttachStop")]
    internal static class Patch_PlayerAttachStop
    {
        // A player at a pump only stops the attach when the pump allows it; everybody else is left alone.
        private static bool Prefix(Player __instance)
        {
            if (RuleLog.IsOn()) ModLog.Every("Patch_PlayerAttachStop.Prefix", 2.0, $"Patch_PlayerAttachStop.Prefix(__instance={__instance})");
            var c = PumpController.For(__instance);
            // Returning false makes Harmony skip the game's AttachStop, so the player stays on the
            // pump; a player not at a pump always gets true, and the game runs as usual.
            bool r = c == null || c.AllowAttachStop();
            if (RuleLog.IsOn()) ModLog.Every("Patch_PlayerAttachStop.Prefix:21", 2.0, $"Patch_PlayerAttachStop.Prefix: returns {r} (line 21)");
            return r;
        }

        /// <summary>
        /// Harmony runs this even when the prefix returned false; the player is then still
        /// attached, so OnDetached fires only after a detach that really happened.
        /// </summary>
        private static void Postfix(Player __instance)
        {
            if (RuleLog.IsOn()) ModLog.Every("Patch_PlayerAttachStop.Postfix", 2.0, $"Patch_PlayerAttachStop.Postfix(__instance={__instance})");
            // also covers the path where the game stops the attach without the prefix seeing it
            var c = PumpController.For(__instance);
            if (c != null && !__instance.IsAttached()) c.OnDetached();
        }
    }

    [HarmonyPatch(typeof(Player), "OnDamaged")]
    internal static class Patch_PumpUserDamaged
    {
        private static void Postfix(Player __instance)
        {
            if (RuleLog.IsOn()) ModLog.Every("Patch_PumpUserDamaged.Postfix", 2.0, $"Patch_PumpUserDamaged.Postfix(__instance={__instance})");
            // Runs after the game's own damage handling for every damaged player; only a player at
            // a pump reaches OnUserDamaged.
            var c = PumpController.For(__instance);
            if (c != null) c.OnUserDamaged();
        }
    }

    /// <summary>
    /// While somebody works the pump the game's animator IK would fight the hand pin over the chest,
    /// spine and shoulders. The animator IK is skipped, and only for a player who is pinned;
    /// no pin, nothing changes.
    /// </summary>
    [HarmonyPatch]
    internal static class Patch_NoLookIkOnPump
    {
        /// <summary>
        /// The character field is private, so it is read by reflection; it is looked up once.
        /// </summary>
        private static readonly FieldInfo FChar = AccessTools.Field(typeof(CharacterAnimEvent), "m_character");

        private static bool Prepare()
        {
            // Harmony calls Prepare before patching; if the field or OnAnimatorIK is missing, this
            // returns false and the patch is left out rather than failing.
            return FChar != null && AccessTools.Method(typeof(CharacterAnimEvent), "OnAnimatorIK") != null;
        }

        private static System.Reflection.MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(CharacterAnimEvent), "OnAnimatorIK");
        }

        private static bool Prefix(CharacterAnimEvent __instance)
        {
            if (RuleLog.IsOn()) ModLog.Every("Patch_NoLookIkOnPump.Prefix", 2.0, $"Patch_NoLookIkOnPump.Prefix(__instance={__instance})");
            // With nobody pinned, the game's IK runs as normal without the reflective field read.
            if (PumpHandIK.Pinned.Count == 0)
            {
                if (RuleLog.IsOn()) ModLog.Every("Patch_NoLookIkOnPump.Prefix:58", 2.0, $"Patch_NoLookIkOnPump.Prefix: returns true (line 58) - inputs (__instance={__instance})");
                return true;
            }
            // A character that is not a Player becomes null through the as cast; returning false
            // skips the game's OnAnimatorIK, which happens only when IsPinned says yes.
            bool r = !PumpHandIK.IsPinned(FChar.GetValue(__instance) as Player);
            if (RuleLog.IsOn()) ModLog.Every("Patch_NoLookIkOnPump.Prefix:60", 2.0, $"Patch_NoLookIkOnPump.Prefix: returns {r} (line 60)");
            return r;
        }
    }
}
