/*
 * Drives the game with semicolon-separated console commands and checks the tagged lines it prints.
 * It covers building the quest NPC, its hover text and altar tint, the worthiness check when
 * spoken to, and the quest and assign commands. Ledger writes a saved ledger before a run so a
 * test starts from ranks already bought, and Lines picks output lines by tag. A second Run on the
 * same Game starts from the ledger file the first run left.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace AlreLio.Tests
{
    /// <summary>The Mythic quest NPC as a player builds, hovers and speaks to it, and the quest and loadout calls other plug-ins make.</summary>
    public class QuestTests
    {
        private const string Npc = "give Wood 1; build Obvinia_MythicQuestNPC";
        private const string Worthy = "[message] The Ancient Vanguard recognizes your strength. You are worthy of a mythic trial.";
        private const string Unworthy = "[message] A Mythic class and level 90 are required (level 60 for Hunters).";

        /// <summary>
        /// Splits on newline alone and trims each line's end, so a trailing carriage return cannot
        /// break exact comparisons; output order is kept.
        /// </summary>
        private static string[] Lines(string output, string prefix) => output.Split('\n').Select(l => l.TrimEnd()).Where(l => l.StartsWith(prefix)).ToArray();

        /// <summary>A ledger saved by earlier play: the given ranks bought, with or without the quest done.</summary>
        private static void Ledger(Game game, int level, int points, string @class, bool quest, params string[] ranks)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(game.LedgerFile)!);
            // Each rank is given as key=value, with the value defaulting to 1. So
            // "attack.power.star1=5" becomes {"Key":"attack.power.star1","Value":5} and
            // "attack.ultimate" gets Value 1; the doubled braces are literal braces inside the
            // interpolated string.
            string entries = string.Join(",", ranks.Select(r => r.Split('=')).Select(r => $"{{\"Key\":\"{r[0]}\",\"Value\":{(r.Length > 1 ? r[1] : "1")}}}"));
            File.WriteAllText(game.LedgerFile, $"{{\"Schema\":4,\"PlayerId\":1001,\"HighestLevel\":{level},\"EarnedPoints\":{points},\"Class\":\"{@class}\",\"Ranks\":[{entries}],\"IsUltimateQuestCompleted\":{(quest ? "true" : "false")}}}");
        }

        [Fact]
        public void TheNpcIsBuiltFromTheHammerForOneWood()
        {
            using var game = new Game();
            // The first build runs before any Wood is given and is refused with the
            // missing-requirements message; the second runs after the Wood and places the NPC.
            string output = game.Run("build Obvinia_MythicQuestNPC; " + Npc + "; status");
            Assert.Equal(new[] { "[build] refused Obvinia_MythicQuestNPC", "[build] placed Obvinia_MythicQuestNPC at (0.00, 0.00, 2.00)" }, Lines(output, "[build]"));
            Assert.Contains("[message] Missing requirements", output);
            // Only the Hammer is left, so the one Wood was consumed; carriage returns are removed
            // so the newline in the expected text matches.
            Assert.Contains("[status] inventory Hammer x1\n", output.Replace("\r", ""));
        }

        [Fact]
        public void HoverNamesTheNpcAndTintsTheAltarInTheLookersFamilyColour()
        {
            using var game = new Game();
            string output = game.Run(Npc + "; look Obvinia_MythicQuestNPC; class Warrior Berserker 1 warrior_berserker; look Obvinia_MythicQuestNPC");
            Assert.Equal(2, Lines(output, "[hover] The Ancient Vanguard | The Ancient Vanguard | [<color=yellow><b>E</b></color>] Speak").Length);
            // The first look, before any class, gives a white aura and light. The second, after
            // becoming a Warrior-family Berserker, gives both the same red, while the hover line
            // is identical both times.
            Assert.Equal(new[]
            {
                "[look] particles Aura RGBA(1.000, 1.000, 1.000, 1.000)", "[look] light Light RGBA(1.000, 1.000, 1.000, 1.000)",
                "[look] particles Aura RGBA(0.784, 0.125, 0.125, 1.000)", "[look] light Light RGBA(0.784, 0.125, 0.125, 1.000)"
            }, Lines(output, "[look]"));
        }

        [Fact]
        public void SpeakingAcceptsAMythicClassAtLevelNinetyAndRefusesABaseClass()
        {
            using var game = new Game();
            // The third class argument is the rank. A rank 3 Immortal at level 90 passes; a rank 0
            // base Warrior at 99 then fails, so level alone is not enough.
            string output = game.Run(Npc + "; class Warrior Immortal 3 warrior_berserker; level 90; use Obvinia_MythicQuestNPC; class Warrior Warrior 0; level 99; use Obvinia_MythicQuestNPC");
            Assert.Equal(new[] { Worthy, Unworthy }, Lines(output, "[message] ").Where(l => l == Worthy || l == Unworthy));
            // Both speeches report done, so a refusal arrives as a message, not as a failed use.
            Assert.Equal(new[] { "[use] done", "[use] done" }, Lines(output, "[use]"));
        }

        [Fact]
        public void MythicThresholdsAreRankThreeAndLevelNinetyOrSixtyForHunters()
        {
            using var game = new Game();
            // Traced in order: Immortal rank 3 at 89 is one level short; Windrunner rank 3 at 60
            // meets the Hunter level; the same at 59 falls short; Pathfinder rank 2 at 99 fails on
            // rank despite the level.
            string output = game.Run(Npc + "; class Warrior Immortal 3 warrior_berserker; level 89; use Obvinia_MythicQuestNPC; " +
                "class Hunter Windrunner 3 hunter_ranger; level 60; use Obvinia_MythicQuestNPC; level 59; use Obvinia_MythicQuestNPC; " +
                "class Hunter Pathfinder 2 hunter_ranger; level 99; use Obvinia_MythicQuestNPC");
            Assert.Equal(new[] { Unworthy, Worthy, Unworthy, Unworthy }, Lines(output, "[message] ").Where(l => l == Worthy || l == Unworthy));
        }

        /// <summary>
        /// Berserker, Warlord and Immortal class nodes, attack stars held at rank 5, then passive,
        /// actives, awakenings and attack.ultimate at rank 1.
        /// </summary>
        private static readonly string[] UltimatePath =
        {
            "class.Berserker.attack.1", "class.Berserker.attack.2", "class.Warlord.attack.1", "class.Warlord.attack.2",
            "class.Immortal.attack.1", "class.Immortal.attack.2", "class.Immortal.attack.3",
            "attack.power.star1=5", "attack.power.star2=5", "attack.power.star3=5", "attack.power.star4=5", "attack.power.star5=5", "attack.power.mastery",
            "attack.efficiency.star1=5", "attack.efficiency.star2=5", "attack.efficiency.star3=5", "attack.efficiency.star4=5", "attack.efficiency.star5=5",
            "attack.passive1", "attack.active1", "attack.active3", "attack.awake1a", "attack.awake2a", "attack.ultimate"
        };

        [Fact]
        public void QuestDoneUnlocksTheLearnedUltimateInSlotFiveAndUndoLocksItAgain()
        {
            using var game = new Game();
            Ledger(game, 90, 267, "Immortal", false, UltimatePath);
            const string Start = "class Warrior Immortal 3 warrior_berserker; level 90; equip SwordBronze; wait 11";
            // The first Z finds slot five locked and reports no skill; after quest done the same
            // key casts GodSlayer, and the flag is saved as true.
            string output = game.Run(Start + "; key Z; wait 1; quest done; key Z; wait 1");
            Assert.Equal(new[] { "[message] No skill assigned for this class.", "[message] GodSlayer!" }, Lines(output, "[message]"));
            Assert.Contains("[quest] accepted: ", output);
            Assert.Contains("\"IsUltimateQuestCompleted\":true", File.ReadAllText(game.LedgerFile));

            // This run starts from the saved ledger with the flag true. Quest undo is also
            // reported as accepted; it relocks the slot and writes the flag back as false.
            output = game.Run(Start + "; quest undo; key Z; wait 1");
            Assert.Contains("[quest] accepted: ", output);
            Assert.Equal(new[] { "[message] No skill assigned for this class." }, Lines(output, "[message]"));
            Assert.Contains("\"IsUltimateQuestCompleted\":false", File.ReadAllText(game.LedgerFile));
        }

        [Fact]
        public void AssignEquipsALearnedAttackAsThePanelDoesAndRefusesTheRestWithItsReason()
        {
            using var game = new Game();
            Ledger(game, 20, 57, "Warrior", false, "attack.power.star1=5", "attack.power.star2=5", "attack.efficiency.star1=5", "attack.efficiency.star2=5", "attack.active1");
            // Traced: Greater Cleave is refused as unlearned, Brace as not an attack, Arcane Bolt
            // as unlearned, and Cleaving Strike in slot 3 by the slot rule. Cleaving Strike in
            // slot 1 is equipped and persisted to the config as AttackSlot1.
            string output = game.Run("class Warrior Warrior 0; level 20; wait 11; assign 1 Greater Cleave; assign 1 Brace; assign 2 Arcane Bolt; assign 3 Cleaving Strike; assign 1 Cleaving Strike");
            const string Unlearned = "[assign] refused: That skill is not learned or its awakening/level/quest requirement is not met.";
            Assert.Equal(new[]
            {
                Unlearned, "[assign] refused: That skill is not an attack.", Unlearned,
                "[assign] refused: Slots 1-2 accept attacks; Slot 3 defense; Slot 4 utility; Slot 5 the Mythic ultimate.", "[assign] equipped:"
            }, Lines(output, "[assign]"));
            Assert.Contains("AttackSlot1 = Cleaving Strike", File.ReadAllText(game.ConfigFile));
        }

        [Fact]
        public void QuestAndAssignRefuseWhileNoTreeIsReady()
        {
            using var game = new Game();
            // With no class or wait first, quest fails on the missing character tree while assign
            // fails on the skill system.
            string output = game.Run("quest done; assign 1 Cleaving Strike");
            Assert.Equal(new[] { "[quest] refused: Character tree unavailable.", "[assign] refused: Skill system is not ready." }, Lines(output, "[quest]").Concat(Lines(output, "[assign]")));
            // Headless, both commands give the skill-system refusal, and neither run creates a
            // ledger file.
            output = game.Run("quest done; assign 1 Cleaving Strike", "--headless");
            Assert.Equal(new[] { "[quest] refused: Skill system is not ready.", "[assign] refused: Skill system is not ready." }, Lines(output, "[quest]").Concat(Lines(output, "[assign]")));
            Assert.False(File.Exists(game.LedgerFile));
        }
    }
}
