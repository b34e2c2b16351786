/*
 * Stand-in for the pools mod WaterAndTarPools, an outside plug-in that ties into DrainTarPit with
 * no compile-time reference to it. Loaded before DrainTarPit (whose assembly the loader has already
 * loaded), its Awake finds DrainTarPit.PoolHooks by reflection and fills what it offers: its name in
 * PoolsMod, Deposit, WaterColourFor, a water_splash clip in Clips, a "pools" command in Commands and
 * handlers on VolumeRegister / VolumeUpdate / VolumeDestroyed; it also turns ModSettings.AllowWater
 * on. It keeps no pools of its own: it logs what it receives, and `dtp pools` prints the tally.
 * The colour lookup logs which water pool a pump's water comes from: the registered water pool
 * nearest the pump, remembered per pump. That cache is not cleared when the pool is destroyed and
 * is read with ?. (which sees a destroyed Unity object as still there), so a pump whose pool was
 * removed makes the lookup touch a removed object.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using BepInEx;
using UnityEngine;

namespace WaterAndTarPools
{
    [BepInPlugin("com.velvemex.WaterAndTarPools", "WaterAndTarPools", "1.0.0")]
    public class PoolsPlugin : BaseUnityPlugin
    {
        private const BindingFlags Any = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        private static PoolsPlugin _self;
        private static readonly List<string> Deposits = new List<string>();
        private static readonly List<string> Registered = new List<string>();
        private static readonly List<string> Destroyed = new List<string>();
        private static readonly Dictionary<string, int> Updates = new Dictionary<string, int>();
        private static readonly List<LiquidVolume> WaterPools = new List<LiquidVolume>();
        private static readonly Dictionary<object, LiquidVolume> PoolOfPump = new Dictionary<object, LiquidVolume>();
        private static int _colours;
        private static Type _colourType;
        /// <summary>The colour it answers for pumped water: a green-blue pool water.</summary>
        private static readonly Color Body = new Color(0.2f, 0.6f, 0.5f, 1f);

        private void Awake()
        {
            _self = this;
            Assembly dtp = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "DrainTarPit");
            Type hooks = dtp?.GetType("DrainTarPit.PoolHooks");
            if (hooks == null)
            {
                Logger.LogInfo("DrainTarPit not found - no pump hooks");
                return;
            }
            hooks.GetField("PoolsMod", Any).SetValue(null, Info.ToString());
            FieldInfo deposit = hooks.GetField("Deposit", Any);
            deposit.SetValue(null, Bind(deposit.FieldType, nameof(OnDeposit)));
            _colourType = dtp.GetType("DrainTarPit.WaterColour");
            FieldInfo colour = hooks.GetField("WaterColourFor", Any);
            colour.SetValue(null, Bind(colour.FieldType, nameof(ColourFor)));
            ((IDictionary)hooks.GetField("Clips", Any).GetValue(null))["water_splash"] =
                AudioClip.Create("water_splash", 22050, 1, 44100, false);
            ((IDictionary)hooks.GetField("Commands", Any).GetValue(null))["pools"] = (Action<string[]>)PoolsCommand;
            hooks.GetEvent("VolumeRegister", Any).GetAddMethod(true).Invoke(null, new object[] { (Action<LiquidVolume, ZNetView>)OnRegister });
            hooks.GetEvent("VolumeUpdate", Any).GetAddMethod(true).Invoke(null, new object[] { (Action<LiquidVolume>)OnUpdate });
            hooks.GetEvent("VolumeDestroyed", Any).GetAddMethod(true).Invoke(null, new object[] { (Action<LiquidVolume>)OnDestroyed });
            object allowWater = dtp.GetType("DrainTarPit.ModSettings").GetField("AllowWater", Any).GetValue(null);
            allowWater.GetType().GetProperty("Value").SetValue(allowWater, true);
            Logger.LogInfo("hooked into DrainTarPit (deposit, water colour, water_splash, dtp pools, pool events; AllowWater on)");
        }

        /// <summary>A delegate of DrainTarPit's own type (its parameter types are its own) that calls one of the methods below.</summary>
        private static Delegate Bind(Type delegateType, string method)
        {
            MethodInfo invoke = delegateType.GetMethod("Invoke");
            ParameterExpression[] ps = invoke.GetParameters().Select(p => Expression.Parameter(p.ParameterType, p.Name)).ToArray();
            MethodInfo target = typeof(PoolsPlugin).GetMethod(method, Any);
            Expression[] args = ps.Zip(target.GetParameters(), (p, t) => (Expression)Expression.Convert(p, t.ParameterType)).ToArray();
            Expression call = Expression.Call(target, args);
            if (invoke.ReturnType != typeof(void))
                call = Expression.Convert(call, invoke.ReturnType);
            return Expression.Lambda(delegateType, call, ps).Compile();
        }

        private static void OnDeposit(Vector3 at, Vector3 dir, float volume, object liquid)
        {
            string line = "deposit " + liquid + " " + volume.ToString("0.000") + " m3 at " + at.ToString("0.00") + " dir " + dir.ToString("0.00");
            Deposits.Add(line);
            _self.Logger.LogInfo(line);
        }

        /// <summary>The pool water colour, built as DrainTarPit's WaterColour (Key, Body, Glow).</summary>
        private static object ColourFor(object pump, Vector3? source, Vector3? dest)
        {
            _colours++;
            if (pump is Component p)
            {
                if (!PoolOfPump.TryGetValue(p, out LiquidVolume pool))
                    PoolOfPump[p] = pool = WaterPools.OrderBy(v => Vector3.Distance(v.transform.position, p.transform.position)).FirstOrDefault();
                _self.Logger.LogInfo("water for " + p.name + " from " + (pool?.name ?? "no pool") + " at " + pool?.transform.position.ToString("0"));
            }
            Type t = _colourType;
            object c = Activator.CreateInstance(t);
            t.GetField("Key").SetValue(c, "Pool");
            t.GetField("Body").SetValue(c, Body);
            t.GetField("Glow").SetValue(c, Color.black);
            return c;
        }

        private static void OnRegister(LiquidVolume v, ZNetView nv)
        {
            Registered.Add(v.name);
            if (v.m_liquidType == LiquidType.Water)
                WaterPools.Add(v);
            _self.Logger.LogInfo("register " + v.name + " at " + v.transform.position.ToString("0"));
        }

        private static void OnUpdate(LiquidVolume v)
        {
            Updates.TryGetValue(v.name, out int n);
            Updates[v.name] = n + 1;
        }

        private static void OnDestroyed(LiquidVolume v)
        {
            Destroyed.Add(v.name);
            WaterPools.Remove(v);
            _self.Logger.LogInfo("destroyed " + v.name);
        }

        /// <summary>dtp pools [args]: what it has received so far.</summary>
        private static void PoolsCommand(string[] args)
        {
            global::Console.instance.Print("pools (args: " + string.Join(" ", args) + "): registered " + string.Join(", ", Registered)
                + "; updates " + string.Join(", ", Updates.Select(u => u.Key + " x" + u.Value)) + "; destroyed " + string.Join(", ", Destroyed)
                + "; deposits " + Deposits.Count + "; colours asked " + _colours);
        }
    }
}
