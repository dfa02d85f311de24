/*
 * Checks each player-facing job end to end in a fresh World. It covers crafting and building from
 * chests, the carried-plus-chest count on requirement lines, stations fed by hand and by tick,
 * auto-repair, the conflict shutdown and each setting switch. Every test builds its own objects
 * and disposes its world. Tests that change shared static state restore it in a finally block.
 */
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using Xunit;
using static RenveZo.Tests.World;

namespace RenveZo.Tests
{
    /// <summary>
    /// One test a job, each the way a player meets it.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// A chest with as many copper ore, coal, barley and wood each, a smelter of that ore and
        /// coal beside it, and the brew and fuel for a fermenter and a fire.
        /// </summary>
        private static (Container, Smelter, ItemConversion, ItemDrop) Stock(World w, int each)
        {
            var (ore, coal, barley, wood) = (w.Item("CopperOre"), w.Item("Coal"), w.Item("Barley"), w.Item("Wood"));
            // All four items share one chest at x 3, and the smelter stands at x 2, both within
            // reach of the player.
            var chest = w.Chest(3f, ore, each);
            foreach (var item in new[] { coal, barley, wood })
                chest.GetInventory().AddItem(item.gameObject, each);
            var smelter = w.Place<Smelter>("smelter", 2f);
            smelter.m_fuelItem = coal;
            smelter.m_conversion.Add(new ItemConversion { m_from = ore, m_to = w.Item("Copper") });
            // The mead conversion is returned rather than attached, so each test can give it to
            // the fermenters it builds.
            return (chest, smelter, new ItemConversion { m_from = barley, m_to = w.Item("Mead") }, wood);
        }

        [Fact]
        public void CraftingTakesCarriedMaterialsFirstAndTheRestFromAChest()
        {
            using var w = new World();
            var wood = w.Item("Wood");
            w.Carried.AddItem(wood.gameObject, 3);
            var chest = w.Chest(5f, wood, 10);
            var gui = w.Place<InventoryGui>("InventoryGui", 0f);
            gui.m_selectedRecipe = new Recipe { m_item = w.Item("Club"), m_resources = new[] { Req(wood, 5) } };

            // The club needs 5 wood and 3 are carried, so all 3 carried go and 2 more come from
            // the chest, which leaves 10 - 2 = 8.
            gui.DoCrafting(w.Player);

            Assert.Equal(0, w.Carried.CountItems("$item_wood"));
            Assert.Equal(8, chest.GetInventory().CountItems("$item_wood"));
            Assert.Equal(1, w.Carried.CountItems("$item_club"));
        }

        [Fact]
        public void BuildingUsesMaterialsThatAreOnlyInAChest()
        {
            using var w = new World();
            var piece = w.StoneWall(4, out var chest);

            Assert.True(w.Player.HaveRequirements(piece, Player.RequirementMode.CanBuild));
            // The wall's materials sit only in the chest, so consuming them must leave it empty.
            w.Player.ConsumeResources(piece.m_resources, 1);
            Assert.Empty(chest.GetInventory().GetAllItems());
        }

        [Fact]
        public void RequirementLineShowsCarriedPlusChestCounts()
        {
            using var w = new World();
            var wood = w.Item("Wood");
            w.Carried.AddItem(wood.gameObject, 3);
            w.Chest(4f, wood, 4);
            w.Chest(8f, wood, 5);

            // The format is needed/carried+chests: 5 needed, 3 carried, and 4 + 5 = 9 in the
            // chests.
            Assert.Equal("5/3+9", w.RequirementText(Req(wood, 5)));
        }

        [Fact]
        public void StationsFedByHandTakeFromChests()
        {
            using var w = new World();
            var (chest, smelter, brew, wood) = Stock(w, 2);
            var fermenter = w.Place<Fermenter>("fermenter", 2f);
            fermenter.m_conversion.Add(brew);
            var fire = w.Place<Fireplace>("fire_pit", 2f);
            fire.m_fuelItem = wood;

            // With 2 of each in the chest and nothing carried, each of the four hand actions takes
            // one from it, so every stack ends at 1.
            Assert.True(smelter.OnAddOre(w.Player));
            Assert.True(smelter.OnAddFuel(w.Player));
            Assert.True(fermenter.Interact(w.Player, false, false));
            Assert.True(fire.Interact(w.Player, false, false));

            Assert.Equal(1, Zdo(smelter).GetInt(ZDOVars.s_queued));
            Assert.Equal(1f, Zdo(smelter).GetFloat(ZDOVars.s_fuel));
            // The fermenter stores its content as the stable hash of the prefab name.
            Assert.Equal("Barley".GetStableHashCode(), Zdo(fermenter).GetInt(ZDOVars.s_content));
            Assert.Equal(1f, Zdo(fire).GetFloat(ZDOVars.s_fuel));
            Assert.All(chest.GetInventory().GetAllItems(), i => Assert.Equal(1, i.m_stack));

            // Carried ore goes first, even of a later conversion; chests only when none is carried.
            var tin = w.Item("TinOre");
            smelter.m_conversion.Add(new ItemConversion { m_from = tin, m_to = w.Item("Tin") });
            w.Carried.AddItem(tin.gameObject, 1);
            // Tin's conversion comes after copper's, yet the carried tin goes in, and the chest's
            // copper ore stays at 1.
            Assert.True(smelter.OnAddOre(w.Player));
            Assert.Empty(w.Carried.GetAllItems());
            Assert.Equal(1, chest.GetInventory().CountItems("$item_copperore"));
        }

