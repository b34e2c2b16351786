/*
 * Marks each drain piece with its kind, read from the object name in Awake, and keeps a static
 * registry of live, network-valid pieces that Start fills and OnDestroy empties. The state of each
 * piece lives in its ZDO: a strainer's locked liquid, and the build style and opacity of a hose or
 * elbow. Start does the one-time owner work once spawn fields are set: a strainer detects and
 * locks the liquid at its tip, and a hose or elbow stamps its build look once and then shows it.
 * ShowAllHoseLooks reapplies every hose look through ShowHoseLook, which ranks the world setting
 * above the stored look.
 */
using System.Collections.Generic;
using DrainTarPit.Core;
using DrainTarPit.Drain;
using DrainTarPit.Visuals;
using KydlCore.Common;
using UnityEngine;

namespace DrainTarPit.Building
{
    /// <summary>
    /// The drain pipe. One class watches every DTP piece; Kind tells them
    /// apart. Snappoints are collected here instead of attached as separate
    /// behaviours.
    /// </summary>
    public class DtpPiece : MonoBehaviour
    {
        /// <summary>Length of the intake strainer, in metres.</summary>
        public const float StrainerLength = 0.9f;

        /// <summary>Length of the outlet nozzle, in metres.</summary>
        public const float NozzleLength = 0.46f;

        /// <summary>
        /// Set once in Awake from the object's name; a spawned clone's name starts with the prefab
        /// name, so the Contains tests in KindOf still match.
        /// </summary>
        public DtpKind Kind { get; private set; }

        private void Awake()
        {
            if (RuleLog.IsOn()) ModLog.Verbose("DtpPiece.Awake: piece " + name);
            Kind = KindOf(name);
            // Iterating a Transform visits direct children only, so this relies on Prepare having
            // moved every snappoint up to the root.
            foreach (Transform child in transform)
            {
                if (child.name.StartsWith("snappoint"))
                {
                    Snaps.Add(child);
                }
            }
        }

        /// <summary>
        /// Adds us to the registry. The strainer locks its liquid here: a
        /// prefab spawned from code gets its fields set after Awake has run,
        /// so locking in Awake would see them too early.
        /// </summary>
        private void Start()
        {
            if (RuleLog.IsOn()) ModLog.Verbose("DtpPiece.Start: piece " + name + ", kind=" + Kind);
            ZNetView nv = GetComponent<ZNetView>();
            // The Contains check keeps a piece from being registered twice; a piece without a
            // valid ZNetView is never added and so gets no locking or look work.
            if (nv != null && nv.IsValid() && !All.Contains(this))
            {
                All.Add(this);
                if (Kind == DtpKind.Strainer)
                {
                    LockAtBuild(nv);
                }
                else if (Kind == DtpKind.Hose || Kind == DtpKind.Elbow)
                {
                    KeepHoseLook(nv);
                }
            }
        }

        /// <summary>
        /// Stores the builder's local transparency choice on first spawn.
        /// First placement wins: later changes in Settings do not rewrite
        /// existing pipes.
        /// </summary>
        private void KeepHoseLook(ZNetView nv)
        {
            try
            {
                var zdo = nv.GetZDO();
                // Without a ZDO the look is neither stored nor shown.
                if (zdo == null)
                {
                    ModLog.Verbose("Hose " + name + ": no ZDO, look not stamped");
                    return;
                }
                // A style of -1 means none is stored; only the owner writes, so one client stamps
                // the look and a stored style is never overwritten.
                if (zdo.GetInt(ZHoseStyle, -1) < 0 && nv.IsOwner())
                {
                    zdo.Set(ZHoseStyle, (int)ModSettings.EffBuildStyle);
                    zdo.Set(ZHoseOpacity, ModSettings.EffBuildOpacity);
                    ModLog.Verbose("Hose " + name + ": built with " + ModSettings.EffBuildStyle
                        + " / opacity " + ModSettings.EffBuildOpacity.ToString("0.00") + " (stored for good)");
                }

                // Runs on every client, owner or not, so each shows the stored look or, before any
                // is stored, the current build look.
                ShowHoseLook();
            }
            catch (System.Exception ex) { if (RuleLog.IsOn()) ModLog.Warn("KeepHoseLook: " + ex.Message); }
        }

