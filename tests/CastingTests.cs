/*
 * Plays the game end to end through Game.Run: Saved.Character writes a character's tree ledger and
 * optional config before the run, the semicolon-separated commands become input lines, and the
 * tests match the printed [message], [status], [assign] and [rpc] lines with regular expressions.
 * Saved.Last and Saved.Count pull single values and counts from that output. Costs, damage,
 * cooldowns and positions are checked against numbers worked out from the items and tree stars.
 * Some tests reuse one Game across several runs, rewriting the ledger between them while the
 * config file persists.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace AlreLio.Tests
{
    /// <summary>A saved character for a run: its tree ledger and config lines, written before the game starts.</summary>
    internal static class Saved
    {
        /// <summary>Every star of the named paths at rank 5, e.g. Stars("attack.power", "attack.efficiency").</summary>
        public static string Stars(params string[] paths) => string.Join(" ", paths.SelectMany(p => Enumerable.Range(1, 5).Select(i => $"{p}.star{i}=5")));
        /// <summary>The attack branch through Base Attack II: both paths with their masteries and both base attacks.</summary>
        public static readonly string AttackBranch = Stars("attack.power", "attack.efficiency") + " attack.power.mastery=1 attack.efficiency.mastery=1 attack.active1=1 attack.active3=1";
        /// <summary>
        /// The first two stars of both attack paths at rank 5 plus the first base attack, the least
        /// a character needs to cast it.
        /// </summary>
        public const string BaseAttack = "attack.power.star1=5 attack.power.star2=5 attack.efficiency.star1=5 attack.efficiency.star2=5 attack.active1=1";
        public const string Defense = "defense.vitality.star1=5 defense.vitality.star2=5 defense.vitality.star3=5 defense.active2=1";
        public static readonly string Utility = Stars("agility.speed") + " agility.speed.mastery=1 agility.endurance.star1=5 agility.endurance.star2=5 agility.endurance.star3=5 agility.active4=1";

        /// <summary>Writes the character's tree (player 1001) and the given config lines, then returns the game.</summary>
        public static Game Character(this Game game, string @class, int level, string ranks, string config = "", bool quest = false)
        {
            // Each "key=value" token becomes one JSON entry with the value written unquoted, e.g.
            // "attack.active1=1" gives {"Key":"attack.active1","Value":1}; a token without "="
            // throws at r[1].
            var entries = ranks.Split(' ', System.StringSplitOptions.RemoveEmptyEntries).Select(r => r.Split('=')).Select(r => $"{{\"Key\":\"{r[0]}\",\"Value\":{r[1]}}}");
            Directory.CreateDirectory(Path.GetDirectoryName(game.LedgerFile)!);
            // Written as player 1001 to match LedgerFile's name; earned points are level times 3
            // plus 200, e.g. 260 at level 20.
            File.WriteAllText(game.LedgerFile, $"{{\"Schema\":4,\"PlayerId\":1001,\"HighestLevel\":{level},\"EarnedPoints\":{level * 3 + 200},\"Class\":\"{@class}\",\"Ranks\":[{string.Join(",", entries)}],\"IsUltimateQuestCompleted\":{(quest ? "true" : "false")}}}");
            // Written only when config is given, so a run with empty config keeps whatever file is
            // already there; "; " becomes a newline, so "[Passive Skills]; HunterProcChance = 1"
            // gives a section header and one key.
            if (config.Length > 0) File.WriteAllText(game.ConfigFile, config.Replace("; ", "\n") + "\n");
            return game;
        }

        /// <summary>The value printed after a label on the last status line holding it, e.g. Last(output, "stamina").</summary>
        public static string Last(string output, string label) => Regex.Matches(output, @"\b" + Regex.Escape(label) + @" ([^ \n]+)").Last().Groups[1].Value;
        /// <summary>
        /// Counts literal occurrences, with no word boundary.
        /// </summary>
        public static int Count(string output, string text) => Regex.Matches(output, Regex.Escape(text)).Count;
    }

    /// <summary>Casting through the keys as a player does: costs, cooldowns, refusals, variants, awakened skills, passives and the tree's stats.</summary>
    public class CastingTests
    {
        /// <summary>
        /// The common start: a rank 0 Warrior at level 20 with a second to settle.
        /// </summary>
        private const string Warrior = "class Warrior Warrior 0; level 20; wait 1";

        [Fact]
        public void ABaseAttackHitsCostsItsScaledStaminaAndCoolsDown()
        {
            using var game = new Game();
            // The second key press comes half a second after the first cast and is refused on
            // cooldown; the one after 7 more seconds casts again.
            string output = game.Character("Warrior", 20, Saved.BaseAttack).Run(Warrior + "; equip AxeBronze; spawn Greyling 2; key Mouse3; wait 0.5; status; key Mouse3; wait 1; key Mouse3; wait 7; key Mouse3; wait 1; status");
            Assert.Equal(2, Saved.Count(output, "[message] Shatterstrike!"));
            // 15 stamina less the efficiency path's 1%; the axe's 30 slash times 1.25, plus the power path's 2%.
            Assert.Contains("stamina 85.2/100", output);
            // 30 times 1.25 is 37.5, times 1.02 is 38.25, so 40 drops to 1.75, printed as 1.8.
            Assert.Contains("Greyling health 1.8/40", output);
            Assert.Contains("[message] Skill recovery is active.", output);
            Assert.Matches(@"\[message\] Cleaving Strike: 6\.\ds cooldown\.", output);
            // No Greyling status follows the last strike, so the second strike killed it.
            Assert.DoesNotContain("[status] Greyling", output.Substring(output.LastIndexOf("Shatterstrike!")));
        }

        [Fact]
        public void RefusedCastsSayWhyAndSpendNothing()
        {
            using var game = new Game();
            string output = game.Character("Mage", 20, Saved.BaseAttack).Run("class Mage Mage 0; level 20; wait 1; key Mouse3; wait 1.1; equip SwordBronze; key Mouse3; wait 1.1; status; equip StaffFireball; key Tab; key Mouse3; key Tab; mmo open; key Mouse3; mmo close; wait 0.1; status; key Mouse0; wait 0.7; key Mouse0; wait 0.7; key Mouse0; wait 0.7; key Mouse3; wait 0.1; status");
            // Unarmed, then with a sword; nothing at all while the inventory or the MMO panel is open; then out of eitr.
            Assert.Equal(new[] { "Equip the required class weapon.", "Equip the required class weapon.", "Insufficient stamina or eitr." }, Regex.Matches(output, @"\[message\] (.+)").Select(m => m.Groups[1].Value));
            // Eitr stays at 60 through every refusal; three staff swings at 20 each then empty it,
            // so the last skill press fails on cost.
            Assert.Equal(new[] { "60/60", "60/60", "0/60" }, Regex.Matches(output, @"eitr ([^ ]+)").Select(m => m.Groups[1].Value));
            // A refused cast sends no presentation RPC.
            Assert.DoesNotContain("[rpc]", output);
            using var second = new Game();
            // An empty tree learns nothing, so even with the right weapon no skill sits on the
            // key.
            string unlearned = second.Character("Mage", 20, "").Run("class Mage Mage 0; level 20; wait 1; equip StaffFireball; key Mouse3; wait 0.1; status");
            Assert.Contains("[message] No skill assigned for this class.", unlearned);
            Assert.Contains("eitr 60/60", unlearned);
        }

        [Fact]
        public void BlockingTurnsTheKeysIntoTheDefenseAndUtilitySkills()
        {
            using var game = new Game();
            // The 0.2-second status pairs bracket one Greyling hit each, the first before blocking
            // and the second after IronWall is cast with block held.
            string output = game.Character("Warrior", 30, Saved.Defense + " " + Saved.Utility).Run("class Warrior Warrior 0; level 30; wait 1; equip SwordBronze; spawn Greyling 2; wait 1.9; status; wait 0.2; status; hold Mouse1; wait 0.1; key Mouse3; wait 1.68; status; wait 0.2; status; wait 1; key Mouse4; wait 1; status");
            Assert.Contains("[message] IronWall!", output);
            Assert.Contains("effects HESS_TreePassives, HESS_Brace", output);
            // The Greyling's 10 slash a hit, 15% less under Brace (less the regeneration between the looks).
            var health = Regex.Matches(output, @"health ([\d.]+)/90").Select(m => float.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
            Assert.InRange(health[0] - health[1], 9.7f, 10f);
            // 10 less 15% is 8.5, minus the bit regenerated between the two looks.
            Assert.InRange(health[2] - health[3], 8.2f, 8.5f);
            // With the Greyling 2 ahead, the utility skill under block refuses to move.
            Assert.Contains("[message] Movement path is blocked or has no safe ground.", output);
            // Three endurance stars at rank 5 add 2.5 each to 100.
            Assert.Contains("stamina 107.5/107.5", output);
            using var second = new Game();
            // With nothing ahead, the Warrior's utility skill moves the player forward to z 5.
            string charge = second.Character("Warrior", 30, Saved.Utility).Run("class Warrior Warrior 0; level 30; wait 1; equip SwordBronze; hold Mouse1; wait 0.1; key Mouse4; wait 1; status");
            Assert.Contains("[message] Onslaught!", charge);
            Assert.Contains("position (0.00, 0.10, 5.00)", charge);
            using var third = new Game();
            string retreat = third.Character("Hunter", 30, Saved.Utility).Run("class Hunter Hunter 0; level 30; wait 1; equip Bow; hold Mouse1; wait 0.1; key Mouse4; wait 1; status");
            Assert.Contains("[message] Prowl!", retreat);
            // The Hunter's utility skill moves the player backward instead, to z -4.
            Assert.Contains("position (0.00, 0.10, -4.00)", retreat);
        }
    
        [Fact]
        public void APiercingShotSpendsAnArrowOnTheFirstMonsterAndTheArcaneBoltTravels()
        {
            using var game = new Game();
            string shot = game.Character("Hunter", 20, Saved.BaseAttack).Run("class Hunter Hunter 0; level 20; wait 1; equip Bow; give ArrowWood 10; spawn Greyling 6; spawn Greyling 9; key Mouse3; wait 0.5; status");
            Assert.Contains("[message] Volley!", shot);
            // One of the ten arrows is spent.
            Assert.Contains("ArrowWood x9", shot);
            // Only the Greyling at 9 is still listed, untouched, so the shot killed the one at 6
            // and went no further.
            Assert.Equal(1, Saved.Count(shot, "[status] Greyling health 40/40 at (0.00, 0.00, 9.00)"));
            Assert.Equal(1, Saved.Count(shot, "[status] Greyling"));
            using var second = new Game();
            string bolt = second.Character("Mage", 20, Saved.BaseAttack).Run("class Mage Mage 0; level 20; wait 1; equip StaffFireball; spawn Greyling 10; key Mouse3; wait 0.3; status; wait 0.5; status");
            Assert.Contains("[message] Ignis!", bolt);
            // 0.3 seconds after the cast the Greyling at 10 is still untouched and half a second
            // later it is at 4.3, so the bolt took time to arrive.
            Assert.Equal(new[] { "40/40", "4.3/40" }, Regex.Matches(bolt, @"Greyling health ([^ ]+)").Select(m => m.Groups[1].Value));
            // The bolt cost 12 of the 60 eitr.
            Assert.Equal("48/60", Saved.Last(bolt, "eitr"));
        }

        [Fact]
        public void AwakenedClassesCastTheirBranchAttackAndTheMythicUltimateOnZ()
        {
            using var game = new Game();
            // Rank 1 assigns its first branch skill to slot 1 and casts it on Mouse3; Z then finds
            // nothing, since the ultimate needs more.
            string first = game.Character("Berserker", 25, Saved.AttackBranch + " attack.awake1a=1").Run("class Warrior Berserker 1 warrior_berserker; level 25; wait 1; assign 1 warrior_berserker.1; equip SwordBronze; key Mouse3; wait 1; key Z; wait 0.1");
            Assert.Contains("[assign] equipped", first);
            Assert.Contains("[message] Bloodlust!", first);
            // A cast sends the presentation RPC carrying "R:" and the skill id.
            Assert.Contains("[rpc] HESS_Presentation_v1 R:warrior_berserker.1", first);
            Assert.Contains("[message] No skill assigned for this class.", first);
            string mythic = Saved.AttackBranch + " attack.awake1a=1 attack.awake2a=1 attack.ultimate=1";
            using var second = new Game();
            // Rank 3, level 90, the quest flag and the ultimate node together let Z cast.
            Assert.Contains("[message] GodSlayer!", second.Character("Immortal", 90, mythic, quest: true).Run("class Warrior Immortal 3 warrior_berserker; level 90; wait 1; equip SwordBronze; key Z; wait 1.5"));
            // Each of the four requirements missing in turn: the quest flag, rank 3, level 90, the node.
            foreach (var (@class, stage, level, ranks, quest) in new[] { ("Immortal", 3, 90, mythic, false), ("Warlord", 2, 90, mythic, true), ("Immortal", 3, 89, mythic, true), ("Immortal", 3, 90, mythic.Replace(" attack.ultimate=1", ""), true) })
            {
                string refused = second.Character(@class, level, ranks, quest: quest).Run($"class Warrior {@class} {stage} warrior_berserker; level {level}; wait 1; equip SwordBronze; key Z; wait 1.5");
                Assert.DoesNotContain("GodSlayer!", refused);
                Assert.Contains("[message] No skill assigned for this class.", refused);
            }
        }
    
        [Fact]
        public void TheWindupHoldsThePlayerAndIsDroppedWhenThePlayerDies()
        {
            using var game = new Game();
            // The config lengthens the strike's windup to 1.5 seconds; W is held from the start so
            // any movement would show in the position.
            string output = game.Character("Warrior", 20, Saved.BaseAttack, "[Skill Cast Timing]; Cleaving StrikeWindupSeconds = 1.5").Run(Warrior + "; equip SwordBronze; hold W; key Mouse3; wait 0.38; key Mouse0; wait 0.1; status; wait 1.2; status; release W; hold Mouse3; key Mouse0; release Mouse3; wait 0.7; status; key Mouse0; wait 0.7; status; wait 6; spawn Troll 2; wait 1; key Mouse3; wait 2; status");
            var positions = Regex.Matches(output, @"position \(0\.00, 0\.00, ([\d.]+)\)").Select(m => m.Groups[1].Value).ToArray();
            // Held in place through the windup (the attack key swings nothing), walking again once the strike is released.
            Assert.Equal("0.00", positions[0]);
            // The status 0.48 seconds after the press shows no movement; 1.2 seconds later the
            // windup has ended and the player has walked to 0.80.
            Assert.Equal("0.80", positions[1]);
            // With the skill key down (on cooldown) the attack key does not swing the sword; alone it does.
            var stamina = Regex.Matches(output, @"stamina ([\d.]+)/").Select(m => float.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
            // The first cast's 14.85 stamina is spent before the first look.
            Assert.Equal(85.15f, stamina[0], 1);
            // While Mouse3 is held with the skill on cooldown, Mouse0 swings nothing, so stamina
            // only regenerates.
            Assert.True(stamina[2] > stamina[1]);
            // Mouse0 alone swings and costs more than 9 stamina.
            Assert.True(stamina[3] < stamina[2] - 9f);
            // The Troll kills the player during the second windup: its strike never lands.
            Assert.Contains("[rpc] HESS_Presentation_v1 W:Cleaving Strike 3", output);
            Assert.Equal(1, Saved.Count(output, "Shatterstrike!"));
            Assert.DoesNotContain("R:Cleaving Strike 4", output);
            Assert.Contains("health 0/75", output);
            Assert.Contains("Troll health 600/600", output);
        }

        [Fact]
        public void PassivesFollowUpRangedHitsReflectMeleeHitsAndReturnThorns()
        {
            using var game = new Game();
            string volley = game.Character("Hunter", 20, "", "[Passive Skills]; HunterProcChance = 1").Run("class Hunter Hunter 0; level 20; wait 1; equip Bow; spawn Troll 5; hit Troll; status; wait 1; status");
            // The bow's 22 pierce, then three ethereal arrows of 35% each.
            Assert.Equal(new[] { "578/600", "554.9/600" }, Regex.Matches(volley, @"Troll health ([^ ]+)").Select(m => m.Groups[1].Value));
            using var second = new Game();
            // A chance of 1 makes the passive fire on every hit, and with the ethereal volley off
            // it repeats the full 22 hit instead: 578 less 22 is 556.
            string repeat = second.Character("Hunter", 20, "", "[Passive Skills]; HunterProcChance = 1; HunterEtherealVolley = false").Run("class Hunter Hunter 0; level 20; wait 1; equip Bow; spawn Troll 5; hit Troll; status");
            Assert.Equal("556/600", Saved.Last(repeat, "Troll health"));
            using var third = new Game();
            string reflect = third.Character("Warrior", 20, "", "[Passive Skills]; TankReflectChance = 1").Run(Warrior + "; spawn Greyling 2; wait 2.1; status");
            // With a reflect chance of 1, the Greyling loses 2 of its 40 to its own hits.
            Assert.Equal("38/40", Saved.Last(reflect, "Greyling health"));
            using var fourth = new Game();
            // Reflection is turned off so only thorns move the Greyling's health.
            string thorns = fourth.Character("Protector", 25, "class.Protector.defense.1=3 class.Protector.defense.2=3 class.Protector.defense.3=3", "[Passive Skills]; TankReflectChance = 0").Run("class Warrior Protector 1 warrior_protector; level 25; wait 1; spawn Greyling 2; wait 2.1; status");
            // Two thorns stars at rank 3 of the first awakening return 3% of the 10 slash.
            Assert.Equal("39.7/40", Saved.Last(thorns, "Greyling health"));
        }
    
        [Fact]
        public void TreeStarsRaiseTheStatsHitHarderAndCheapenTheStaff()
        {
            // One command list for both runs: bare stats, a sword swing, a hit on a Troll, then a
            // staff swing.
            const string commands = Warrior + "; status; equip SwordBronze; key Mouse0; wait 1.5; status; spawn Troll 2; hit Troll; status; equip StaffFireball; key Mouse0; wait 0.1; status";
            using var game = new Game();
            string before = game.Character("Warrior", 20, "").Run(commands);
            // The same Game with a rewritten ledger: one star at rank 5 in each of several paths
            // plus the first attack passive.
            string after = game.Character("Warrior", 20, "life.carry.star1=5 defense.vitality.star1=5 defense.armor.star1=5 agility.endurance.star1=5 intelligence.capacity.star1=5 intelligence.focus.star1=5 attack.power.star1=5 attack.efficiency.star1=5 attack.efficiency.star2=5 attack.passive1=1").Run(commands);
            Assert.Contains("health 75/75 stamina 100/100 eitr 60/60 armour 0 carry 300", before);
            // Each star shows as a flat gain: health +5, stamina +2.5, eitr +5, armour +0.5, carry
            // +10.
            Assert.Contains("health 80/80 stamina 102.5/102.5 eitr 65/65 armour 0.5 carry 310", after);
            Assert.Contains("effects HESS_TreePassives", after);
            // A sword swing, then half a second of regeneration: 10 less 1%, regenerating 12% faster.
            Assert.Contains("stamina 93/100", before);
            Assert.Contains("stamina 96/102.5", after);
            Assert.Equal(new[] { "565/600", "515/600" }, Regex.Matches(before, @"Troll health ([^ ]+)").Select(m => m.Groups[1].Value));
            // The sword hit does 35.3 instead of 35, and both runs lose exactly 50 between their
            // two Troll lines.
            Assert.Equal(new[] { "564.7/600", "514.7/600" }, Regex.Matches(after, @"Troll health ([^ ]+)").Select(m => m.Groups[1].Value));
            // The fireball staff's 20 eitr, 1% less with the focus path.
            Assert.Equal("40/60", Saved.Last(before, "eitr"));
            // 20 times 0.99 is 19.8, so 65 drops to 45.2.
            Assert.Equal("45.2/65", Saved.Last(after, "eitr"));
        }

        [Fact]
        public void ASecondAwakeCastShowsItsDisplayName()
        {
            using var game = new Game();
            // The second-awake skill is assigned to slot 2 and cast on Mouse4.
            string output = game.Character("Warlord", 60, Saved.AttackBranch + " attack.awake1a=1 attack.awake2a=1").Run("class Warrior Warlord 2 warrior_berserker; level 60; wait 1; assign 2 warrior_berserker.rank2.1; equip SwordBronze; key Mouse4; wait 1.5");
            Assert.Contains("[message] BloodTorrent!", output);
            // The message shows the display name, never the skill id.
            Assert.DoesNotContain("[message] warrior_berserker", output);
        }
    
        [Fact]
        public void TheLoadoutFillsEachSlotSwapsOnAssignAndKeepsAClearedSlotEmpty()
        {
            const string start = "class Warrior Warrior 0; level 30; wait 1; equip SwordBronze; ";
            using var game = new Game();
            // Unassigned, Mouse3 and Mouse4 fire slots 1 and 2, with block held they fire the
            // defense and utility skills, and Z has nothing at rank 0.
            string defaults = game.Character("Warrior", 30, Saved.AttackBranch + " " + Saved.Defense + " " + Saved.Utility).Run(start + "key Mouse3; wait 1; key Mouse4; wait 1; hold Mouse1; wait 0.1; key Mouse3; wait 1; key Mouse4; wait 1; release Mouse1; key Z; wait 1");
            Assert.Equal(new[] { "Shatterstrike!", "Bladestorm!", "IronWall!", "Onslaught!", "No skill assigned for this class." }, Regex.Matches(defaults, @"\[message\] (.+)").Select(m => m.Groups[1].Value));
            // Assigning Greater Cleave to slot 1 moves the skill it replaced to slot 2, so the two
            // keys swap.
            string swapped = game.Run(start + "assign 1 Greater Cleave; key Mouse3; wait 1; key Mouse4; wait 1");
            Assert.Equal(new[] { "Bladestorm!", "Shatterstrike!" }, Regex.Matches(swapped, @"\[message\] (.+)").Select(m => m.Groups[1].Value));
            // The swap is written back to the config file.
            string config = File.ReadAllText(game.ConfigFile);
            Assert.Contains("AttackSlot1 = Greater Cleave", config);
            Assert.Contains("AttackSlot2 = Cleaving Strike", config);
            // Marks slot 3 as cleared; the next run leaves it empty instead of filling it with its
            // default.
            File.WriteAllText(game.ConfigFile, Regex.Replace(config, "SkillSlot3 = .*", "SkillSlot3 = @unassigned"));
            Assert.Contains("[message] No skill assigned for this class.", game.Run(start + "hold Mouse1; wait 0.1; key Mouse3; wait 1"));
        }
    }
}
