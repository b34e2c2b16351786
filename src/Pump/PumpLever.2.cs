using System.Collections.Generic;
using KydlCore.Common;
using UnityEngine;

namespace DrainTarPit.Pump
{
    /// <summary>
    /// Drives the pump handle's OWN <see cref="Animator"/> by parameter name, caching the
    /// controller's parameter types so bools and triggers are set the right way.
    /// </summary>
    internal sealed class PumpLever
    {
        private readonly Animator _anim;
        private RuntimeAnimatorController _paramsFor;
        private readonly Dictionary<string, AnimatorControllerParameterType> _paramTypes
            = new Dictionary<string, AnimatorControllerParameterType>();
        private readonly HashSet<string> _paramWarned = new HashSet<string>();

        public PumpLever(Animator anim)
        {
            _anim = anim;
        }

        /// <summary>Set a bool by name; a trigger of that name is fired (true) or reset
        /// (false). A missing parameter is warned about once.</summary>
        public void Set(string param, bool value)
        {
            if (_anim == null || _anim.runtimeAnimatorController == null)
            {
                return;
            }
            if (_paramsFor != _anim.runtimeAnimatorController)
            {
                _paramsFor = _anim.runtimeAnimatorController;
                _paramTypes.Clear();
                foreach (AnimatorControllerParameter par in _anim.parameters)
                    _paramTypes[par.name] = par.type;
            }
            AnimatorControllerParameterType type;
            if (_paramTypes.TryGetValue(param, out type))
            {
                if (type == AnimatorControllerParameterType.Trigger)
                {
                    if (value) _anim.SetTrigger(param);
                    else _anim.ResetTrigger(param);
                }
                else
                {
                    _anim.SetBool(param, value);
                }
                return;
            }
            if (_paramWarned.Add(param))
                ModLog.Warn("Pump animator has no parameter '" + param + "'");
        }

        /// <summary>`Name [param:type] ...` so the pump log can prove what the bundle carries.</summary>
        public string Describe()
        {
            if (_anim == null) return "no Animator";
            string s = _anim.runtimeAnimatorController == null
                ? "no controller"
                : _anim.runtimeAnimatorController.name;
            foreach (AnimatorControllerParameter par in _anim.parameters)
                s = s + " [" + par.name + ":" + par.type + "]";
            return s;
        }
    }
}
