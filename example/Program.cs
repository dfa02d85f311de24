/*
 * Runs a console walk-through of the mod outside the game. It registers and wakes the plug-in,
 * fills in a few localization words, then builds a player, two chests and several stations in a
 * row along the x axis. It then drives one craft, one manual smelter load and three one-second
 * ticks, and prints every inventory after each step. All objects share one scene, so each step
 * sees what the earlier steps took from the chests.
 */
using System;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace RenveZo.Example
{
    /// <summary>
    /// Does the host's part: loads the plug-in as BepInEx would, builds a small base as the game
    /// would, lets the player act and prints what each step changed.
    /// </summary>
    internal static class Program
    {
        private static void Main()
        {
            // The plug-in's own BepInPlugin attribute supplies its GUID and name. Entering it in
            // Chainloader.PluginInfos makes it look loaded, and adding the component runs its
            // Awake. That Awake binds the settings and applies the patches before any game object
            // below wakes.
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(typeof(RenveZoPlugin), typeof(BepInPlugin));
            Chainloader.PluginInfos[meta.GUID] = new PluginInfo { Metadata = meta };
            new GameObject("BepInEx").AddComponent<RenveZoPlugin>();

            // The keys carry no dollar sign here. Item builds names such as "$item_wood", which
            // Localize turns into these words, and "$1" in msg_repaired takes the repaired item's
            // name.
            foreach (var (key, text) in new[]
            {
                ("item_wood", "Дерево"), ("item_stone", "Камень"), ("item_copperore", "Медная руда"),
                ("item_copper", "Медь"), ("item_coal", "Уголь"), ("item_meadbase", "Основа медовухи"),
                ("item_mead", "Медовуха"), ("item_axe", "Топор"), ("item_club", "Дубина"), ("msg_repaired", "Отремонтировано: $1"),
            })
                Localization.instance.AddWord(key, text);

            new GameObject("_GameMain").AddComponent<Game>();
            var db = new GameObject("ObjectDB").AddComponent<ObjectDB>();
            var wood = Item("Wood");
            var stone = Item("Stone");
            var ore = Item("CopperOre");
            var coal = Item("Coal");
            var meadBase = Item("MeadBase");
            var axe = Item("Axe");

            // The player stands at x 0, so both chests (x 3 and 6) and every station lie inside
            // the default 20 m radii.
            var player = Place<Player>("Player", 0f);
            var inv = player.GetInventory();
            inv.AddItem(wood.gameObject, 2);
            // The returned item is kept so its durability can be read after the ticks; 40 leaves
            // auto-repair something to do.
            var worn = inv.AddItem(axe.gameObject, 1);
            worn.m_durability = 40f;

            var chestA = Place<Container>("piece_chest_wood", 3f);
            chestA.GetInventory().AddItem(wood.gameObject, 10);
            chestA.GetInventory().AddItem(stone.gameObject, 5);
            chestA.GetInventory().AddItem(ore.gameObject, 5);
            var chestB = Place<Container>("piece_chest_wood", 6f);
            chestB.GetInventory().AddItem(wood.gameObject, 5);
            chestB.GetInventory().AddItem(coal.gameObject, 5);
            chestB.GetInventory().AddItem(meadBase.gameObject, 3);

            var workbench = Place<CraftingStation>("piece_workbench", 2f);
            workbench.m_name = "$piece_workbench";
            // This recipe is registered in the database and names the workbench as its station,
            // which gives the worn axe a station that can repair it.
            db.m_recipes.Add(new Recipe { m_item = axe, m_craftingStation = workbench });
            // The club recipe is never added to the database; it is only handed to the GUI below.
            var recipe = new Recipe
            {
                m_item = Item("Club"),
                m_craftingStation = workbench,
                m_resources = new[]
                {
                    new Piece.Requirement { m_resItem = wood, m_amount = 5 },
                    new Piece.Requirement { m_resItem = stone, m_amount = 2 },
                },
            };

            var smelter = Place<Smelter>("smelter", 4f);
            smelter.m_fuelItem = coal;
            smelter.m_conversion.Add(new ItemConversion { m_from = ore, m_to = Item("Copper") });
            var fire = Place<Fireplace>("fire_pit", 5f);
            fire.m_fuelItem = wood;
            // The fire starts with 2 fuel; the tests show auto-feed tops up only a fire that
            // already burns.
            fire.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_fuel, 2f);
            var fermenter = Place<Fermenter>("fermenter", 7f);
            // Two seconds is short enough to finish within the three seconds the loop below runs.
            fermenter.m_fermentationDuration = 2f;
            fermenter.m_conversion.Add(new ItemConversion { m_from = meadBase, m_to = Item("Mead") });

            Console.WriteLine("В начале:");
            Show(player, chestA, chestB);

            // SetupRequirement fills a child named "res_amount". With 2 wood carried and 10 + 5 in
            // the chests, the line reads "5/2+15".
            var element = new GameObject("req");
            var amount = new GameObject("res_amount");
            amount.transform.SetParent(element.transform);
            var amountText = amount.AddComponent<TMP_Text>();
            InventoryGui.SetupRequirement(element.transform, recipe.m_resources[0], player);
            Console.WriteLine($"\nТребование «{Name(wood)}» в рецепте дубины: {amountText.text}");

            var gui = new GameObject("InventoryGui").AddComponent<InventoryGui>();
            gui.m_selectedRecipe = recipe;
            // The club needs 5 wood and 2 stone. The 2 carried wood go first, and the other 3 wood
            // and both stone come from the chests.
            gui.DoCrafting(player);
            Console.WriteLine("\nПосле крафта дубины (5 дерева, 2 камня):");
            Show(player, chestA, chestB);

            // The player carries no ore, so the piece comes from chest A.
            smelter.OnAddOre(player);
            Console.WriteLine($"\nРуда в плавильню вручную: очередь {Zdo(smelter).GetInt(ZDOVars.s_queued)}");
            Show(player, chestA, chestB);

            Console.WriteLine("\nТри секунды игры (автозагрузка и авторемонт раз в секунду):");
            // Each Time.Frame(1f) moves game time on by a second, so the plug-in's Update runs one
            // feed and one repair tick per pass.
            for (var i = 0; i < 3; i++)
            {
                Time.Frame(1f);
                Console.WriteLine($"  {Time.time:0} с: плавильня — топливо {Zdo(smelter).GetFloat(ZDOVars.s_fuel)}, " +
                                  $"очередь {Zdo(smelter).GetInt(ZDOVars.s_queued)}; костёр — топливо " +
                                  $"{Zdo(fire).GetFloat(ZDOVars.s_fuel)}; ферментер — " +
                                  $"{Traverse.Create(fermenter).Method("GetStatus").GetValue()}");
            }
            Show(player, chestA, chestB);
            Console.WriteLine($"Прочность старого топора: {worn.m_durability}/{worn.GetMaxDurability()}, " +
                              $"навык крафта +{player.GetSkills().GetSkillLevel(Skills.SkillType.Crafting):0.0}");
        }

        /// <summary>
        /// "CopperOre" becomes "$item_copperore", which matches a key added in Main.
        /// </summary>
        private static ItemDrop Item(string prefab)
        {
            var drop = new GameObject(prefab).AddComponent<ItemDrop>();
            drop.m_itemData.m_shared.m_name = "$item_" + prefab.ToLowerInvariant();
            return drop;
        }

        /// <summary>
        /// A networked object of the base, on one line with the player.
        /// </summary>
        private static T Place<T>(string prefab, float x) where T : Component, new()
        {
            // ZNetView is added before T, so it already exists when T's Awake runs. For a
            // Container, that Awake also enters the chest into RenveZoPlugin.Containers through
            // the patch.
            var go = new GameObject(prefab);
            go.transform.position = new Vector3(x, 0f, 0f);
            go.AddComponent<ZNetView>();
            return go.AddComponent<T>();
        }

        private static ZDO Zdo(Component c) => c.GetComponent<ZNetView>().GetZDO();

        private static string Name(ItemDrop item) => Localization.instance.Localize(item.m_itemData.m_shared.m_name);

        private static void Show(Player player, Container chestA, Container chestB)
        {
            foreach (var (who, inv) in new[]
            {
                ("Игрок", player.GetInventory()), ("Сундук 1", chestA.GetInventory()), ("Сундук 2", chestB.GetInventory()),
            })
                Console.WriteLine($"  {who}: " + string.Join(", ", inv.GetAllItems().Select(i =>
                    $"{Localization.instance.Localize(i.m_shared.m_name)} ×{i.m_stack}")));
        }
    }
}
