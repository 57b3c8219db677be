/*
 * Calls TreeModel directly on in-memory ledgers with no game running. It covers points earned by
 * level, class changes, validation and schema migration. Every test shares one model instance,
 * while each builds its own ledger for player 7.
 */
using System.Collections.Generic;
using AlreLio.Tree;
using Xunit;

namespace AlreLio.Tests
{
    /// <summary>The tree's ledger rules: points by level, class changes, and what a valid ledger is.</summary>
    public class TreeModelTests
    {
        private static readonly TreeModel Model = new TreeModel();
        private static TreeLedger Ledger(int earned = 30, int highest = 10) => new TreeLedger { PlayerId = 7, EarnedPoints = earned, HighestLevel = highest, Class = "Warrior" };

        [Fact]
        public void OnlyANewHighestLevelInRangeEarnsPoints()
        {
            var ledger = Ledger(0, 10);
            // From highest 10 to 13 with 2 as the last argument, three new levels add 6 points.
            // Repeating 13, dropping to 12, jumping to 1000, or passing 11 as the last argument
            // all earn nothing and leave the highest at 13.
            Assert.True(Model.ObserveLevel(ledger, 13, 2));
            Assert.Equal(6, ledger.EarnedPoints);
            Assert.False(Model.ObserveLevel(ledger, 13, 2));
            Assert.False(Model.ObserveLevel(ledger, 12, 2));
            Assert.False(Model.ObserveLevel(ledger, 1000, 2));
            Assert.False(Model.ObserveLevel(ledger, 20, 11));
            Assert.Equal(6, ledger.EarnedPoints);
            Assert.Equal(13, ledger.HighestLevel);
        }

        [Fact]
        public void APromotionKeepsRanksAndAnyOtherClassRefundsThem()
        {
            var ledger = Ledger();
            Assert.True(Model.Buy(ledger, "life.carry.star1", "Warrior", out _));
            // Berserker keeps the Warrior rank. Mage clears every rank and frees all 30 earned
            // points, and setting Mage again reports no change.
            Assert.True(Model.SetClass(ledger, "Berserker"));
            Assert.Equal(1, Model.Rank(ledger, "life.carry.star1"));
            Assert.True(Model.SetClass(ledger, "Mage"));
            Assert.Empty(ledger.Ranks);
            Assert.Equal(30, Model.Available(ledger));
            Assert.False(Model.SetClass(ledger, "Mage"));
        }

        [Fact]
        public void ValidateRefusesAForeignSchemaPlayerOrphanOrOverspend()
        {
            var ledger = Ledger(2);
            ledger.Ranks["life.carry.star1"] = 2;
            Assert.True(Model.Validate(ledger, 7));
            Assert.False(Model.Validate(ledger, 8));
            Assert.False(Model.Validate(new TreeLedger { PlayerId = 7, Schema = 3, Class = "" }, 7));
            ledger.Ranks["life.carry.star3"] = 1;
            // Adding star3 makes the ledger invalid, the orphan case the test name refers to.
            Assert.False(Model.Validate(ledger, 7));
            var overspent = Ledger(1);
            overspent.Ranks["life.carry.star1"] = 2;
            Assert.False(Model.Validate(overspent, 7));
            // Earning 1 point but holding rank 2 is invalid, and Available reports 0 rather than a
            // negative balance.
            Assert.Equal(0, Model.Available(overspent));
        }

        [Fact]
        public void AColumnLedgerMigratesKeepingItsValidRanks()
        {
            var ledger = new TreeLedger { Schema = 3, PlayerId = 7, EarnedPoints = 20, HighestLevel = 8, Class = "Warrior", Ranks = new Dictionary<string, int> { ["life.carry.star1"] = 1 } };
            // The schema 3 ledger keeps its valid rank and becomes schema 4, but only when
            // migrated for its own player.
            Assert.True(Model.MigrateColumns(ledger, 7));
            Assert.Equal(4, ledger.Schema);
            Assert.Equal(1, Model.Rank(ledger, "life.carry.star1"));
            ledger.Schema = 3;
            Assert.False(Model.MigrateColumns(ledger, 8));
            var legacy = new TreeLedger { Schema = 1, PlayerId = 7, EarnedPoints = 20, HighestLevel = 8, Class = "Warrior", Ranks = new Dictionary<string, int> { ["life.star1"] = 1 } };
            // The schema 1 ledger's rank is dropped while its 20 earned points stay.
            Assert.True(Model.MigrateLegacy(legacy, 7));
            Assert.Empty(legacy.Ranks);
            Assert.Equal(20, legacy.EarnedPoints);
        }
    }
}
