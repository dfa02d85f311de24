/*
 * Checks the rules beneath the jobs. Radius and privacy decide which chests count, a chest another
 * session holds open is skipped while an idle one is claimed, and items below the world level are
 * left out. Removals are exact and any shortfall is logged. Repair needs the recipe's station at
 * its level, under cover and in reach.
 */
using UnityEngine;
using Xunit;
using static RenveZo.Tests.World;

namespace RenveZo.Tests
{
    /// <summary>
    /// The rules that the jobs rest on: which chests count, how removals stay exact, and which
    /// stations may repair.
    /// </summary>
    public class RuleTests
    {
        [Fact]
        public void ChestsOutOfRadiusAndOthersPrivateChestsAreLeftOut()
        {
            using var w = new World();
            var wood = w.Item("Wood");
            w.Chest(5f, wood, 2);
            w.Chest(25f, wood, 4);
            var others = w.Chest(5f, wood, 8);
            others.m_privacy = Container.PrivacySetting.Private;
            others.m_creator = Game.instance.GetPlayerProfile().GetPlayerID() + 1;
            var mine = w.Chest(5f, wood, 16);
            mine.m_privacy = Container.PrivacySetting.Private;
            mine.m_creator = Game.instance.GetPlayerProfile().GetPlayerID();

            // Only the 2 wood at 5 m and the 16 in the player's own private chest count. The 4 at
            // 25 m and the 8 in another player's private chest do not, so the line reads 0 carried
            // + 18.
            Assert.Equal("1/0+18", w.RequirementText(Req(wood, 1)));
        }

        [Fact]
        public void ChestsOthersHaveOpenAreSkippedAndIdleOnesClaimed()
        {
            using var w = new World();
            var wood = w.Item("Wood");
            var open = w.Chest(2f, wood, 5);
            // Owned by another session and marked in use, this chest must stay untouched.
            Zdo(open).SetOwner(ZNetView.LocalSession + 1);
            Zdo(open).Set(ZDOVars.s_inUse, 1);
            var idle = w.Chest(4f, wood, 5);
            Zdo(idle).SetOwner(ZNetView.LocalSession + 1);

            // The 3 wood come from the idle chest (5 - 3 = 2), and its ownership passes to the
            // local session.
            w.Player.ConsumeResources(new[] { Req(wood, 3) }, 1);

            Assert.Equal(5, open.GetInventory().CountItems("$item_wood"));
            Assert.Equal(2, idle.GetInventory().CountItems("$item_wood"));
            Assert.Equal(ZNetView.LocalSession, Zdo(idle).GetOwner());
        }

        [Fact]
        public void ChestItemsBelowTheWorldLevelDoNotCount()
        {
            using var w = new World();
            var wood = w.Item("Wood");
            var chest = w.Chest(3f, wood, 5);
            var recipe = new Recipe { m_item = w.Item("Club"), m_resources = new[] { Req(wood, 5) } };
            // The chest's wood stays below world level 1 until its own level is set to 1, so only
            // the second check passes.
            Game.m_worldLevel = 1;

            Assert.False(w.Player.HaveRequirements(recipe, false, 1));
            chest.GetInventory().GetAllItems()[0].m_worldLevel = 1;
            Time.Frame(1f);
            Assert.True(w.Player.HaveRequirements(recipe, false, 1));
        }

        [Fact]
        public void CountsAfterARemovalShowWhatWasTaken()
        {
            using var w = new World();
            var piece = w.StoneWall(5, out _);

            Assert.True(w.Player.HaveRequirements(piece, Player.RequirementMode.CanBuild));
            w.Player.ConsumeResources(piece.m_resources, 1);
            // After one build takes the materials, the same wall can no longer be afforded.
            Assert.False(w.Player.HaveRequirements(piece, Player.RequirementMode.CanBuild));
        }

        [Fact]
        public void AShortfallIsLogged()
        {
            using var w = new World();
            var wood = w.Item("Wood");
            w.Carried.AddItem(wood.gameObject, 3);
            var chest = w.Chest(3f, wood, 4);

            // 10 are needed, so the 3 carried and the 4 in the chest are all taken, and the
            // missing 10 - 3 - 4 = 3 is logged.
            var log = Output(() => w.Player.ConsumeResources(new[] { Req(wood, 10) }, 1));

            Assert.Contains("Не удалось списать 3 x $item_wood из сундуков.", log);
            Assert.Empty(w.Carried.GetAllItems());
            Assert.Empty(chest.GetInventory().GetAllItems());
        }

        [Fact]
        public void OnlyAUsableStationOfTheRecipeAndLevelInReachRepairs()
        {
            using var w = new World();
            var worn = w.WornAxe(out var workbench, out var recipe);
            // Level 2 means the workbench needs one extension. The forge at 3 m has one, but it is
            // not the recipe's station.
            recipe.m_minStationLevel = 2;
            var forge = w.Place<CraftingStation>("forge", 3f);
            forge.m_name = "$piece_forge";
            forge.m_attachedExtensions = 1;

            void Tick(float x, float cover, int extensions)
            {
                worn.m_durability = 30f;
                workbench.transform.position = new Vector3(x, 0f, 0f);
                workbench.m_cover = cover;
                workbench.m_attachedExtensions = extensions;
                Time.Frame(1f);
            }

            // The cases fail in turn on no extension, no cover and being outside the 20 m radius;
            // only the last, with every condition met, repairs.
            Tick(3f, 1f, 0);
            Assert.Equal(30f, worn.m_durability);
            Tick(3f, 0f, 1);
            Assert.Equal(30f, worn.m_durability);
            Tick(25f, 1f, 1);
            Assert.Equal(30f, worn.m_durability);
            Tick(3f, 1f, 1);
            Assert.Equal(100f, worn.m_durability);

            // An item below the world level may be repaired at any station.
            Game.m_worldLevel = 1;
            // Raising the world level puts the axe below it, so even the uncovered workbench now
            // repairs.
            Tick(3f, 0f, 1);
            Assert.Equal(100f, worn.m_durability);
        }
    }
}
