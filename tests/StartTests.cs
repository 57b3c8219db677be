/*
 * Runs the game with only a wait or a few level changes and checks start-up. It covers the
 * initialization log, the config sections written, refusal when the class dependency is missing or
 * too old, the headless path, and skill points granted by level.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace AlreLio.Tests
{
    /// <summary>The start: the plug-in loads under the example, refuses missing or old dependencies and grants points by level.</summary>
    public class StartTests
    {
        [Fact]
        public void StartLogsTheSkillCountAndWritesEveryConfigSection()
        {
            using var game = new Game();
            string output = game.Run("wait 1");
            Assert.Contains("AlreLio initialized; 95 skill(s). Config: " + game.ConfigFile, output);
            string config = File.ReadAllText(game.ConfigFile);
            // Counts sections starting "[Skill " but skips Skill Tree, Skill HUD, Skill Cast
            // Timing and those starting Skill Animation, leaving one section per registered skill:
            // 95.
            Assert.Equal(95, Regex.Matches(config, @"^\[Skill (?!Tree\]|HUD\]|Cast Timing\]|Animation)[^\]]+\]", RegexOptions.Multiline).Count);
            foreach (var section in new[] { "[Controls]", "[Skill Tree]", "[Skill HUD]", "[Visuals]" }) Assert.Contains(section, config);
            Assert.DoesNotContain("Skill input disabled after runtime failure", output);
        }

        [Fact]
        public void MissingClassModIsRefusedAndFramesStillRun()
        {
            using var game = new Game();
            // --without removes the class dependency; start-up aborts with a message, and the
            // frame in the wait still runs with no [error] line.
            string output = game.Run("wait 1", "--without", "com.obvinia.valheim.epicclasssystem");
            Assert.Contains("AlreLio initialization aborted safely", output);
            Assert.Contains("Required ObviniaEpicClassSystem is missing.", output);
            Assert.DoesNotContain("[error]", output);
        }

        [Fact]
        public void OldClassModIsRefused()
        {
            using var game = new Game();
            // 0.0.20 is one patch below the 0.0.21 minimum, so start-up never reaches the
            // initialized line.
            string output = game.Run("wait 1", "--class-mod-version", "0.0.20");
            Assert.Contains("Requires Class mod 0.0.21 or newer; found 0.0.20", output);
            Assert.DoesNotContain("AlreLio initialized", output);
        }

        [Fact]
        public void HeadlessStartBuildsNoTreeMenuOrEffects()
        {
            using var game = new Game();
            string output = game.Run("wait 1", "--headless");
            Assert.Contains("AlreLio initialized; 95 skill(s).", output);
            Assert.DoesNotContain("skill presentation cache", output);
            Assert.DoesNotContain("[error]", output);
            Assert.DoesNotContain("Skill input disabled", output);
        }

        [Fact]
        public void LevelsEarnPointsOnceAndTheLedgerIsReloaded()
        {
            using var game = new Game();
            Assert.Contains("[message] +12 skill points!", game.Run("class Warrior Warrior 0; level 5; wait 1"));
            string ledger = File.ReadAllText(game.LedgerFile);
            Assert.Contains("\"EarnedPoints\":12", ledger);
            Assert.Contains("\"HighestLevel\":5", ledger);
            // Traced: the first run earned 12 at level 5. This run's repeat of level 5 earns
            // nothing, level 7 earns 6 and level 1000 earns nothing, leaving one points message.
            string again = game.Run("class Warrior Warrior 0; level 5; wait 1; level 7; wait 1; level 1000; wait 1");
            Assert.Equal(new[] { "[message] +6 skill points!" }, again.Split('\n').Where(l => l.Contains("skill points")).Select(l => l.Trim()));
            Assert.DoesNotContain("Skill input disabled", again);
        }
    }
}
