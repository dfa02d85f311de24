/*
 * Lets the game's crafting, building and station code treat items in nearby usable containers as
 * if they were in the local player's inventory. The scope patches wrap selected game methods with
 * Enter and Exit. While the shared depth counter is above zero, the Inventory patches add
 * container counts to the player's counts, hand out container items, and move removals the
 * player's own stacks cannot cover to the containers. The nearby list and the counts are cached
 * for half a second and dropped after every take. TryTakeOne and TryGetCounts work outside any
 * scope and serve the auto-feeder and the requirement display.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace RenveZo
{
    internal static class CraftFromContainers
    {
        /// <summary>
        /// Scope depth, kept separately per thread; each nested scoped call adds one, and zero
        /// means no scope is open.
        /// </summary>
        [ThreadStatic]
        private static int _depth;

        /// <summary>
        /// Null until FeatureOn first runs; the plugin scan then happens once and its result is
        /// kept.
        /// </summary>
        private static bool? _conflict;

        /// <summary>
        /// While a FindCookableItem call is running, GetItemPostfix offers chest items only on the
        /// second pass, so the game searches the player's own items first.
        /// </summary>
        internal static int FindCookableDepth;
        internal static bool FindCookableSecondPass;

        internal static bool IsActiveFor(Inventory inv) => Active(inv);

        internal static void Enter() => _depth++;

        /// <summary>
        /// The depth never drops below zero; when the outermost scope closes, the item-to-container
        /// map is cleared so no stale item references outlive the scope.
        /// </summary>
        internal static void Exit()
        {
            if (_depth > 0)
                _depth--;
            if (_depth == 0)
                ItemSource.Clear();
        }

        /// <summary>
        /// Requires CraftEnabled. On first use it scans the loaded plugins once; a match on the
        /// checked substring in a name or GUID turns the feature off for the session with a single
        /// warning, so the same resources are not counted twice.
        /// </summary>
        private static bool FeatureOn
        {
            get
            {
                if (!RenveZoPlugin.CraftEnabled.Value)
                    return false;
                if (!_conflict.HasValue)
                {
                    _conflict = false;
                    foreach (var info in Chainloader.PluginInfos.Values)
                    {
                        var meta = info?.Metadata;
                        if (meta == null) continue;
                        if ((meta.Name != null && meta.Name.IndexOf("CraftyBoxes", StringComparison.OrdinalIgnoreCase) >= 0) ||
                            (meta.GUID != null && meta.GUID.IndexOf("CraftyBoxes", StringComparison.OrdinalIgnoreCase) >= 0))
                        {
                            _conflict = true;
                            RenveZoPlugin.Log.LogWarning(
                                "Обнаружен AzuCraftyBoxes — крафт из сундуков RenveZo отключён, чтобы не было двойного учёта ресурсов. Отключите один из модов.");
                            break;
                        }
                    }
                }
                return !_conflict.Value;
            }
        }

        /// <summary>
        /// True only inside a scope and only for the local player's own inventory; container
        /// inventories and every other inventory get no extra items.
        /// </summary>
        private static bool Active(Inventory inv)
        {
            if (_depth <= 0 || inv == null)
                return false;
            var p = Player.m_localPlayer;
            if (p == null || inv != p.GetInventory())
                return false;
            return FeatureOn;
        }

        private static float _nearbyTime = -1f;
        private static readonly List<Container> Nearby = new List<Container>();

        /// <summary>
        /// The list is reused for CacheTime seconds, and a clock that went backward also forces a
        /// rebuild. Callers get the shared list, so TakeFromContainers copies it before walking it.
        /// </summary>
        private static List<Container> GetNearby()
        {
            var now = Time.time;
            if (now - _nearbyTime < CacheTime && now >= _nearbyTime)
                return Nearby;
            _nearbyTime = now;
            Nearby.Clear();

            var p = Player.m_localPlayer;
            if (p == null)
                return Nearby;
            var pos = p.transform.position;
            var r2 = RenveZoPlugin.CraftRadius.Value * RenveZoPlugin.CraftRadius.Value;
            // With no Game instance, IsUsable is asked with player ID 0.
            var playerId = Game.instance != null ? Game.instance.GetPlayerProfile().GetPlayerID() : 0L;

            var byDistance = new List<KeyValuePair<float, Container>>();
            var containers = RenveZoPlugin.Containers;
            // Destroyed containers are pruned from the plugin's shared list while it is walked.
            for (var i = containers.Count - 1; i >= 0; i--)
            {
                var c = containers[i];
                if (c == null)
                {
                    containers.RemoveAt(i);
                    continue;
                }
                var d = (c.transform.position - pos).sqrMagnitude;
                if (d > r2 || !RenveZoPlugin.IsUsable(c, playerId))
                    continue;
                byDistance.Add(new KeyValuePair<float, Container>(d, c));
            }
            // Nearest first, so counts and takes reach the closest containers before farther ones.
            byDistance.Sort((a, b) => a.Key.CompareTo(b.Key));
            foreach (var kv in byDistance)
                Nearby.Add(kv.Value);
            return Nearby;
        }

        internal static readonly AccessTools.FieldRef<Container, ZNetView> ContainerNView =
            AccessTools.FieldRefAccess<Container, ZNetView>("m_nview");

        /// <summary>
        /// May be null if the method is not found; the call below uses ?. for that case.
        /// </summary>
        private static readonly MethodInfo ContainerLoad = AccessTools.Method(typeof(Container), "Load");

        private const float CacheTime = 0.5f;

        private static float _countTime = -1f;
        private static readonly Dictionary<string, int> CountCache = new Dictionary<string, int>();

        /// <summary>
        /// Resetting both stamps makes the next GetNearby and CountInContainers calls rebuild from
        /// current contents.
        /// </summary>
        private static void Invalidate()
        {
            _nearbyTime = -1f;
            _countTime = -1f;
            CountCache.Clear();
        }

        /// <summary>
        /// A null name, a negative quality or a false worldLevel each turn that filter off; a true
        /// worldLevel rejects items below the game's world level.
        /// </summary>
        private static bool Matches(ItemDrop.ItemData item, string name, int quality, bool worldLevel)
        {
            if (item?.m_shared == null)
                return false;
            if (name != null && item.m_shared.m_name != name)
                return false;
            if (quality >= 0 && item.m_quality != quality)
                return false;
            if (worldLevel && item.m_worldLevel < Game.m_worldLevel)
                return false;
            return true;
        }

        private static int CountDirect(Inventory inv, string name, int quality, bool worldLevel)
        {
            var n = 0;
            foreach (var item in inv.GetAllItems())
                if (Matches(item, name, quality, worldLevel))
                    n += item.m_stack;
            return n;
        }

        /// <summary>
        /// Totals are cached per filter under a key such as "X|2|1" for name X, quality 2 and world
        /// level on, and the whole cache is dropped once it is CacheTime old.
        /// </summary>
        private static int CountInContainers(string name, int quality, bool worldLevel)
        {
            if (name == null)
                return 0;
            var now = Time.time;
            if (now - _countTime >= CacheTime || now < _countTime)
            {
                _countTime = now;
                CountCache.Clear();
            }
            var key = name + '|' + quality + '|' + (worldLevel ? 1 : 0);
            if (CountCache.TryGetValue(key, out var cached))
                return cached;

            var total = 0;
            foreach (var c in GetNearby())
            {
                var inv = c != null ? c.GetInventory() : null;
                if (inv != null)
                    total += CountDirect(inv, name, quality, worldLevel);
            }
            CountCache[key] = total;
            return total;
        }

        /// <summary>
        /// Works outside any scope, for display; both counts ignore quality and world level, and
        /// both stay 0 when false is returned.
        /// </summary>
        internal static bool TryGetCounts(string name, out int inInventory, out int inChests)
        {
            inInventory = 0;
            inChests = 0;
            var p = Player.m_localPlayer;
            if (p == null || name == null || !FeatureOn)
                return false;
            inInventory = CountDirect(p.GetInventory(), name, -1, false);
            inChests = CountInContainers(name, -1, false);
            return true;
        }

        /// <summary>
        /// The cached count rules out empty cases without touching containers; success means the
        /// single item was actually removed, leaving a remainder of 0.
        /// </summary>
        internal static bool TryTakeOne(string name)
        {
            if (!FeatureOn || name == null)
                return false;
            if (CountInContainers(name, -1, false) <= 0)
                return false;
            return TakeFromContainers(name, 1, -1, false, null) == 0;
        }

        /// <summary>
        /// A container that another client owns and has marked in use is skipped. Otherwise
        /// ownership is claimed before the container's Load method is invoked, and any exception
        /// from Load is ignored.
        /// </summary>
        private static bool PrepareForWrite(Container c)
        {
            if (c == null)
                return false;
            var nview = ContainerNView(c);
            if (nview == null || !nview.IsValid())
                return false;
            if (!nview.IsOwner())
            {
                if (nview.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1)
                    return false;
                nview.ClaimOwnership();
            }
            try { ContainerLoad?.Invoke(c, null); }
            catch (Exception) { }
            return c.GetInventory() != null;
        }

        /// <summary>
        /// Returns how many could not be taken. Each container gives min(have, amount): needing 5
        /// with 3 in the first and 4 in the second takes 3, then 2, and returns 0. The preferred
        /// container goes first, and the caches are cleared afterwards because contents changed.
        /// </summary>
        private static int TakeFromContainers(string name, int amount, int quality, bool worldLevel, Container preferred = null)
        {
            if (amount <= 0)
                return 0;
            // Forces a fresh nearby list so the take works on current containers, not a cached
            // list.
            _nearbyTime = -1f;
            var list = new List<Container>(GetNearby());
            if (preferred != null)
            {
                list.Remove(preferred);
                list.Insert(0, preferred);
            }
            foreach (var c in list)
            {
                if (amount <= 0) break;
                if (!PrepareForWrite(c)) continue;
                var inv = c.GetInventory();
                var have = CountDirect(inv, name, quality, worldLevel);
                if (have <= 0) continue;
                var take = Mathf.Min(have, amount);
                inv.RemoveItem(name, take, quality, worldLevel);
                amount -= take;
            }
            Invalidate();
            return amount;
        }

        /// <summary>
        /// Adds the chest total, filtered by the same name, quality and world level, to the game's
        /// count for the player's inventory.
        /// </summary>
        internal static void CountItemsPostfix(Inventory inv, string name, int quality, bool matchWorldLevel, ref int result)
        {
            if (!Active(inv)) return;
            result += CountInContainers(name, quality, matchWorldLevel);
        }

        /// <summary>
        /// Only turns false into true; quality is not filtered here.
        /// </summary>
        internal static void HaveItemPostfix(Inventory inv, string name, bool matchWorldLevel, ref bool result)
        {
            if (result || !Active(inv))
                return;
            result = CountInContainers(name, -1, matchWorldLevel) > 0;
        }

        /// <summary>
        /// Links each container item handed out by GetItemPostfix to its container, so a later
        /// removal by reference knows where to take from; Exit clears the map when the outermost
        /// scope closes.
        /// </summary>
        private static readonly Dictionary<ItemDrop.ItemData, Container> ItemSource =
            new Dictionary<ItemDrop.ItemData, Container>();

        /// <summary>
        /// Runs only when the player's inventory found nothing. Returns the first matching item of
        /// the nearest container, matching by drop prefab name or by shared name as the caller
        /// asks, and skips items without a drop prefab.
        /// </summary>
        internal static void GetItemPostfix(Inventory inv, string name, int quality, bool isPrefabName, ref ItemDrop.ItemData result)
        {
            if (result != null || !Active(inv) || name == null)
                return;
            if (FindCookableDepth > 0 && !FindCookableSecondPass)
                return;
            foreach (var c in GetNearby())
            {
                var chestInv = c != null ? c.GetInventory() : null;
                if (chestInv == null)
                    continue;
                foreach (var item in chestInv.GetAllItems())
                {
                    if (item?.m_shared == null) continue;
                    var match = isPrefabName
                        ? item.m_dropPrefab != null && item.m_dropPrefab.name == name
                        : item.m_shared.m_name == name;
                    if (!match) continue;
                    if (quality >= 0 && item.m_quality != quality) continue;
                    if (item.m_dropPrefab == null) continue;
                    ItemSource[item] = c;
                    result = item;
                    return;
                }
            }
        }

        /// <summary>
        /// Cuts amount to what the player holds so the game removes only that, then takes the rest
        /// from chests: asking for 10 with 4 on hand leaves amount at 4 and takes 6 from
        /// containers. If the player holds enough, nothing changes; any shortfall is logged.
        /// </summary>
        internal static void RemoveByNamePrefix(Inventory inv, string name, ref int amount, int itemQuality, bool worldLevelBased)
        {
            if (amount <= 0 || !Active(inv))
                return;
            int onPerson = CountDirect(inv, name, itemQuality, worldLevelBased);
            if (onPerson >= amount)
                return;
            int rest = amount - onPerson;
            amount = onPerson;
            var left = TakeFromContainers(name, rest, itemQuality, worldLevelBased);
            if (left > 0)
                RenveZoPlugin.Log.LogWarning($"Не удалось списать {left} x {name} из сундуков.");
        }

        /// <summary>
        /// Returning true lets the game's removal run and false skips it. Items in the player's
        /// inventory are left to the game. Other items are traced to their container through
        /// ItemSource or by searching nearby containers, then removed by shared name and quality,
        /// starting with that container. The amount is at least 1 and at most the stack, so asking
        /// for 5 from a stack of 3 takes 3; the result is true when anything was taken.
        /// </summary>
        internal static bool RemoveByRefPrefix(Inventory inv, ItemDrop.ItemData item, int amount, ref bool result)
        {
            if (item == null || !Active(inv))
                return true;
            if (inv.GetAllItems().Contains(item))
                return true;
            ItemSource.TryGetValue(item, out var src);
            if (src == null)
            {
                foreach (var c in GetNearby())
                {
                    if (c != null && c.GetInventory() != null && c.GetInventory().GetAllItems().Contains(item))
                    {
                        src = c;
                        break;
                    }
                }
            }
            if (src == null)
                return true;

            ItemSource.Remove(item);
            var want = Mathf.Max(1, Mathf.Min(amount, item.m_stack));
            var left = TakeFromContainers(item.m_shared.m_name, want, item.m_quality, false, src);
            result = left < want;
            return false;
        }
    }

    /// <summary>
    /// The prefix at lowest priority and the postfix at highest keep the scope close around the
    /// game method, so higher-priority prefixes run before Enter and lower-priority postfixes run
    /// after Exit. The postfix clears __state, so the finalizer calls Exit only when an exception
    /// skipped the postfix, and Exit runs once per call.
    /// </summary>
    [HarmonyPatch]
    internal static class CraftScopes
    {
        /// <summary>
        /// Both HaveRequirements overloads are chosen by parameter types, one taking a recipe and
        /// one taking a piece.
        /// </summary>
        static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(Player), "HaveRequirements",
                new[] { typeof(Recipe), typeof(bool), typeof(int), typeof(int) });
            yield return AccessTools.Method(typeof(Player), "HaveRequirements",
                new[] { typeof(Piece), typeof(Player.RequirementMode) });
            yield return AccessTools.Method(typeof(Player), "GetFirstRequiredItem");
            yield return AccessTools.Method(typeof(Player), "ConsumeResources");
            yield return AccessTools.Method(typeof(InventoryGui), "SetupRequirement");
            yield return AccessTools.Method(typeof(InventoryGui), "DoCrafting");
        }

        [HarmonyPriority(Priority.Last)]
        static void Prefix(out bool __state) { CraftFromContainers.Enter(); __state = true; }

        [HarmonyPriority(Priority.First)]
        static void Postfix(ref bool __state) { if (__state) { __state = false; CraftFromContainers.Exit(); } }

        static void Finalizer(bool __state) { if (__state) CraftFromContainers.Exit(); }
    }

    /// <summary>
    /// Opens the same scope around station interactions; methods that are not found are left out.
    /// </summary>
    [HarmonyPatch]
    internal static class StationScopes
    {
        static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (var m in new[]
            {
                AccessTools.Method(typeof(Smelter), "OnAddOre"),
                AccessTools.Method(typeof(Smelter), "OnAddFuel"),
                AccessTools.Method(typeof(Fermenter), "Interact"),
                AccessTools.Method(typeof(Fireplace), "Interact"),
            })
            {
                if (m != null)
                    yield return m;
            }
        }

        [HarmonyPriority(Priority.Last)]
        static void Prefix(out bool __state) { CraftFromContainers.Enter(); __state = true; }

        [HarmonyPriority(Priority.First)]
        static void Postfix(ref bool __state) { if (__state) { __state = false; CraftFromContainers.Exit(); } }

        static void Finalizer(bool __state) { if (__state) CraftFromContainers.Exit(); }
    }

    /// <summary>
    /// During the game's first FindCookableItem run, GetItem offers only the player's own items. If
    /// that run finds nothing for the local player's inventory inside a scope, the postfix calls
    /// the patched method again with SecondPass set, so GetItemPostfix may offer chest items. The
    /// nested call's postfix sees the flag and returns, which ends the recursion. The flag is reset
    /// in finally, and the finalizer lowers the depth even when the method throws.
    /// </summary>
    [HarmonyPatch]
    internal static class FindCookableItemPatch
    {
        static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (var m in new[]
            {
                AccessTools.Method(typeof(Smelter), "FindCookableItem"),
                AccessTools.Method(typeof(Fermenter), "FindCookableItem"),
            })
            {
                if (m != null)
                    yield return m;
            }
        }

        static void Prefix() => CraftFromContainers.FindCookableDepth++;

        static void Postfix(object __instance, Inventory inventory, MethodBase __originalMethod, ref ItemDrop.ItemData __result)
        {
            if (__result != null ||
                CraftFromContainers.FindCookableSecondPass ||
                !CraftFromContainers.IsActiveFor(inventory))
                return;

            CraftFromContainers.FindCookableSecondPass = true;
            try
            {
                // If the second pass throws, the exception is dropped and the result stays null.
                __result = __originalMethod.Invoke(__instance, new object[] { inventory }) as ItemDrop.ItemData;
            }
            catch (Exception)
            {
            }
            finally
            {
                CraftFromContainers.FindCookableSecondPass = false;
            }
        }

        static void Finalizer()
        {
            if (CraftFromContainers.FindCookableDepth > 0)
                CraftFromContainers.FindCookableDepth--;
        }
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.CountItems))]
    internal static class InventoryCountItemsPatch
    {
        static void Postfix(Inventory __instance, string name, int quality, bool matchWorldLevel, ref int __result) =>
            CraftFromContainers.CountItemsPostfix(__instance, name, quality, matchWorldLevel, ref __result);
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.HaveItem), new[] { typeof(string), typeof(bool) })]
    internal static class InventoryHaveItemPatch
    {
        static void Postfix(Inventory __instance, string name, bool matchWorldLevel, ref bool __result) =>
            CraftFromContainers.HaveItemPostfix(__instance, name, matchWorldLevel, ref __result);
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.GetItem), new[] { typeof(string), typeof(int), typeof(bool) })]
    internal static class InventoryGetItemPatch
    {
        static void Postfix(Inventory __instance, string name, int quality, bool isPrefabName, ref ItemDrop.ItemData __result) =>
            CraftFromContainers.GetItemPostfix(__instance, name, quality, isPrefabName, ref __result);
    }

    /// <summary>
    /// Can shrink amount before the game's by-name removal runs.
    /// </summary>
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.RemoveItem), new[] { typeof(string), typeof(int), typeof(int), typeof(bool) })]
    internal static class InventoryRemoveByNamePatch
    {
        static void Prefix(Inventory __instance, string name, ref int amount, int itemQuality, bool worldLevelBased) =>
            CraftFromContainers.RemoveByNamePrefix(__instance, name, ref amount, itemQuality, worldLevelBased);
    }

    /// <summary>
    /// The whole stack is requested; a false return skips the game's removal for an item that is in
    /// a container.
    /// </summary>
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.RemoveItem), new[] { typeof(ItemDrop.ItemData) })]
    internal static class InventoryRemoveRefPatch
    {
        static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result) =>
            CraftFromContainers.RemoveByRefPrefix(__instance, item, item != null ? item.m_stack : 1, ref __result);
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.RemoveItem), new[] { typeof(ItemDrop.ItemData), typeof(int) })]
    internal static class InventoryRemoveRefAmountPatch
    {
        static bool Prefix(Inventory __instance, ItemDrop.ItemData item, int amount, ref bool __result) =>
            CraftFromContainers.RemoveByRefPrefix(__instance, item, amount, ref __result);
    }

    /// <summary>
    /// Removing one item asks the shared logic for exactly one.
    /// </summary>
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.RemoveOneItem))]
    internal static class InventoryRemoveOnePatch
    {
        static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result) =>
            CraftFromContainers.RemoveByRefPrefix(__instance, item, 1, ref __result);
    }
}
