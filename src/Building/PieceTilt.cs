/*
 * Lets the player pitch and roll a mod piece's placement ghost by borrowing the game's turn step.
 * Around each placement update, Patch_UpdatePlacement saves m_placeRotation, and HandleInput
 * compares it with the value afterwards. If the tilt button is held and the rotation changed,
 * HandleInput writes the old rotation back and adds plus or minus TiltStep to Pitch or Roll. The
 * ghost-update prefix calls TrackGhost, which zeroes the tilt whenever the ghost object changes,
 * and sets GhostIsDtp. The retargeted yaw Euler call then goes through Euler, which adds Pitch and
 * Roll only while GhostIsDtp is true. Pitch, Roll, GhostIsDtp and _lastGhost are static state
 * shared by all these callers.
 */
using BepInEx;
using HarmonyLib;
using System.Reflection;
using System.Reflection.Emit;
using DrainTarPit.Core;
using KydlCore.Common;
using UnityEngine;

namespace DrainTarPit.Building
{
    /// DrainTarPit's pieces get a vertical tilt while they are placed. Hold <TiltKey> (or its gamepad
    /// button) on a DTP piece's placement ghost and each turn step pitches the piece by <TiltStep>
    /// instead of turning it. With <RollKey> (or its gamepad button) also held, it rolls instead.
    /// Pitch and roll are added to the yaw Euler of the placement (see Patch_UpdatePlacementGhost).
    internal static class PieceTilt
    {
        /// <summary>
        /// Degrees kept in [0, 360) by Mathf.Repeat in HandleInput and zeroed by the reset key and
        /// by TrackGhost; Euler adds Pitch to x and Roll to z.
        /// </summary>
        public static float Pitch;
        public static float Roll;

        /// True while the building ghost is a DrainTarPit piece. It is updated by the
        /// UpdatePlacementGhost prefix and read by the yaw-Euler patch, so the tilt never reaches
        /// vanilla pieces.
        public static bool GhostIsDtp;

        /// <summary>
        /// Private game fields reached by reflection, resolved once when the class is initialised.
        /// </summary>
        private static readonly FieldInfo GhostField = AccessTools.Field(typeof(Player), "m_placementGhost");
        private static readonly FieldInfo PlaceRotField = AccessTools.Field(typeof(Player), "m_placeRotation");
        /// <summary>
        /// The ghost TrackGhost saw last; comparing against it is how a new ghost is detected.
        /// </summary>
        private static GameObject _lastGhost;

        /// Whether the current placement ghost is one of our pieces (its name starts with "DTP_").
        public static bool IsDtpGhost(Player p)
        {
            if (RuleLog.IsOn()) ModLog.Verbose($"PieceTilt.IsDtpGhost(p={p})");
            var ghost = GhostField.GetValue(p) as GameObject;
            // Unity's overloaded != treats a destroyed ghost as null, so it is never reported as
            // ours.
            var result = ghost != null && ghost.name.StartsWith("DTP_");
            if (RuleLog.IsOn()) ModLog.Verbose($"PieceTilt.IsDtpGhost: returns {result} (line 38)");
            return result;
        }

        /// <summary>
        /// The cast assumes the field holds an int; HandleInput compares two such readings to see
        /// whether a turn step happened.
        /// </summary>
        public static int GetPlaceRotation(Player p) => (int)PlaceRotField.GetValue(p);

        /// Yaw plus our pitch and roll.
        public static Quaternion Euler(float x, float y, float z)
        {
            if (RuleLog.IsOn()) ModLog.Every("PieceTilt.Euler", 2.0, $"PieceTilt.Euler(x={x}, y={y}, z={z})");
            if (!GhostIsDtp)
            {
                var plain = Quaternion.Euler(x, y, z);
                if (RuleLog.IsOn()) ModLog.Every("PieceTilt.Euler:47", 2.0, $"PieceTilt.Euler: returns {plain} (line 47)");
                return plain;
            }
            // If the game passes (0, 90, 0) with Pitch 15 and Roll 30, the result is
            // Quaternion.Euler(15, 90, 30), so the heading is kept and the tilt is layered on.
            var tilted = Quaternion.Euler(x + Pitch, y, z + Roll);
            if (RuleLog.IsOn()) ModLog.Every("PieceTilt.Euler:48", 2.0, $"PieceTilt.Euler: returns {tilted} (line 48)");
            return tilted;
        }

