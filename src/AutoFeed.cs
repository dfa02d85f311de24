/*
 * Keeps registries of smelters, fireplaces and fermenters, which the Awake postfixes below fill.
 * On each Tick it tops up the stations within the configured radius of the living local player,
 * using items taken one at a time from nearby containers through CraftFromContainers.TryTakeOne.
 * Private game members are read through cached Harmony field references and MethodInfo objects,
 * and every change to a station is sent as an RPC on its network view. Each station is handled in
 * its own try block, so one failure is logged and the rest still run.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace RenveZo
{
    internal static class AutoFeeder
    {
        /// <summary>
        /// Each entry is added once by an Awake postfix and removed by Tick once Unity reports the
        /// object destroyed.
        /// </summary>
        internal static readonly List<Smelter> Smelters = new List<Smelter>();
        internal static readonly List<Fireplace> Fireplaces = new List<Fireplace>();
        internal static readonly List<Fermenter> Fermenters = new List<Fermenter>();
        /// <summary>
        /// Field reference delegates read the private m_nview field without a reflection lookup on
        /// every tick.
        /// </summary>
        private static readonly AccessTools.FieldRef<Fireplace, ZNetView> FireNView =
            AccessTools.FieldRefAccess<Fireplace, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<Fermenter, ZNetView> FermNView =
            AccessTools.FieldRefAccess<Fermenter, ZNetView>("m_nview");
        /// <summary>
        /// Invoked by reflection on each tick; the boxed result is cast to Fermenter.Status.
        /// </summary>
        private static readonly MethodInfo FermGetStatus = AccessTools.Method(typeof(Fermenter), "GetStatus");

        private static readonly AccessTools.FieldRef<Smelter, ZNetView> SmelterNView =
            AccessTools.FieldRefAccess<Smelter, ZNetView>("m_nview");
        private static readonly MethodInfo GetFuel = AccessTools.Method(typeof(Smelter), "GetFuel");
        private static readonly MethodInfo GetQueueSize = AccessTools.Method(typeof(Smelter), "GetQueueSize");

        /// <summary>
        /// Both settings must be on and there must be a living local player; fireplaces and
        /// fermenters are handled before smelters.
        /// </summary>
        internal static void Tick()
        {
            if (!RenveZoPlugin.AutoFeed.Value)
                return;
            if (!RenveZoPlugin.CraftEnabled.Value)
                return;
            var p = Player.m_localPlayer;
            if (p == null || p.IsDead())
                return;
            var maxR = RenveZoPlugin.AutoFeedRadius.Value;
            // Distances are compared squared to skip a square root: a radius of 10 gives 100, so a
            // station 9 units away (81) is fed and one 11 away (121) is not.
            var r2 = maxR * maxR;
            var pos = p.transform.position;

            TickOthers(pos, r2);

            // Walking backward lets RemoveAt drop an entry without skipping the one after it.
            for (var i = Smelters.Count - 1; i >= 0; i--)
            {
                var sm = Smelters[i];
                // A destroyed Unity object compares equal to null, so destroyed stations leave the
                // list here.
                if (sm == null)
                {
                    Smelters.RemoveAt(i);
                    continue;
                }
                if ((sm.transform.position - pos).sqrMagnitude > r2)
                    continue;
                var nview = SmelterNView(sm);
                // Stations without a valid network view are skipped, because every action below is
                // an RPC on it.
                if (nview == null || !nview.IsValid())
                    continue;
                try { Feed(sm, nview); }
                catch (Exception ex) { RenveZoPlugin.Log.LogWarning("AutoFeed: " + ex.Message); }
            }
        }

        private static void TickOthers(Vector3 pos, float r2)
        {
            for (var i = Fireplaces.Count - 1; i >= 0; i--)
            {
                var fp = Fireplaces[i];
                if (fp == null)
                {
                    Fireplaces.RemoveAt(i);
                    continue;
                }
                if ((fp.transform.position - pos).sqrMagnitude > r2)
                    continue;
                try
                {
                    var nview = FireNView(fp);
                    // Fires with infinite fuel or no fuel item have nothing to take from chests.
                    if (nview == null || !nview.IsValid() || fp.m_infiniteFuel || fp.m_fuelItem == null)
                        continue;
                    // Only burning fires are topped up, so an unlit fire stays unlit.
                    if (!fp.IsBurning())
                        continue;
                    // The stored fuel is a float rounded up, so 9.2 counts as 10 and a fire with
                    // m_maxFuel 10 is treated as full.
                    var have = Mathf.CeilToInt(nview.GetZDO().GetFloat(ZDOVars.s_fuel));
                    if (have >= fp.m_maxFuel)
                        continue;
                    // At most one fuel item goes to each fire per tick; it leaves a chest before
                    // the RPC is sent, and no RPC is sent if no chest had one.
                    if (CraftFromContainers.TryTakeOne(fp.m_fuelItem.m_itemData.m_shared.m_name))
                        nview.InvokeRPC("RPC_AddFuel");
                }
                catch (Exception ex) { RenveZoPlugin.Log.LogWarning("AutoFeed fireplace: " + ex.Message); }
            }

            for (var i = Fermenters.Count - 1; i >= 0; i--)
            {
                var fm = Fermenters[i];
                if (fm == null)
                {
                    Fermenters.RemoveAt(i);
                    continue;
                }
                if ((fm.transform.position - pos).sqrMagnitude > r2)
                    continue;
                try
                {
                    var nview = FermNView(fm);
                    if (nview == null || !nview.IsValid())
                        continue;
                    var status = (Fermenter.Status)FermGetStatus.Invoke(fm, null);
                    // A ready fermenter is tapped and nothing is added that tick; any status other
                    // than empty gets no item.
                    if (status == Fermenter.Status.Ready)
                    {
                        nview.InvokeRPC("RPC_Tap");
                        continue;
                    }
                    if (status != Fermenter.Status.Empty)
                        continue;
                    // Conversions are tried in order and only the first input found in a chest is
                    // added, so one item goes in per tick.
                    foreach (var c in fm.m_conversion)
                    {
                        if (c?.m_from == null) continue;
                        if (CraftFromContainers.TryTakeOne(c.m_from.m_itemData.m_shared.m_name))
                        {
                            // This RPC takes the stable hash of the input prefab's name, while the
                            // smelter's ore RPC below takes the name itself.
                            nview.InvokeRPC("RPC_AddItem", c.m_from.gameObject.name.GetStableHashCode(), false);
                            break;
                        }
                    }
                }
                catch (Exception ex) { RenveZoPlugin.Log.LogWarning("AutoFeed fermenter: " + ex.Message); }
            }
        }

        /// <summary>
        /// Adds at most one fuel and one ore per call, each taken from chests only when there is
        /// room for it.
        /// </summary>
        private static void Feed(Smelter sm, ZNetView nview)
        {
            // Fuel is added only when a whole unit fits: with m_maxFuel 20, a level of 19 gets one
            // more and a level of 19.5 does not.
            if (sm.m_maxFuel > 0 && sm.m_fuelItem != null && (float)GetFuel.Invoke(sm, null) <= sm.m_maxFuel - 1)
            {
                if (CraftFromContainers.TryTakeOne(sm.m_fuelItem.m_itemData.m_shared.m_name))
                    nview.InvokeRPC("RPC_AddFuel");
            }

            // While the ore queue is below m_maxOre, the first conversion whose input is in a
            // chest is used, as with fermenters.
            if (sm.m_maxOre > 0 && (int)GetQueueSize.Invoke(sm, null) < sm.m_maxOre)
            {
                foreach (var c in sm.m_conversion)
                {
                    if (c?.m_from == null) continue;
                    if (CraftFromContainers.TryTakeOne(c.m_from.m_itemData.m_shared.m_name))
                    {
                        nview.InvokeRPC("RPC_AddOre", c.m_from.gameObject.name, false);
                        break;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Each patch registers its station when Unity runs Awake; the Contains check keeps a repeated
    /// Awake on the same object from adding a duplicate.
    /// </summary>
    [HarmonyPatch(typeof(Smelter), "Awake")]
    internal static class SmelterAwakePatch
    {
        static void Postfix(Smelter __instance)
        {
            if (!AutoFeeder.Smelters.Contains(__instance))
                AutoFeeder.Smelters.Add(__instance);
        }
    }

    [HarmonyPatch(typeof(Fireplace), "Awake")]
    internal static class FireplaceAwakePatch
    {
        static void Postfix(Fireplace __instance)
        {
            if (!AutoFeeder.Fireplaces.Contains(__instance))
                AutoFeeder.Fireplaces.Add(__instance);
        }
    }

    [HarmonyPatch(typeof(Fermenter), "Awake")]
    internal static class FermenterAwakePatch
    {
        static void Postfix(Fermenter __instance)
        {
            if (!AutoFeeder.Fermenters.Contains(__instance))
                AutoFeeder.Fermenters.Add(__instance);
        }
    }
}