        /// <summary>
        /// Puts this hose's look onto its own renderers.
        /// A world hose style of transparent or solid overrides every pipe;
        /// otherwise a pipe shows the look it was built with, or the current
        /// build look when none is stored.
        /// Returns true when the look was applied.
        /// </summary>
        internal bool ShowHoseLook()
        {
            // For any other kind this returns false, because the expression it returns is false
            // inside this branch.
            if (Kind != DtpKind.Hose && Kind != DtpKind.Elbow)
            {
                if (RuleLog.IsOn()) ModLog.Every("DtpPiece.ShowHoseLook:81", 2, "DtpPiece.ShowHoseLook: returns " + ((Kind == DtpKind.Hose || Kind == DtpKind.Elbow)) + " (line 81)");
                return Kind == DtpKind.Hose || Kind == DtpKind.Elbow;
            }

            ZNetView nv = GetComponent<ZNetView>();
            var zdo = nv != null && nv.IsValid() ? nv.GetZDO() : null;
            int stored = zdo != null ? zdo.GetInt(ZHoseStyle, -1) : -1;
            WorldHoseStyleOption world = ModSettings.EffWorldStyle;
            HoseStyleOption use;
            float opacity;
            string why;

            // Precedence is world Transparent, then world Solid, then the stored style, then the
            // current build look. Example: if the world style is neither and a style is stored,
            // that style is used with its stored opacity, or with EffBuildOpacity when no opacity
            // was written.
            if (world == WorldHoseStyleOption.Transparent)
            {
                use = HoseStyleOption.Transparent;
                opacity = ModSettings.WorldHoseOpacity.Value;
                why = "World Hose Style Transparent";
            }
            else if (world == WorldHoseStyleOption.Solid)
            {
                use = HoseStyleOption.Solid;
                opacity = 1f;
                why = "World Hose Style Solid";
            }
            else if (stored >= 0)
            {
                use = (HoseStyleOption)stored;
                opacity = zdo.GetFloat(ZHoseOpacity, ModSettings.EffBuildOpacity);
                why = "its own build look";
            }
            else
            {
                use = ModSettings.EffBuildStyle;
                opacity = ModSettings.EffBuildOpacity;
                why = "no build look stored yet, current build look";
            }

            int n = MaterialFixer.ApplyLook(gameObject, use, opacity);
            ModLog.Verbose("Hose " + name + ": shown " + use
                + (use == HoseStyleOption.Transparent ? " " + opacity.ToString("0.00") : "")
                + " (" + why + ", " + n.ToString() + " renderer(s) changed)");
            // A negative count from ApplyLook is reported as not applied, so ShowAllHoseLooks does
            // not count it.
            return n >= 0;
        }

        /// <summary>
        /// Shows the look of every live hose/elbow. Returns how many were applied.
        /// </summary>
        internal static int ShowAllHoseLooks()
        {
            int n = 0;
            // ToArray takes a snapshot, so a piece that registers or is destroyed while the loop
            // runs does not disturb the enumeration; the null test skips entries whose Unity
            // object is already destroyed.
            foreach (var d in All.ToArray())
            {
                if (d == null) continue;
                if (d.Kind != DtpKind.Hose && d.Kind != DtpKind.Elbow) continue;
                // If one piece throws, the error is logged (only when RuleLog is on) and the loop
                // goes on with the rest.
                try { if (d.ShowHoseLook()) n++; }
                catch (System.Exception ex) { if (RuleLog.IsOn()) ModLog.Warn("ShowHoseLook " + d.name + ": " + ex.Message); }
            }
            if (RuleLog.IsOn()) ModLog.Every("DtpPiece.ShowAllHoseLooks:109", 2, "DtpPiece.ShowAllHoseLooks: returns " + n + " (line 109)");
            return n;
        }

        public const string ZLiquid = "DTP_liquid";

        /// <summary>
        /// Read together with ZLiquid through ZdoKeys.Int whenever the lock is checked; writes go
        /// only to ZLiquid.
        /// </summary>
        public const string ZLiquidOld = "TPD_liquid";

        /// <summary>
        /// Holds an int cast of HoseStyleOption; when the key is absent, the reads here get -1.
        /// </summary>
        public const string ZHoseStyle = "DTP_hoseStyle";

        public const string ZHoseOpacity = "DTP_hoseOpacity";

        /// <summary>The mixture this strainer has been locked to, or None.</summary>
        public PumpLiquid Liquid
        {
            get
            {
                ZNetView nv = GetComponent<ZNetView>();
                ZDO zdo = nv != null && nv.IsValid() ? nv.GetZDO() : null;
                // Without a valid ZNetView or ZDO the strainer reports None, the same as an
                // unlocked one.
                return zdo == null ? PumpLiquid.None : (PumpLiquid)ZdoKeys.Int(zdo, ZLiquid, ZLiquidOld);
            }
        }

        /// <summary>
        /// Locks this strainer to a liquid. First lock wins - a strainer never
        /// changes its mixture, you rebuild it instead.
        /// </summary>
        public bool LockLiquid(PumpLiquid liquid)
        {
            if (liquid == PumpLiquid.None)
            {
                if (RuleLog.IsOn()) ModLog.Every("DtpPiece.LockLiquid:126", 2, "DtpPiece.LockLiquid: returns false (line 126) - inputs (liquid=" + liquid + ")");
                return false;
            }
            ZNetView nv = GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid())
            {
                if (RuleLog.IsOn()) ModLog.Every("DtpPiece.LockLiquid:128", 2, "DtpPiece.LockLiquid: returns false (line 128) - inputs (liquid=" + liquid + ")");
                return false;
            }
            // Ownership is claimed before the ZDO is read and written, so the lock can be set from
            // a client that does not own the strainer.
            if (!nv.IsOwner())
            {
                nv.ClaimOwnership();
            }
            ZDO zdo = nv.GetZDO();
            // A non-zero value under either key means the strainer is already locked, which keeps
            // the first lock.
            if (zdo == null || ZdoKeys.Int(zdo, ZLiquid, ZLiquidOld) != 0)
            {
                if (RuleLog.IsOn()) ModLog.Every("DtpPiece.LockLiquid:131", 2, "DtpPiece.LockLiquid: returns false (line 131) - inputs (liquid=" + liquid + ")");
                return false;
            }
            zdo.Set(ZLiquid, (int)liquid);
            ModLog.Verbose("Strainer " + name + " locked to " + liquid);
            return true;
        }

