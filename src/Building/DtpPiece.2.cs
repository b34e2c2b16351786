using System.Collections.Generic;
using DrainTarPit.Drain;
using DrainTarPit.Visuals;
using KydlCore.Common;
using UnityEngine;

namespace DrainTarPit.Building {
  /// Global marker + geometry for every DTP prefab.
  /// Intake strainer: 0.9 m probe. Outlet nozzle: 0.46 m probe.
  public class DtpPiece : MonoBehaviour {
    public static readonly List<DtpPiece> All = new List<DtpPiece>();
    public readonly List<Transform> Snaps = new List<Transform>();
    public DtpKind Kind { get; private set; }

    private void Awake() {
      Kind = KindOf(name);
      foreach (Transform t in transform)
        if (t.name.StartsWith("snappoint")) Snaps.Add(t);
    }
    private void Start() {
      ZNetView nv = GetComponent<ZNetView>();
      if (nv != null && nv.IsValid() && !All.Contains(this)) {
        All.Add(this);
        if (Kind == DtpKind.Strainer) LockAtBuild(nv);
        else if (Kind == DtpKind.Hose || Kind == DtpKind.Elbow) KeepHoseLook(nv);
      }
    }

    // The visual look of a hose follows the world-wide setting (ModSettings.EffWorldStyle)
    // - including hoses already built. The build-time look is recorded once on the piece
    // and is used when the world setting is Default.
    private void KeepHoseLook(ZNetView nv) {
      try {
        if (nv.GetZDO() == null) { ModLog.Verbose("Hose " + name + ": no ZDO, look not stamped"); return; }
        if (nv.GetZDO().GetInt(ZHoseStyle, -1) < 0 && nv.IsOwner()) {
          nv.GetZDO().Set(ZHoseStyle, (int)ModSettings.EffBuildStyle);
          nv.GetZDO().Set(ZHoseOpacity, ModSettings.EffBuildOpacity);
          ModLog.Verbose("Hose " + name + ": built with " + ModSettings.EffBuildStyle
                         + " / opacity " + ModSettings.EffBuildOpacity.ToString("0.00") + " (stored for good)");
        }
        ShowHoseLook();
      } catch (System.Exception e) { ModLog.VerboseWarn("KeepHoseLook: " + e.Message); }
    }

    /// Applies the hose's current look to its renderers. Returns whether the look was (re)applied.
    internal bool ShowHoseLook() {
      if (Kind != DtpKind.Hose && Kind != DtpKind.Elbow) return Kind == DtpKind.Hose || Kind == DtpKind.Elbow;
      ZNetView nv = GetComponent<ZNetView>();
      ZDO zdo = nv != null && nv.IsValid() ? nv.GetZDO() : null;
      int built = zdo != null ? zdo.GetInt(ZHoseStyle, -1) : -1;   // -1 = unknown (built before this setting existed)
      WorldHoseStyleOption mode = ModSettings.EffWorldStyle;
      HoseStyleOption style; float opacity; string why;
      if (mode == WorldHoseStyleOption.Transparent) {
        style = HoseStyleOption.Transparent; opacity = ModSettings.WorldHoseOpacity.Value; why = "World Hose Style Transparent";
      } else if (mode == WorldHoseStyleOption.Solid) {
        style = HoseStyleOption.Solid; opacity = 1f; why = "World Hose Style Solid";
      } else if (built >= 0) {
        style = (HoseStyleOption)built; opacity = zdo.GetFloat(ZHoseOpacity, ModSettings.EffBuildOpacity); why = "its own build look";
      } else {                                       // Default, hose predates the setting
        style = ModSettings.EffBuildStyle; opacity = ModSettings.EffBuildOpacity; why = "no build look stored yet, current build look";
      }
      int n = MaterialFixer.ApplyLook(gameObject, style, opacity);
      ModLog.Verbose("Hose " + name + ": shown " + style + (style == HoseStyleOption.Transparent ? " " + opacity.ToString("0.00") : "") + " (" + why + ", " + n + " renderer(s) changed)");
      return n >= 0;
    }

