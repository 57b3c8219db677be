/*
 * Plays the skill menu through scripted game runs and reads what they print. Each `screen` command
 * dumps the canvas tree. Screens cuts the output into one string per dump, and Hud pulls the slot
 * labels out of the skill HUD. The scripts open the MMO menu, press the Skills button, select
 * nodes, spend points and assign slots, and the tests also read the ledger and config files left
 * on disk. Saved seeds a ledger before a run, so a level 90 Immortal can be examined without
 * buying its whole path. Screens and Buy are internal so the rule tests can reuse them.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace AlreLio.Tests
{
    /// <summary>The skill tree panel in the MMO menu, the loadout, the skill HUD and the compendium, as a player uses them.</summary>
    public class PanelTests
    {
        /// <summary>
        /// Warrior at MMO level 10 after ten seconds; the header shows 27 points earned at this
        /// level.
        /// </summary>
        private const string Start = "class Warrior Warrior 0; level 10; wait 10; ";
        private const string Open = "mmo open; click HESS_ButtonSkills; ";

        /// <summary>A saved Immortal whose tree holds the path to attack.ultimate, quest done (the panel cannot reach awakened attacks).</summary>
        private const string MythicLedger = "{\"Schema\":4,\"PlayerId\":1001,\"HighestLevel\":90,\"EarnedPoints\":267,\"Class\":\"Immortal\",\"Ranks\":[" +
            "{\"Key\":\"attack.power.star1\",\"Value\":5},{\"Key\":\"attack.power.star2\",\"Value\":5},{\"Key\":\"attack.power.star3\",\"Value\":5}," +
            "{\"Key\":\"attack.power.star4\",\"Value\":5},{\"Key\":\"attack.power.star5\",\"Value\":5},{\"Key\":\"attack.power.mastery\",\"Value\":1}," +
            "{\"Key\":\"attack.efficiency.star1\",\"Value\":5},{\"Key\":\"attack.efficiency.star2\",\"Value\":5},{\"Key\":\"attack.active3\",\"Value\":1}," +
            "{\"Key\":\"attack.awake1a\",\"Value\":1},{\"Key\":\"attack.awake2a\",\"Value\":1},{\"Key\":\"attack.ultimate\",\"Value\":1}],\"IsUltimateQuestCompleted\":true}";

        /// <summary>Each `screen` of the output (every screen starts with Jotunn's back canvas, the lowest order).</summary>
        internal static string[] Screens(string output) => output.Split("[screen] canvas CustomGUIBack").Skip(1).ToArray();

        /// <summary>The HUD's labels in order, key, name and LOCK of each slot, read from a screen with no menu open.</summary>
        private static string Hud(string screen) => string.Join("|", screen.Split('\n').Where(l => l.StartsWith("  text Label: ")).Select(l => l.Substring(14).Trim()));

        /// <summary>Selects a node and spends points on it.</summary>
        internal static string Buy(string node, int ranks) => "click TreeNode_" + node + "; " + string.Concat(Enumerable.Repeat("click Spend point; ", ranks));

        /// <summary>
        /// Runs before Run, so the game loads this ledger; the folder may not exist yet in a fresh
        /// game directory.
        /// </summary>
        private static void Saved(Game game, string ledger)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(game.LedgerFile)!);
            File.WriteAllText(game.LedgerFile, ledger);
        }

        [Fact]
        public void SkillsButtonOpensThePanelInPlaceOfTheLevelPanel()
        {
            using var game = new Game();
            // Two dumps: the MMO menu before and after the Skills button is pressed.
            var screens = Screens(game.Run(Start + "mmo open; screen; click HESS_ButtonSkills; screen"));
            Assert.Contains("  button HESS_ButtonSkills", screens[0]);
            Assert.Contains("  panel LevelSystemPanel", screens[0]);
            var panel = screens[1];
            Assert.Contains("  panel HESS_SkillMenu", panel);
            Assert.DoesNotContain("LevelSystemPanel", panel);
            Assert.Contains("text Header: Warrior  |  MMO Lv.10  |  Skill points: 27 free / 27 earned", panel);
            // A base Warrior's tab row names only the Warrior tab; the three later tabs show as ?.
            Assert.Contains("text Label: Warrior\n  button TreeButton\n  text Label: ?\n  button TreeButton\n  text Label: ?\n  button TreeButton\n  text Label: ?", panel);
            foreach (var title in new[] { "LIFE", "ATTACK", "DEFENSE", "AGILITY", "INTELLIGENCE" }) Assert.Contains(": " + title + "\n", panel);
            foreach (var label in new[] { "Spend point", "Refund all points", "Skill 1 (Mouse 4)", "Skill 2 (Mouse 5)", "Skill 3 (Block+Mouse 4)", "Skill 4 (Block+Mouse 5)", "Slot 5 (Ultimate)" })
                Assert.Contains("text Label: " + label + "\n", panel);
        }

        [Fact]
        public void ThePanelClosesByItsCrossTheMenuAnotherSectionOrTheAltar()
        {
            using var game = new Game();
            // Closes the panel by its cross, by closing the MMO menu, by choosing Friends, and by
            // opening the altar. The last two screens show that the Skills button opens nothing
            // while the altar is open, nor right after it closes.
            string output = game.Run(Start + Open + "click HESS_CloseX; screen; click HESS_ButtonSkills; mmo close; mmo open; screen; " +
                "click HESS_ButtonSkills; click Friends; screen; click HESS_ButtonSkills; altar open; screen; click HESS_ButtonSkills; screen; altar close; screen");
            var screens = Screens(output);
            // The count of six confirms that every `screen` command produced a dump.
            Assert.Equal(6, screens.Length);
            Assert.All(screens, s => Assert.DoesNotContain("HESS_SkillMenu", s));
            Assert.Contains("panel LevelSystemPanel", screens[1]);
            Assert.Contains("panel FriendsListPanel", screens[2]);
            Assert.Contains("canvas ClassAltarUI", screens[4]);
            // Closing the panel in any of these ways logs no error.
            Assert.DoesNotContain("[error]", output);
        }

        [Fact]
        public void TabsShowTheirTierAndASelectedNodeFillsTheBanner()
        {
            using var game = new Game();
            // A level 25 Berserker has a second tab, which holds its class nodes and retitles the
            // Attack column. The Warrior tab keeps the base attack nodes.
            var screens = Screens(game.Run("class Warrior Berserker 1 warrior_berserker; level 25; wait 10; " + Open +
                "click Berserker; screen; click TreeNode_class.Berserker.defense.1; screen; click Warrior; click TreeNode_attack.active1; screen"));
            Assert.Contains("button TreeNode_class.Berserker.defense.1", screens[0]);
            Assert.DoesNotContain("TreeNode_attack.power.star1", screens[0]);
            Assert.Contains("text Attack: ATTACK - Berserker", screens[0]);
            // The Berserker tab still shows the awakened attack nodes.
            Assert.Contains("button TreeNode_attack.awake1a", screens[0]);
            // Selecting a node fills the Details banner with its name, its column and kind, its
            // rank out of its maximum, its cost and its effect per rank.
            Assert.Contains("text Details: Berserker Health 1  |  Defense / Star  |  Rank 0/3  |  Cost 1 SP / +1 maximum health per rank.", screens[1]);
            Assert.Contains("button TreeNode_attack.power.star1", screens[2]);
            Assert.DoesNotContain("TreeNode_class.Berserker", screens[2]);
            Assert.Contains("text Details: Shatterstrike  |  Attack / Active  |  Not learned  |  Cost 4 SP / ", screens[2]);
            // The banner lists each alternative parent, and the 12-point Attack requirement that
            // the rule tests check.
            Assert.Contains(" / Any ONE previous node: Weapon Power 2 / Combat Efficiency 2 / ", screens[2]);
            Assert.Contains(" / Requires 12 points in Attack. / ", screens[2]);
        }

        [Fact]
        public void ADoubleClickOrSpendPointBuysAndAMistakeOnlyExplains()
        {
            using var game = new Game();
            // At level 1, one click only explains the refusal. Two clicks 0.4 s apart count as
            // separate selections, but the next click, sent with no wait, forms a double click
            // with the one before it and buys a rank.
            var screens = Screens(game.Run("class Warrior Warrior 0; level 1; wait 10; " + Open + "click TreeNode_life.carry.star1; screen; level 10; wait 1; " +
                "click TreeNode_attack.active1; screen; click TreeNode_life.carry.star1; wait 0.4; click TreeNode_life.carry.star1; screen; " +
                "click TreeNode_life.carry.star1; screen; click Spend point; screen"));
            Assert.Contains("text Message: Not enough skill points.", screens[0]);
            // Level 1 has earned no points at all.
            Assert.Contains("Skill points: 0 free / 0 earned", screens[0]);
            Assert.Contains("text Message: Learn any one connected previous node first.", screens[1]);
            Assert.Contains("Skill points: 27 free / 27 earned", screens[2]);
            Assert.Contains("Skill points: 26 free / 27 earned", screens[3]);
            Assert.Contains("text Message: Node upgraded.", screens[3]);
            Assert.Contains("Skill points: 25 free / 27 earned", screens[4]);
            // One rank from the double click and one from Spend point.
            Assert.Contains("\"Ranks\":[{\"Key\":\"life.carry.star1\",\"Value\":2}]", File.ReadAllText(game.LedgerFile));
        }

        [Fact]
        public void RefundAllPointsReturnsEveryRankOnTheSecondClick()
        {
            using var game = new Game();
            // Three ranks take 27 free down to 24; Refund then needs two clicks in a row.
            var screens = Screens(game.Run(Start + Open + Buy("life.carry.star1", 3) + "click Refund all points; screen; click Refund all points; screen"));
            Assert.Contains("text Message: Click Refund again to confirm. All invested points will be returned.", screens[0]);
            Assert.Contains("Skill points: 24 free / 27 earned", screens[0]);
            Assert.Contains("text Message: All points refunded.", screens[1]);
            Assert.Contains("Skill points: 27 free / 27 earned", screens[1]);
            Assert.Contains("\"Ranks\":[]", File.ReadAllText(game.LedgerFile));
        }

        [Fact]
        public void TheLoadoutEquipsSwapsClearsIsRefusedInCombatAndSurvivesARestart()
        {
            using var game = new Game();
            var path = new StringBuilder();
            // Walks the same path the rule tests build up: all power stars, the mastery, both
            // efficiency stars and attack.active1, then 12 Defense points and defense.active2, and
            // finally attack.active3.
            foreach (var star in new[] { "attack.power.star1", "attack.power.star2", "attack.power.star3", "attack.power.star4", "attack.power.star5" }) path.Append(Buy(star, 5));
            path.Append(Buy("attack.power.mastery", 1)).Append(Buy("attack.efficiency.star1", 5)).Append(Buy("attack.efficiency.star2", 5)).Append(Buy("attack.active1", 1));
            path.Append(Buy("defense.vitality.star1", 5)).Append(Buy("defense.vitality.star2", 5)).Append(Buy("defense.armor.star1", 2)).Append(Buy("defense.active2", 1));
            path.Append(Buy("attack.active3", 1));
            // The last node bought is still selected, so the first Skill 1 click equips it, and
            // the second click only selects the slot. Two swaps in turn restore the order. Slot 3
            // is then selected and cleared, the hit on the Greyling starts combat, and both the
            // double click on a node and the console assign are tried during combat.
            string output = game.Run("class Warrior Warrior 0; level 25; wait 10; equip SwordBronze; spawn Greyling 3; " + Open + path +
                "click Skill 1 (Mouse 4); screen; click Skill 1 (Mouse 4); screen; click Skill 2 (Mouse 5); screen; click Skill 2 (Mouse 5); click Skill 1 (Mouse 4); " +
                "click Skill 3 (Block+Mouse 4); screen; click Clear selected slot; screen; hit Greyling; click TreeNode_attack.efficiency.star3; click TreeNode_attack.efficiency.star3; screen; assign 2 Cleaving Strike");
            var screens = Screens(output);
            // 62 of the 72 points go into the path.
            Assert.Contains("Skill points: 10 free / 72 earned", screens[0]);
            Assert.Contains("text Message: Bladestorm equipped to Skill 1.", screens[0]);
            Assert.Contains("text Message: Attack 1 selected: click the other attack slot to swap.", screens[1]);
            Assert.Contains("text Message: Skills swapped.", screens[2]);
            Assert.Contains("text Message: Skill 3 selected: clear it or replace it with a learned skill of the same role.", screens[3]);
            Assert.Contains("text Label: Clear selected slot", screens[3]);
            // Clear selected slot appears only once a slot that can be cleared is selected, and
            // never for an attack slot.
            Assert.DoesNotContain("Clear selected slot", screens[2]);
            Assert.Contains("text Message: Slot cleared.", screens[4]);
            // The combat refusal leaves the points unchanged.
            Assert.Contains("text Message: Wait 10 seconds out of combat to change the tree.", screens[5]);
            Assert.Contains("Skill points: 10 free / 72 earned", screens[5]);
            // The console route is refused for the same reason, in loadout wording.
            Assert.Contains("[assign] refused: Wait 10 seconds out of combat to change your loadout.", output);
            // The loadout is written to the config under a section for the class and survives into
            // the fresh run below.
            string config = File.ReadAllText(game.ConfigFile);
            Assert.Contains("[Loadout warrior]", config);
            Assert.Contains("AttackSlot1 = Greater Cleave", config);
            Assert.Contains("AttackSlot2 = Cleaving Strike", config);
            Assert.Contains("SkillSlot3 = @unassigned", config);
            var again = Screens(game.Run("class Warrior Warrior 0; level 25; wait 1; screen"));
            // LOCK is printed only in front of the slots that are unassigned.
            Assert.Equal("M4|Bladestorm|M5|Shatterstrike|LOCK|Block+M4|Unassigned|LOCK|Block+M5|Unassigned", Hud(again[0]));
        }

        [Fact]
        public void TheHudShowsFourSlotsAndHidesWhileAnotherScreenIsOpen()
        {
            using var game = new Game();
            // Every other `screen` comes while a menu, inventory, map or altar screen is open, so
            // there are eleven dumps in all.
            var screens = Screens(game.Run(Start + "screen; " + Open + "screen; mmo close; screen; menu open; screen; menu close; screen; " +
                "inventory open; screen; inventory close; screen; map open; screen; map close; screen; altar open; screen; altar close; screen"));
            Assert.Equal(11, screens.Length);
            for (int i = 0; i < screens.Length; i++)
                if (i % 2 == 0) Assert.Equal("LOCK|M4|Unassigned|LOCK|M5|Unassigned|LOCK|Block+M4|Unassigned|LOCK|Block+M5|Unassigned", Hud(screens[i]));
                else Assert.DoesNotContain("HESS_SkillHUD", screens[i]);
            using var mythic = new Game();
            Saved(mythic, MythicLedger);
            // The seeded Immortal, with the quest done, has the Z-keyed GodSlayer slot after the
            // four mouse slots.
            var hud = Hud(Screens(mythic.Run("class Warrior Immortal 3 warrior_berserker; level 90; wait 1; screen"))[0]);
            Assert.EndsWith("|Z|GodSlayer|M", hud);
        }

        [Fact]
        public void TheCompendiumListsTheTreeAndTheEquippedSlots()
        {
            using var game = new Game();
            Saved(game, MythicLedger);
            // The `compendium` command prints a text report; 208 of the ledger's 267 points remain
            // after the costs of its nodes.
            string output = game.Run("class Warrior Immortal 3 warrior_berserker; level 90; wait 1; compendium");
            Assert.Contains("[compendium] Obvinia Skill Effects\nClass: Immortal\nAwakening: MythicAwake\nMMO level: 90\nAvailable points: 208\n", output);
            Assert.Contains("SKILL TREE BONUSES\nMaximum health: +0\n", output);
            Assert.Contains("Class-appropriate attack damage: +7%\n", output);
            Assert.Contains("\nSkill 1: Bladestorm [Base]\nHotkey: Mouse 4\n", output);
            Assert.Contains("\nSkill 2: Bloodlust [FirstAwake]\nHotkey: Mouse 5\n", output);
            Assert.Contains("\nSkill 5: GodSlayer [MythicAwake]\nHotkey: Z\n", output);
            Assert.Contains("Stamina: 54.45 | Eitr: 30\nCooldown: 120 seconds\nEnabled: Yes\n", output);
            // Slot 3 has nothing equipped, so the report has no section for it.
            Assert.DoesNotContain("\nSkill 3:", output);
        }

        [Fact]
        public void AClassChangeWhileThePanelIsOpenRebuildsItsTabs()
        {
            using var game = new Game();
            // A class change while the panel is open is followed by a level change, and the panel
            // stays open.
            var screens = Screens(game.Run(Start + Open + "screen; class Warrior Berserker 1 warrior_berserker; level 25; wait 1; screen"));
            Assert.Contains("text Label: Warrior\n  button TreeButton\n  text Label: ?\n  button TreeButton\n  text Label: ?\n", screens[0]);
            Assert.Contains("panel HESS_SkillMenu", screens[1]);
            Assert.Contains("text Header: Berserker  |  MMO Lv.25  |  Skill points: 72 free / 72 earned", screens[1]);
            // The Berserker tab replaces the first ?, and the header shows the new class, level
            // and points.
            Assert.Contains("text Label: Warrior\n  button TreeButton\n  text Label: Berserker\n  button TreeButton\n  text Label: ?\n  button TreeButton\n  text Label: ?\n", screens[1]);
        }

        [Fact]
        public void WithBetterUiThePanelAndHudAreOwnCanvasesAtOrder99()
        {
            using var game = new Game();
            const string Look = Start + "screen; " + Open + "screen";
            // With this plug-in id passed through --with, the HUD and the panel become their own
            // canvases at order 99 with fixed sizes. Without it, both are plain panels and no
            // canvas is printed as override.
            var with = Screens(game.Run(Look, "--with", "com.mikesmithdev.valheim.betterui"));
            Assert.Contains("canvas HESS_SkillHUD order 99 override size 430x100", with[0]);
            Assert.Contains("canvas HESS_SkillMenu order 99 override size 1920x1080", with[1]);
            using var plain = new Game();
            var without = Screens(plain.Run(Look));
            Assert.Contains("panel HESS_SkillHUD", without[0]);
            Assert.Contains("panel HESS_SkillMenu", without[1]);
            Assert.DoesNotContain(" override ", string.Concat(without));
        }
    }
}