        /// Postfix: adjust the tilt from <TiltKey>/<TiltResetKey> or their gamepad buttons
        /// (<ModSettings.TiltPad>/<ModSettings.TiltResetPad>) and set the placement rotation back, so
        /// a turn step taken while tilting does not change the heading.
        public static void HandleInput(Player p, bool takeInput, int rotationBefore)
        {
            var input = BepInEx.UnityInput.Current;
            // Outside mod-piece placement the reset and roll keys change nothing; the stored tilt
            // is left as it is.
            if (!takeInput || !ModSettings.BuildingOn || !IsDtpGhost(p))
            {
                if (input.GetKeyDown(ModSettings.TiltResetKey.Value) || input.GetKeyDown(ModSettings.RollKey.Value))
                    ModLog.Verbose($"PieceTilt: {ModSettings.TiltResetKey.Value} / {ModSettings.RollKey.Value} pressed, ignored (no DTP piece is being placed)");
                return;
            }

            // Reset wins over tilting and returns before the rotation is compared, so a turn step
            // in the same update is kept as a normal turn.
            if (input.GetKeyDown(ModSettings.TiltResetKey.Value) || ModSettings.TiltResetPad.Down())
            {
                Pitch = 0f;
                Roll = 0f;
                Show(p);
                if (RuleLog.IsOn()) ModLog.Verbose($"PieceTilt.HandleInput: returns (line 65) - inputs (p={p}, takeInput={takeInput}, rotationBefore={rotationBefore})");
                return;
            }

            // Only while the tilt button is held; otherwise the turn step turns the piece as usual.
            if (!input.GetKey(ModSettings.TiltKey.Value) && !ModSettings.TiltPad.Held())
            {
                if (RuleLog.IsOn()) ModLog.Verbose($"PieceTilt.HandleInput: returns (line 67) - inputs (p={p}, takeInput={takeInput}, rotationBefore={rotationBefore})");
                return;
            }

            var rotationAfter = GetPlaceRotation(p);
            // No turn step happened in this update, so there is nothing to turn into a tilt.
            if (rotationAfter == rotationBefore)
            {
                if (RuleLog.IsOn()) ModLog.Verbose($"PieceTilt.HandleInput: returns (line 70) - inputs (p={p}, takeInput={takeInput}, rotationBefore={rotationBefore})");
                return;
            }

            // A tilt step is not a turn step: the heading stays where it was.
            PlaceRotField.SetValue(p, rotationBefore);
            // Only the direction of the change counts, not its size: a rotation going from 3 to 4
            // gives +1, so with TiltStep 15 and Pitch 350 the new Pitch is Repeat(365, 360) = 5.
            var sign = rotationAfter > rotationBefore ? 1f : -1f;

            var step = ModSettings.TiltStep.Value;
            // The roll button, held together with the tilt button, picks roll; otherwise the step
            // goes to pitch.
            if (input.GetKey(ModSettings.RollKey.Value) || ModSettings.RollPad.Held())
                Roll = Mathf.Repeat(Roll + (sign * step), 360f);
            else
                Pitch = Mathf.Repeat(Pitch + (sign * step), 360f);
            Show(p);
        }

        private static void Show(Player p)
        {
            if (RuleLog.IsOn()) ModLog.Verbose($"PieceTilt.Show(p={p})");
            // Whole degrees keep the HUD readable.
            p.Message(MessageHud.MessageType.TopLeft, Loc.T("dtp_tilt_hud", Mathf.RoundToInt(Pitch).ToString(), Mathf.RoundToInt(Roll).ToString()));
        }

        /// A fresh ghost is a fresh start — reset any leftover tilt/roll the moment the ghost changes.
        public static void TrackGhost(Player p)
        {
            if (RuleLog.IsOn()) ModLog.Verbose($"PieceTilt.TrackGhost(p={p})");
            var ghost = GhostField.GetValue(p) as GameObject;
            // The same ghost object as last time, both null included, means no change and the tilt
            // is kept.
            if (ghost == _lastGhost)
            {
                if (RuleLog.IsOn()) ModLog.Verbose($"PieceTilt.TrackGhost: returns (line 92) - inputs (p={p})");
                return;
            }

            // A switch to or from no ghost counts as a change too.
            _lastGhost = ghost;
            Pitch = 0f;
            Roll = 0f;
        }

        /// The tilt help line for the piece description.
        public static string HelpText()
        {
            if (RuleLog.IsOn()) ModLog.Verbose($"PieceTilt.HelpText: tilt key={ModSettings.TiltKey.Value}");
            // The two leading newlines set the help apart from the description text it is appended
            // to.
            var result = "\n\n" + Loc.Token("dtp_tilt_help");
            if (RuleLog.IsOn()) ModLog.Verbose($"PieceTilt.HelpText: returns {result} (line 100)");
            return result;
        }
    }
}
