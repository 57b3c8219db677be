/*
 * Checks the tree and loadout rules by calling them directly; only the refund test plays a full
 * game run. One static TreeModel serves every test, and Refusal asserts that CanBuy fails and
 * returns its reason, so each rule is compared as text. The purchase test grows a single ledger
 * step by step, and each step clears one refusal so that the next one shows. The slot test covers
 * SkillLoadoutRules and the two clear refusals, and the refund test reuses the screen helpers from
 * PanelTests.
 */
using System.Linq;
using AlreLio.Compatibility;
using AlreLio.Runtime;
using AlreLio.Skills;
using AlreLio.Tree;
using Xunit;

namespace AlreLio.Tests
{
    /// <summary>The rules under the panel: what a purchase must pass, what each loadout slot takes, and the refund's confirmation.</summary>
    public class PanelRuleTests
    {
        private static readonly TreeModel Model = new TreeModel();

        private static string Refusal(TreeLedger ledger, string id)
        {
            Assert.False(Model.CanBuy(ledger, id, "Warrior", out string reason));
            return reason;
        }

        [Fact]
        public void CanBuyChecksClassQuestRankParentsProgressInvestmentAndPoints()
        {
            // A 100-point balance keeps the points check out of the way until EarnedPoints is
            // lowered near the end.
            var ledger = new TreeLedger { PlayerId = 7, EarnedPoints = 100, HighestLevel = 34, Class = "Berserker" };
            // A node from another class's tab and an id missing from the tree both get the same
            // class refusal.
            Assert.Equal("Node unavailable for this class.", Refusal(ledger, "class.Gladiator.defense.1"));
            Assert.Equal("Node unavailable for this class.", Refusal(ledger, "no.such.node"));
            // The Berserker's own class node passes with nothing learned.
            Assert.True(Model.CanBuy(ledger, "class.Berserker.defense.1", "Warrior", out _));
            Assert.Equal("Complete the Mythic Ultimate quest first.", Refusal(ledger, "attack.ultimate"));
            // A node with one parent asks for that parent, while attack.active1, which has
            // several, asks for any one of them.
            Assert.Equal("Learn the connected previous node first.", Refusal(ledger, "attack.power.star2"));
            Assert.Equal("Learn any one connected previous node first.", Refusal(ledger, "attack.active1"));
            // Five ranks fill star1, so buying one more is refused.
            ledger.Ranks["attack.power.star1"] = 5;
            Assert.Equal("Maximum rank reached.", Refusal(ledger, "attack.power.star1"));
            ledger.Ranks["attack.power.star2"] = 5;
            ledger.Ranks["attack.efficiency.star1"] = 2;
            // 12 of the Attack passive budget of 62 is short of the 20% (13) that Base Attack I asks for.
            Assert.EndsWith("base passive branch progression.", Refusal(ledger, "attack.active1"));
            // The Attack ranks now total 5 + 5 + 3 = 13, which meets the 20% gate.
            ledger.Ranks["attack.efficiency.star1"] = 3;
            Assert.True(Model.CanBuy(ledger, "attack.active1", "Warrior", out _));
            // Ten Defense points fall short of the 12 that defense.active2 requires.
            ledger.Ranks["defense.vitality.star1"] = 5; ledger.Ranks["defense.vitality.star2"] = 5;
            Assert.Equal("Invest 12 points in Defense first.", Refusal(ledger, "defense.active2"));
            // Two more ranks bring Defense to exactly 12.
            ledger.Ranks["defense.armor.star1"] = 2;
            Assert.True(Model.CanBuy(ledger, "defense.active2", "Warrior", out _));
            // The power path holds 5 + 5 + 1 + 1 + 1 = 13 ranks, short of the mastery's 15.
            ledger.Ranks["attack.power.star3"] = 1; ledger.Ranks["attack.power.star4"] = 1; ledger.Ranks["attack.power.star5"] = 1;
            Assert.Equal("Invest 15 points in this specialization path first.", Refusal(ledger, "attack.power.mastery"));
            // Now 5 + 5 + 3 + 1 + 1 = 15.
            ledger.Ranks["attack.power.star3"] = 3;
            Assert.True(Model.CanBuy(ledger, "attack.power.mastery", "Warrior", out _));
            // Leaves two free points. The mastery costs more than that and is refused, while one
            // more rank of star4 is bought, taking it from 1 to 2.
            ledger.EarnedPoints = Model.Spent(ledger) + 2;
            Assert.Equal("Not enough skill points.", Refusal(ledger, "attack.power.mastery"));
            Assert.True(Model.Buy(ledger, "attack.power.star4", "Warrior", out _));
            Assert.Equal(2, ledger.Ranks["attack.power.star4"]);
        }