        /// <summary>
        /// Detects the liquid at the freshly built strainer's tip and locks
        /// the strainer to it. Owner only.
        /// </summary>
        private void LockAtBuild(ZNetView nv)
        {
            try
            {
                // Only the owner detects and locks, so clients do not each probe and write.
                if (!nv.IsOwner()) { if (RuleLog.IsOn()) ModLog.Verbose("DtpPiece.LockAtBuild: returns (line 144) - inputs (nv=" + nv + ")"); return; }
                ZDO zdo = nv.GetZDO();
                if (zdo == null || ZdoKeys.Int(zdo, ZLiquid, ZLiquidOld) != 0) { if (RuleLog.IsOn()) ModLog.Verbose("DtpPiece.LockAtBuild: returns (line 146) - inputs (nv=" + nv + ")"); return; }

                // When nothing is found the strainer stays unlocked, and Liquid keeps returning
                // None until a later LockLiquid succeeds.
                PumpLiquid found = Liquids.Detect(StrainerTip);
                if (found != PumpLiquid.None)
                {
                    LockLiquid(found);
                }
            }
            catch (System.Exception ex) { if (RuleLog.IsOn()) ModLog.Warn("LockAtBuild: " + ex.Message); }
        }

        private void OnDestroy()
        {
            // Keeps All free of destroyed pieces.
            All.Remove(this);
        }

        /// <summary>Which piece a prefab name is. A "Hose" test alone would catch all five.</summary>
        public static DtpKind KindOf(string n)
        {
            if (RuleLog.IsOn()) ModLog.Verbose("DtpPiece.KindOf(n=" + n + ")");
            DtpKind res;
            // The tests run in this order and the first match wins: a name containing both Elbow
            // and Hose resolves to Elbow, and a name matching none is Other.
            if (n.Contains("Pump")) { res = DtpKind.Pump; if (RuleLog.IsOn()) ModLog.Verbose("DtpPiece.KindOf: returns " + res + " (line 158)"); return res; }
            if (n.Contains("IntakeStrainer")) { res = DtpKind.Strainer; if (RuleLog.IsOn()) ModLog.Verbose("DtpPiece.KindOf: returns " + res + " (line 159)"); return res; }
            if (n.Contains("OutletNozzle")) { res = DtpKind.Nozzle; if (RuleLog.IsOn()) ModLog.Verbose("DtpPiece.KindOf: returns " + res + " (line 160)"); return res; }
            if (n.Contains("Elbow")) { res = DtpKind.Elbow; if (RuleLog.IsOn()) ModLog.Verbose("DtpPiece.KindOf: returns " + res + " (line 161)"); return res; }
            if (n.Contains("Hose")) { res = DtpKind.Hose; if (RuleLog.IsOn()) ModLog.Verbose("DtpPiece.KindOf: returns " + res + " (line 162)"); return res; }
            res = DtpKind.Other; if (RuleLog.IsOn()) ModLog.Verbose("DtpPiece.KindOf: returns " + res + " (line 163)"); return res;
        }

        /// <summary>
        /// World position of the strainer's open end (local -Z).
        /// </summary>
        public Vector3 StrainerTip
        {
            // TransformPoint applies position, rotation and scale: an unrotated, unscaled strainer
            // at (10, 0, 5) has its tip at (10, 0, 4.1).
            get { return transform.TransformPoint(0f, 0f, -StrainerLength); }
        }

        /// <summary>World position of the nozzle's open end (local -Z).</summary>
        public Vector3 NozzleTip
        {
            get { return transform.TransformPoint(0f, 0f, -NozzleLength); }
        }

        /// <summary>
        /// Outward drip direction of the nozzle, in world space: straight out
        /// its open end.
        /// </summary>
        public Vector3 NozzleDir
        {
            // Negated forward points along the same -Z axis that NozzleTip is offset on, so the
            // drip leaves straight from the tip.
            get { return -transform.forward; }
        }

        /// <summary>Live pieces, for the flow layer.</summary>
        public static readonly List<DtpPiece> All = new List<DtpPiece>();

        /// <summary>This piece's snappoint children, gathered at Awake.</summary>
        public readonly List<Transform> Snaps = new List<Transform>();
    }
}
