/*
 * Sets up the mod. On load it binds seven settings, applies every Harmony patch in its assembly
 * and keeps a shared list of chests that the craft, feed and repair code walk. A postfix on
 * Container.Awake fills that list, and Update fires the feed and repair jobs once a second of game
 * time.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace RenveZo
{
    /// <summary>
    /// The loader creates this once: Awake binds the settings and applies every patch, and Update
    /// drives the auto-feed and auto-repair ticks.
    /// </summary>
    [BepInPlugin(Guid, "RenveZo", "1.0.0")]
    public class RenveZoPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Serves both as the plug-in GUID and as the Harmony id.
        /// </summary>
        internal const string Guid = "renvezo.valheim";

        internal static ConfigEntry<bool> CraftEnabled;
        internal static ConfigEntry<float> CraftRadius;
        internal static ConfigEntry<bool> ShowCounts;
        internal static ConfigEntry<bool> AutoFeed;
        internal static ConfigEntry<float> AutoFeedRadius;
        internal static ConfigEntry<bool> AutoRepair;
        internal static ConfigEntry<float> AutoRepairRadius;

        internal static ManualLogSource Log;

        /// <summary>
        /// Every chest that has woken, shared by all jobs; destroyed ones are pruned where it is
        /// walked.
        /// </summary>
        internal static readonly List<Container> Containers = new List<Container>();

        private float _nextTick;

        private void Awake()
        {
            Log = Logger;
            CraftEnabled = Config.Bind("Крафт", "CraftEnabled", true, "Крафт, строительство и загрузка станций из сундуков поблизости");
            // All three radii default to 20 m; the tests rely on a chest at 25 m being out of
            // reach.
            CraftRadius = Config.Bind("Крафт", "CraftRadius", 20f, "Радиус поиска сундуков, м");
            ShowCounts = Config.Bind("Крафт", "ShowCounts", true, "Показывать у требований рецепта: в инвентаре + в сундуках");
            AutoFeed = Config.Bind("Автозагрузка", "AutoFeed", true, "Подкладывать в плавильни, костры и ферментеры из сундуков");
            AutoFeedRadius = Config.Bind("Автозагрузка", "AutoFeedRadius", 20f, "Радиус автозагрузки станций, м");
            AutoRepair = Config.Bind("Авторемонт", "AutoRepair", true, "Чинить изношенные вещи у станций поблизости");
            AutoRepairRadius = Config.Bind("Авторемонт", "AutoRepairRadius", 20f, "Радиус авторемонта, м");
            // The settings are bound first, so patched code that runs from here on finds every
            // entry set.
            new Harmony(Guid).PatchAll(typeof(RenveZoPlugin).Assembly);
            Log.LogInfo("RenveZo загружен.");
        }

        /// <summary>
        /// Once a second of game time, not every frame.
        /// </summary>
        private void Update()
        {
            // _nextTick starts at 0, so the first Update ticks at once and each later tick comes
            // at least a second after the one before.
            if (Time.time < _nextTick)
                return;
            _nextTick = Time.time + 1f;
            // Within a tick, feeding runs before repair.
            AutoFeeder.Tick();
            AutoRepairer.Tick();
        }

        /// <summary>
        /// A chest counts only if it has a valid networked view and CheckAccess passes for
        /// playerId. The tests show another player's private chest failing this check.
        /// </summary>
        internal static bool IsUsable(Container c, long playerId)
        {
            var nview = CraftFromContainers.ContainerNView(c);
            return nview != null && nview.IsValid() && c.CheckAccess(playerId);
        }
    }

    [HarmonyPatch(typeof(Container), "Awake")]
    internal static class ContainerAwakePatch
    {
        static void Postfix(Container __instance)
        {
            // The Contains check keeps a single entry per chest, even if Awake runs twice for it.
            if (!RenveZoPlugin.Containers.Contains(__instance))
                RenveZoPlugin.Containers.Add(__instance);
        }
    }
}