        [Fact]
        public void EachSlotTakesOneRoleAMoveSwapsAndOnlySlotsThreeAndFourClear()
        {
            // Both attack slots take only Attack, each other slot takes its own role, and
            // SkillSlot.None takes nothing.
            var roles = new[] { SkillRole.Attack, SkillRole.Defense, SkillRole.Utility, SkillRole.Ultimate };
            string Taken(SkillSlot slot) => string.Join(",", roles.Where(role => SkillLoadoutRules.Accepts(slot, role)));
            Assert.Equal("Attack", Taken(SkillSlot.AttackOne));
            Assert.Equal("Attack", Taken(SkillSlot.AttackTwo));
            Assert.Equal("Defense", Taken(SkillSlot.Defense));
            Assert.Equal("Utility", Taken(SkillSlot.Utility));
            Assert.Equal("Ultimate", Taken(SkillSlot.Ultimate));
            Assert.Equal("", Taken(SkillSlot.None));

            // Assigning a value already held by another slot swaps the two, a new value just
            // replaces, and index 4 is past the four entries, so it throws.
            var slots = new[] { "A", "B", "C", "D" };
            SkillLoadoutRules.Assign(slots, 0, "B");
            Assert.Equal(new[] { "B", "A", "C", "D" }, slots);
            SkillLoadoutRules.Assign(slots, 2, "E");
            Assert.Equal(new[] { "B", "A", "E", "D" }, slots);
            Assert.Throws<System.ArgumentOutOfRangeException>(() => SkillLoadoutRules.Assign(slots, 4, "A"));

            // With null services and a default first argument, the attack-slot and ultimate
            // refusals still come back with their reasons.
            var loadout = new SkillLoadoutService(null, null, null);
            Assert.False(loadout.Clear(default, SkillSlot.AttackTwo, out string reason));
            Assert.Equal("Attack slots cannot be cleared; replace or swap an attack instead.", reason);
            Assert.False(loadout.Clear(default, SkillSlot.Ultimate, out reason));
            Assert.Equal("The dedicated ultimate cannot be cleared.", reason);
        }

        [Fact]
        public void RefundOnlyHappensOnTwoClicksInARow()
        {
            using var game = new Game();
            // Buys two ranks, so 27 earned leaves 25 free, then clicks Refund, selects a node, and
            // clicks Refund twice more.
            var screens = PanelTests.Screens(game.Run("class Warrior Warrior 0; level 10; wait 10; mmo open; click HESS_ButtonSkills; " + PanelTests.Buy("life.carry.star1", 2) +
                "click Refund all points; screen; click TreeNode_life.wood.star1; click Refund all points; screen; click Refund all points; screen"));
            // The first click only arms; selecting a node disarms, so the next click arms again and only the one after refunds.
            Assert.Contains("text Message: Click Refund again to confirm. All invested points will be returned.", screens[0]);
            Assert.Contains("Skill points: 25 free / 27 earned", screens[0]);
            Assert.Contains("text Message: Click Refund again to confirm. All invested points will be returned.", screens[1]);
            Assert.Contains("Skill points: 25 free / 27 earned", screens[1]);
            // Only the third Refund click, which follows the second directly, returns both points
            // and empties the saved ranks.
            Assert.Contains("Skill points: 27 free / 27 earned", screens[2]);
            Assert.Contains("\"Ranks\":[]", System.IO.File.ReadAllText(game.LedgerFile));
        }
    }
}