    /// Re-applies the current hose look on every hose.
    internal static int ShowAllHoseLooks() {
      int n = 0;
      foreach (DtpPiece p in All.ToArray()) {
        if (p == null) continue;
        if (p.Kind != DtpKind.Hose && p.Kind != DtpKind.Elbow) continue;
        try { if (p.ShowHoseLook()) n++; } catch (System.Exception e) { ModLog.VerboseWarn("ShowHoseLook " + p.name + ": " + e.Message); }
      }
      return n;
    }

    /// Liquid locked into the strainer's pickup probe (DTP_liquid/TPD_liquid ZDO), or None if unlocked / not a strainer.
    public PumpLiquid Liquid {
      get {
        ZNetView nv = GetComponent<ZNetView>();
        ZDO zdo = nv != null && nv.IsValid() ? nv.GetZDO() : null;
        if (zdo == null) return PumpLiquid.None;
        return (PumpLiquid)ZdoKeys.Int(zdo, ZLiquid, ZLiquidOld);
      }
    }

    // Pickup-probe liquid lock, persisted in the strainer's ZDO, set once on first placement and never changeable.
    public const string ZLiquid = "DTP_liquid";            // ZDO: locked PumpLiquid for the strainer probe (0 = unlocked)
    public const string ZLiquidOld = "TPD_liquid";         // legacy marker read so an old world still locks correctly

    // Visuals: hoses follow the world-wide setting; only the build-time look is remembered per hose.
    public const string ZHoseStyle = "DTP_hoseStyle";      // ZDO: 0 = Transparent, 1 = Solid (look chosen at build time)
    public const string ZHoseOpacity = "DTP_hoseOpacity";  // ZDO: transparency value the hose was built with

    /// Stamps a liquid onto the strainer ZDO, only while the strainer is still unlocked (ZDO 0).
    /// Never re-locks a locked strainer. Returns whether a new lock was set.
    public bool LockLiquid(PumpLiquid liquid) {
      if (liquid == PumpLiquid.None) return false;
      ZNetView nv = GetComponent<ZNetView>();
      if (nv == null || !nv.IsValid()) return false;
      if (!nv.IsOwner()) nv.ClaimOwnership();
      ZDO zdo = nv.GetZDO();
      if (zdo == null || ZdoKeys.Int(zdo, ZLiquid, ZLiquidOld) != 0) return false;   // already locked, never re-lock
      zdo.Set(ZLiquid, (int)liquid);
      ModLog.Verbose("Strainer " + name + " locked to " + liquid);
      return true;
    }
    private void LockAtBuild(ZNetView nv) {
      try {
        if (!nv.IsOwner()) return;
        ZDO zdo = nv.GetZDO();
        if (zdo == null || ZdoKeys.Int(zdo, ZLiquid, ZLiquidOld) != 0) return;
        PumpLiquid detected = Liquids.Detect(StrainerTip);   // lock to the liquid found at the probe tip
        if (detected != PumpLiquid.None) LockLiquid(detected);
      } catch (System.Exception e) { ModLog.VerboseWarn("LockAtBuild: " + e.Message); }
    }

    private void OnDestroy() { All.Remove(this); }

    /// Kind from a clean piece name. The ONLY place that knows the prefab naming scheme.
    public static DtpKind KindOf(string n) {
      if (n.Contains("Pump")) return DtpKind.Pump;
      if (n.Contains("IntakeStrainer")) return DtpKind.Strainer;
      if (n.Contains("OutletNozzle")) return DtpKind.Nozzle;
      if (n.Contains("Elbow")) return DtpKind.Elbow;
      if (n.Contains("Hose")) return DtpKind.Hose;
      return DtpKind.Other;
    }

    public const float StrainerLength = 0.9f, NozzleLength = 0.46f;
    /// Intake strainer probe tip (local -Z of the piece).
    public Vector3 StrainerTip => transform.TransformPoint(0, 0, -StrainerLength);
    /// Outlet nozzle flow tip (local -Z) and its flow direction (local -Z, water exits out the tip).
    public Vector3 NozzleTip => transform.TransformPoint(0, 0, -NozzleLength);
    public Vector3 NozzleDir => -transform.forward;
  }
}
