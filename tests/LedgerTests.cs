/*
 * Runs the whole game through the Game harness and inspects the ledger file it writes, along with
 * the last-good copy kept beside it with a .bak suffix. One test saves twice so that a backup
 * exists, corrupts the main file, and checks that the next run restores the older save. The other
 * seeds a schema 3 file and expects it rewritten as schema 4 with its ranks kept. It then seeds a
 * schema 4 file that spends more than it earned, with no backup, and expects the load refused and
 * the file left byte for byte.
 */
using System.IO;
using Xunit;

namespace AlreLio.Tests
{
    /// <summary>The ledger file: saved with a last-good backup, recovered from it, and migrated from older schemas on load.</summary>
    public class LedgerTests
    {
        /// <summary>
        /// Warrior at MMO level 5, with one second waited, which both tests use to start the game.
        /// </summary>
        private const string Start = "class Warrior Warrior 0; level 5; wait 1";

        [Fact]
        public void ACorruptLedgerIsRecoveredFromItsLastGoodBackup()
        {
            using var game = new Game();
            // Saves at level 5 and then at level 7, so a .bak exists next to the main ledger.
            game.Run(Start + "; level 7; wait 1");
            Assert.True(File.Exists(game.LedgerFile + ".bak"));
            File.WriteAllText(game.LedgerFile, "{ not json");
            string output = game.Run(Start);
            Assert.Contains("Recovered tree ledger from its last-good backup.", output);
            // The file is back at 5 rather than 7, so it was restored from the backup and not from
            // the save that was corrupted.
            Assert.Contains("\"HighestLevel\":5", File.ReadAllText(game.LedgerFile));
        }

        [Fact]
        public void AnOlderSchemaIsMigratedAndAnInvalidLedgerDisablesTheTree()
        {
            using var game = new Game();
            Directory.CreateDirectory(Path.GetDirectoryName(game.LedgerFile)!);
            File.WriteAllText(game.LedgerFile, "{\"Schema\":3,\"PlayerId\":1001,\"HighestLevel\":4,\"EarnedPoints\":9,\"Class\":\"Warrior\",\"Ranks\":[{\"Key\":\"life.carry.star1\",\"Value\":2}],\"IsUltimateQuestCompleted\":false}");
            Assert.Contains("Skill columns corrected", game.Run(Start));
            string ledger = File.ReadAllText(game.LedgerFile);
            Assert.Contains("\"Schema\":4", ledger);
            Assert.Contains("\"Key\":\"life.carry.star1\",\"Value\":2", ledger);

            string overspent = "{\"Schema\":4,\"PlayerId\":1001,\"HighestLevel\":4,\"EarnedPoints\":1,\"Class\":\"Warrior\",\"Ranks\":[{\"Key\":\"life.carry.star1\",\"Value\":2}],\"IsUltimateQuestCompleted\":false}";
            File.WriteAllText(game.LedgerFile, overspent);
            File.Delete(game.LedgerFile + ".bak");
            // Two ranks were bought from one earned point, and no backup remains, so the load
            // fails and the file must stay untouched.
            Assert.Contains("Skill tree persistence failed for 1001; existing files retained", game.Run(Start));
            Assert.Equal(overspent, File.ReadAllText(game.LedgerFile));
        }
    }
}
