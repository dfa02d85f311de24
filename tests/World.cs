using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using TMPro;
using UnityEngine;
using Xunit;

// The plug-in's state and Harmony's patches are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RenveZo.Tests
{
    /// <summary>
    /// The plug-in is loaded once for the run, as the loader does; each test then builds a small
    /// world around the local player at the origin and destroys it when done.
    /// </summary>
    internal sealed class World : IDisposable
    {
        private readonly List<GameObject> m_objects = new List<GameObject>();

        static World()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(typeof(RenveZoPlugin), typeof(BepInPlugin));
            Chainloader.PluginInfos[meta.GUID] = new PluginInfo { Metadata = meta };
            new GameObject("BepInEx").AddComponent<RenveZoPlugin>();
        }

        public World()
        {
            // Lets the plug-in's caches of the last world expire; with no player the tick does nothing.
            Time.Frame(1f);
            Game.m_worldLevel = 0;
            Place<Game>("_GameMain", 0f);
            Db = Place<ObjectDB>("ObjectDB", 0f);
            Player = Place<Player>("Player", 0f);
        }

        public Player Player { get; }

        public ObjectDB Db { get; }

        public Inventory Carried => Player.GetInventory();

        public ItemDrop Item(string prefab)
        {
            var drop = Place<ItemDrop>(prefab, 0f);
            drop.m_itemData.m_shared.m_name = "$item_" + prefab.ToLowerInvariant();
            return drop;
        }

        /// <summary>
        /// A networked object at x metres from the player.
        /// </summary>
        public T Place<T>(string prefab, float x) where T : Component, new()
        {
            var go = new GameObject(prefab);
            m_objects.Add(go);
            go.transform.position = new Vector3(x, 0f, 0f);
            go.AddComponent<ZNetView>();
            return go.AddComponent<T>();
        }

        public Container Chest(float x, ItemDrop item, int amount)
        {
            var chest = Place<Container>("piece_chest_wood", x);
            chest.GetInventory().AddItem(item.gameObject, amount);
            return chest;
        }

        /// <summary>
        /// A wall that needs that much stone, all of it in a chest 3 m away.
        /// </summary>
        public Piece StoneWall(int stone, out Container chest)
        {
            var item = Item("Stone");
            chest = Chest(3f, item, stone);
            var piece = Place<Piece>("stone_wall", 2f);
            piece.m_resources = new[] { Req(item, stone) };
            return piece;
        }

        /// <summary>
        /// A carried axe worn to 30 of 100, and the workbench 3 m away that makes it.
        /// </summary>
        public ItemDrop.ItemData WornAxe(out CraftingStation workbench, out Recipe recipe)
        {
            var axe = Item("Axe");
            var worn = Carried.AddItem(axe.gameObject, 1);
            worn.m_durability = 30f;
            workbench = Place<CraftingStation>("piece_workbench", 3f);
            workbench.m_name = "$piece_workbench";
            recipe = new Recipe { m_item = axe, m_craftingStation = workbench };
            Db.m_recipes.Add(recipe);
            return worn;
        }

        public static ZDO Zdo(Component c) => c.GetComponent<ZNetView>().GetZDO();

        public static Piece.Requirement Req(ItemDrop item, int amount) => new Piece.Requirement { m_resItem = item, m_amount = amount };

        /// <summary>
        /// The amount text of a recipe's requirement line, as the crafting window shows it.
        /// </summary>
        public string RequirementText(Piece.Requirement req)
        {
            var element = new GameObject("req");
            var amount = new GameObject("res_amount").AddComponent<TMP_Text>();
            amount.transform.SetParent(element.transform);
            InventoryGui.SetupRequirement(element.transform, req, Player);
            return amount.text;
        }

        /// <summary>
        /// What the plug-in logged and the player was told while the action ran.
        /// </summary>
        public static string Output(Action action)
        {
            var old = Console.Out;
            var writer = new StringWriter();
            Console.SetOut(writer);
            try { action(); }
            finally { Console.SetOut(old); }
            return writer.ToString();
        }

        public void Dispose()
        {
            foreach (var go in m_objects)
                UnityEngine.Object.Destroy(go);
        }
    }
}
