/*
 * Wraps one pump model Animator so callers can drive it by parameter name with a single bool. Set
 * lazily maps each parameter name to its type for the current controller and routes the value to
 * SetTrigger, ResetTrigger or SetBool. Describe lists the controller and its parameters as text.
 */
using System.Collections.Generic;
using DrainTarPit.Core;
using KydlCore.Common;
using UnityEngine;

namespace DrainTarPit.Pump
{
    /// <summary>Drives the pump model's own Animator by parameter name, looking up each
    /// parameter's type on the current controller to pick trigger or bool calls.</summary>
    internal sealed class PumpLever
    {
        private readonly Animator _anim;
        private RuntimeAnimatorController _paramsFor;   // controller instance the cached types belong to
        private readonly Dictionary<string, AnimatorControllerParameterType> _paramTypes
            = new Dictionary<string, AnimatorControllerParameterType>();
        /// <summary>
        /// Holds the names already warned about, so a missing parameter logs once per lever rather
        /// than on every call.
        /// </summary>
        private readonly HashSet<string> _paramWarned = new HashSet<string>();
        public PumpLever(Animator anim) { _anim = anim; }

        /// <summary>Set the named param on the model's controller. Looks up the parameter's own type
        /// first: a Trigger is set or reset, anything else is set as a bool. An unknown parameter
        /// is warned about once.</summary>
        public void Set(string param, bool value)
        {
            if (_anim == null || _anim.runtimeAnimatorController == null)
            {
                if (RuleLog.IsOn())
                {
                    ModLog.Every("PumpLever.Set:22", 2.0, $"PumpLever.Set: returns (line 22) - inputs (param={param}, value={value})");
                }
                return;
            }
            AnimatorControllerParameterType ptype;
            // Rebuild the parameter→type map only when the controller instance changes: a type
            // cached from an old controller would mis-drive bool/trigger params.
            if (_paramsFor != _anim.runtimeAnimatorController)
            {
                // _paramsFor starts null, so the first Set that has a controller fills the map,
                // and a controller swapped in later causes a refill.
                _paramsFor = _anim.runtimeAnimatorController;
                _paramTypes.Clear();
                foreach (var parameter in _anim.parameters)
                    _paramTypes[parameter.name] = parameter.type;
            }
            if (_paramTypes.TryGetValue(param, out ptype))
            {
                if (ptype == AnimatorControllerParameterType.Trigger)
                {
                    // Set with false on a trigger clears a trigger that is still pending rather
                    // than doing nothing.
                    if (value) _anim.SetTrigger(param);
                    else _anim.ResetTrigger(param);
                }
                else _anim.SetBool(param, value);
                if (RuleLog.IsOn())
                {
                    ModLog.Every("PumpLever.Set:37", 2.0, $"PumpLever.Set: returns (line 37) - inputs (param={param}, value={value})");
                }
                return;
            }
            // A name missing from the map ends up here. The map is not rebuilt for it, so the name
            // stays unknown until the controller instance changes.
            if (_paramWarned.Add(param))
                ModLog.Warn("Pump animator has no parameter '" + param + "'");
        }

        /// <summary>The controller's name followed by each parameter and its type.</summary>
        public string Describe()
        {
            if (RuleLog.IsOn())
            {
                ModLog.Verbose($"PumpLever.Describe: animator={_anim != null}");
            }
            if (_anim == null)
            {
                if (RuleLog.IsOn())
                {
                    ModLog.Verbose($"PumpLever.Describe: returns \"no Animator\" (line 45) - animator={_anim != null}");
                }
                return "no Animator";
            }
            var s = _anim.runtimeAnimatorController == null ? "no controller" : _anim.runtimeAnimatorController.name;
            // Each parameter appends " [name:Type]", giving text such as "Controller [A:Trigger]
            // [B:Bool]".
            foreach (var p in _anim.parameters)
                s += " [" + p.name + ":" + p.type + "]";
            if (RuleLog.IsOn())
            {
                ModLog.Verbose($"PumpLever.Describe: returns {s} (line 48)");
            }
            return s;
        }
    }
}
