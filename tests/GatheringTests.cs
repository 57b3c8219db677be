/*
 * Checks gathering yield as a player meets it: a run buys Life yield paths through the panel,
 * chops a beech, mines a copper rock, picks a carrot and counts the items lying on the ground at
 * the last status. A headless run checks that a bonus published by another peer applies to that
 * peer's hit, and YieldRules.Extra is checked directly with fixed rolls.
 */
using System.Linq;
using System.Text.RegularExpressions;
using AlreLio.Tree;
using Xunit;

namespace AlreLio.Tests
{
    /// <summary>Gathering bonuses as a player meets them: extra wood, ore and crops lying in the world, also for another player's hit.</summary>
    public class GatheringTests
    {
        /// <summary>The five stars and the mastery of a Life path bought through the panel: a 35 % yield bonus.</summary>
        private static string Learn(string path) =>
            string.Join("; ", new[] { "star1", "star2", "star3", "star4", "star5" }.Select(s => $"click TreeNode_life.{path}.{s}; " + string.Join("; ", Enumerable.Repeat("click Spend point", 5))))
            + $"; click TreeNode_life.{path}.mastery; click Spend point";

        /// <summary>
        /// One chop, two pickaxe hits and one pick, then a status listing what lies on the ground.
        /// </summary>
        private const string Gather = "equip AxeBronze; spawn Beech1 2; hit Beech1; equip PickaxeAntler; spawn rock4_copper 2; hit rock4_copper; hit rock4_copper; spawn Pickable_Carrot 1; use Pickable_Carrot; status";

        /// <summary>How many of an item lie in the world at the last `status`.</summary>
        private static int Ground(string output, string item)
        {
            // Only the last ground line counts; an item missing from it counts as 0.
            var line = output.Split('\n').Last(l => l.StartsWith("[status] ground"));
            var match = Regex.Match(line, $@"\b{item} x(\d+)");
            return match.Success ? int.Parse(match.Groups[1].Value) : 0;
        }

        [Fact]
        public void LearnedYieldPathsDropExtraWoodOreAndCropsAndWithoutThemTheTablesOwn()
        {
            using (var game = new Game())
            {
                string output = game.Run("class Warrior Warrior 0; level 30; wait 11; mmo open; click HESS_ButtonSkills; " +
                    Learn("wood") + "; " + Learn("ore") + "; " + Learn("harvest") + "; mmo close; wait 1; " + Gather);
                // Without paths the yields are 3 wood and 4 ore; 35% of 3 is 1.05 and of 4 is 1.4,
                // adding 1 or, on a low roll, 2.
                Assert.InRange(Ground(output, "Wood"), 4, 5);
                Assert.InRange(Ground(output, "CopperOre"), 5, 6);
                Assert.Equal(4, Ground(output, "Carrot"));
            }
            using (var game = new Game())
            {
                string output = game.Run("class Warrior Warrior 0; level 30; wait 1; " + Gather);
                Assert.Equal((3, 4, 3), (Ground(output, "Wood"), Ground(output, "CopperOre"), Ground(output, "Carrot")));
            }
        }

        [Fact]
        public void ADedicatedServerGivesAnotherPlayersPublishedWoodBonus()
        {
            using var game = new Game();
            // Headless, a joined peer publishes a 0.5 wood bonus, hits, then publishes 0 and hits
            // again.
            string output = game.Run("peer join; peer zdo HESS_Yield_Wood 0.5; spawn Beech1 2; peer hit Beech1 AxeBronze; status; " +
                "peer zdo HESS_Yield_Wood 0; spawn Beech1 2; peer hit Beech1 AxeBronze; status", "--headless");
            var piles = Regex.Matches(output, @"\[status\] ground Wood x(\d+)").Select(m => int.Parse(m.Groups[1].Value)).ToArray();
            Assert.Equal(2, piles.Length);
            Assert.InRange(piles[0], 4, 5);
            // Half of 3 is 1.5, giving 4 or 5; the second beech adds the plain 3.
            Assert.Equal(piles[0] + 3, piles[1]);
            Assert.DoesNotContain("[error]", output);
        }

        [Fact]
        public void ExtraIsTheWholePartPlusOneOnALowRollWithTheBonusCappedAtHalf()
        {
            // 3 times 0.35 is 1.05: a roll of 0.05 is not below the 0.05 fraction and gives 1,
            // while 0.04 gives 2.
            Assert.Equal(1, YieldRules.Extra(3, 0.35f, 0.05f));
            Assert.Equal(2, YieldRules.Extra(3, 0.35f, 0.04f));
            // A bonus of 0.9 is capped at 0.5, so 4 gives exactly 2 with no fraction left for the
            // roll.
            Assert.Equal(2, YieldRules.Extra(4, 0.9f, 0.99f));
            // 5 times 0.5 is 2.5, and 0.49 is below 0.5, so 3.
            Assert.Equal(3, YieldRules.Extra(5, 0.5f, 0.49f));
            Assert.Equal(5000, YieldRules.Extra(10000, 2f, 0f));
            // Zero for no original, an original above 10000, a negative, NaN or infinite bonus,
            // and a roll outside 0 to below 1 or NaN.
            foreach (var (original, bonus, roll) in new[] { (0, 0.3f, 0f), (10001, 0.3f, 0f), (3, -0.1f, 0f), (3, float.NaN, 0f), (3, float.PositiveInfinity, 0f), (3, 0.3f, 1f), (3, 0.3f, -0.1f), (3, 0.3f, float.NaN) })
                Assert.Equal(0, YieldRules.Extra(original, bonus, roll));
        }
    }
}
