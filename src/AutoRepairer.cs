/*
 * When enabled, repairs the local player's worn items to full durability if a repair-capable
 * crafting station within the configured radius is usable by the player and accepts the item. Each
 * repair raises the crafting skill and shows the game's repaired message.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace RenveZo
{
    internal static class AutoRepairer
    {
        /// <summary>
        /// A reused buffer, cleared before each fill so no list is allocated per tick.
        /// </summary>
        private static readonly List<ItemDrop.ItemData> Worn = new List<ItemDrop.ItemData>();

        internal static void Tick()
        {
            if (!RenveZoPlugin.AutoRepair.Value)
                return;
            var p = Player.m_localPlayer;
            if (p == null || p.IsDead() || ObjectDB.instance == null)
                return;

            var maxR = RenveZoPlugin.AutoRepairRadius.Value;
            var r2 = maxR * maxR;
            var pos = p.transform.position;

            Worn.Clear();
            p.GetInventory().GetWornItems(Worn);
            if (Worn.Count == 0)
                return;

            // Every station in range is checked; an item repaired at one station is skipped at the
            // next by the durability test.
            foreach (var st in CraftingStation.Instances)
            {
                if (st == null || !st.m_canRepair) continue;
                if ((st.transform.position - pos).sqrMagnitude > r2) continue;
                if (!st.CheckUsable(p, false)) continue;

                foreach (var item in Worn)
                {
                    if (item.m_durability >= item.GetMaxDurability())
                        continue;
                    if (!CanRepair(item, st)) continue;
                    // The skill gain is the missing fraction, computed before the reset: 30 of 120
                    // durability gives 0.75.
                    p.RaiseSkill(Skills.SkillType.Crafting, 1f - item.m_durability / item.GetMaxDurability());
                    item.m_durability = item.GetMaxDurability();
                    p.Message(MessageHud.MessageType.TopLeft,
                        Localization.instance.Localize("$msg_repaired", item.m_shared.m_name));
                }
            }
        }

        /// <summary>
        /// The recipe's repair station or crafting station must share this station's m_name, unless
        /// the item's world level is below the game's, in which case any station passes. The
        /// station level, capped at 4, must then reach the recipe's minimum.
        /// </summary>
        private static bool CanRepair(ItemDrop.ItemData item, CraftingStation st)
        {
            if (item?.m_shared == null || !item.m_shared.m_canBeReparied)
                return false;
            var r = ObjectDB.instance.GetRecipe(item);
            if (r == null || (r.m_craftingStation == null && r.m_repairStation == null))
                return false;
            var stationOk = (r.m_repairStation != null && r.m_repairStation.m_name == st.m_name) ||
                            (r.m_craftingStation != null && r.m_craftingStation.m_name == st.m_name) ||
                            item.m_worldLevel < Game.m_worldLevel;
            if (!stationOk)
                return false;
            return Mathf.Min(st.GetLevel(true), 4) >= r.m_minStationLevel;
        }
    }
}