        [Fact]
        public void TickFeedsStationsFromChestsAndTapsReadyFermenters()
        {
            using var w = new World();
            var (chest, smelter, brew, wood) = Stock(w, 5);
            var burning = w.Place<Fireplace>("fire_pit", 2f);
            burning.m_fuelItem = wood;
            // Only this fire is lit, so a tick must top it up and leave the unlit one at 0.
            Zdo(burning).Set(ZDOVars.s_fuel, 1f);
            var unlit = w.Place<Fireplace>("fire_pit", 2f);
            unlit.m_fuelItem = wood;
            var empty = w.Place<Fermenter>("fermenter", 2f);
            var ready = w.Place<Fermenter>("fermenter", 2f);
            foreach (var f in new[] { empty, ready })
            {
                // A duration of zero makes the ready fermenter's brew finish at once, so the tick
                // can tap it.
                f.m_fermentationDuration = 0f;
                f.m_conversion.Add(brew);
            }
            ready.GetComponent<ZNetView>().InvokeRPC("RPC_AddItem", "Barley".GetStableHashCode());

            // One tick moves ore and coal to the smelter, barley to the empty fermenter and wood
            // to the burning fire. Each takes one from a chest stack of 5, so every stack ends at
            // 4, while the tapped fermenter's content returns to 0.
            Time.Frame(1f);

            Assert.Equal(1f, Zdo(smelter).GetFloat(ZDOVars.s_fuel));
            Assert.Equal(1, Zdo(smelter).GetInt(ZDOVars.s_queued));
            Assert.Equal(2f, Zdo(burning).GetFloat(ZDOVars.s_fuel));
            Assert.Equal(0f, Zdo(unlit).GetFloat(ZDOVars.s_fuel));
            Assert.Equal("Barley".GetStableHashCode(), Zdo(empty).GetInt(ZDOVars.s_content));
            Assert.Equal(0, Zdo(ready).GetInt(ZDOVars.s_content));
            Assert.All(chest.GetInventory().GetAllItems(), i => Assert.Equal(4, i.m_stack));
        }

        [Fact]
        public void TickRepairsWornGearAtANearbyStation()
        {
            using var w = new World();
            Localization.instance.AddWord("msg_repaired", "Отремонтировано: $1");
            var worn = w.WornAxe(out _, out _);

            // Output captures what is written during the call. The axe shows as its token, since
            // only msg_repaired was given a word.
            var told = Output(() => Time.Frame(1f));

            Assert.Equal(100f, worn.m_durability);
            // The repair also raises the crafting skill; the level is compared to three decimal
            // places.
            Assert.Equal(0.7f, w.Player.GetSkills().GetSkillLevel(Skills.SkillType.Crafting), 3);
            Assert.Contains("Отремонтировано: $item_axe", told);
        }

        [Fact]
        public void ConflictingPluginTurnsChestCraftingOffWithAWarning()
        {
            using var w = new World();
            var piece = w.StoneWall(4, out _);
            // Setting _conflict to null before and after makes the check start fresh here and
            // leaves no result behind for later tests.
            var conflict = AccessTools.Field(typeof(CraftFromContainers), "_conflict");
            conflict.SetValue(null, null);
            // A plug-in registered under this GUID counts as a conflict: building from the chest
            // then fails and a warning is logged.
            Chainloader.PluginInfos["test.craftyboxes"] = new PluginInfo { Metadata = new BepInPlugin("test.craftyboxes", "CraftyBoxes", "1.0") };
            try
            {
                var log = Output(() => Assert.False(w.Player.HaveRequirements(piece, Player.RequirementMode.CanBuild)));
                Assert.Contains("[Warning", log);
                Assert.Contains("крафт из сундуков RenveZo отключён", log);
            }
            finally
            {
                Chainloader.PluginInfos.Remove("test.craftyboxes");
                conflict.SetValue(null, null);
            }
        }

        [Fact]
        public void EachFeatureSwitchedOffDoesNothing()
        {
            using var w = new World();
            var (wood, coal) = (w.Item("Wood"), w.Item("Coal"));
            w.Carried.AddItem(wood.gameObject, 3);
            var chest = w.Chest(3f, wood, 9);
            chest.GetInventory().AddItem(coal.gameObject, 5);
            var smelter = w.Place<Smelter>("smelter", 2f);
            smelter.m_fuelItem = coal;
            var worn = w.WornAxe(out _, out _);
            var settings = new[] { RenveZoPlugin.CraftEnabled, RenveZoPlugin.ShowCounts, RenveZoPlugin.AutoFeed, RenveZoPlugin.AutoRepair };
            try
            {
                RenveZoPlugin.ShowCounts.Value = false;
                // With counts off, the line shows one total: 3 carried + 9 in the chest = 12.
                Assert.Equal("5/12", w.RequirementText(Req(wood, 5)));
                RenveZoPlugin.CraftEnabled.Value = false;
                // With chest crafting off, only the 3 carried wood count.
                Assert.Equal("5/3", w.RequirementText(Req(wood, 5)));
                RenveZoPlugin.CraftEnabled.Value = true;
                RenveZoPlugin.AutoFeed.Value = false;
                RenveZoPlugin.AutoRepair.Value = false;
                // With feed and repair off, a tick leaves the smelter without fuel and the axe at
                // its worn 30.
                Time.Frame(1f);
                Assert.Equal(0f, Zdo(smelter).GetFloat(ZDOVars.s_fuel));
                Assert.Equal(30f, worn.m_durability);
            }
            finally
            {
                // The settings are static and shared by every test, so all four are switched back
                // on even if an assertion fails.
                foreach (var s in settings)
                    s.Value = true;
            }
        }
    }
}
