/*
 * Exercises the skill registry directly. The two catalogs register into it, SealAndValidate and
 * ValidateTreeBindings check it, and once sealed any further Register throws.
 */
using System;
using System.IO;
using AlreLio.Skills;
using BepInEx.Configuration;
using Xunit;

namespace AlreLio.Tests
{
    /// <summary>The skill registry: sealed after validation, refusing duplicates and incomplete families.</summary>
    public class RegistryTests
    {
        /// <summary>
        /// Each call gets a unique temp config path, and SaveOnConfigSet is off so binding entries
        /// does not write the file on every set.
        /// </summary>
        private static ConfigFile Config() => new ConfigFile(Path.Combine(Path.GetTempPath(), "alrelio-" + Guid.NewGuid().ToString("N") + ".cfg"), false) { SaveOnConfigSet = false };
        private static BaseClassSkill Skill(ConfigFile cfg, string id, int slot, BaseSkillKind kind) => new BaseClassSkill(cfg, null, id, "Warrior", slot, kind, "test", 8, 15, 0, 1, 2.5f, 1f);

        [Fact]
        public void TheFullCatalogValidatesAndIsThenSealed()
        {
            var cfg = Config();
            var registry = new SkillRegistry();
            BaseClassCatalog.Register(cfg, null, registry);
            TieredSkillCatalog.Register(cfg, registry);
            registry.SealAndValidate();
            registry.ValidateTreeBindings(new AlreLio.Tree.TreeModel());
            Assert.Equal(95, registry.Skills.Count);
            // The count of 95 matches the start log and the per-skill config sections counted in
            // the start tests.
            var error = Assert.Throws<InvalidOperationException>(() => registry.Register(Skill(cfg, "Late", 1, BaseSkillKind.Cleave)));
            Assert.Contains("immutable", error.Message);
        }

        [Fact]
        public void ADuplicateIdOrAnIncompleteFamilyIsRefused()
        {
            var cfg = Config();
            var registry = new SkillRegistry();
            registry.Register(Skill(cfg, "Cleaving Strike", 1, BaseSkillKind.Cleave));
            Assert.Contains("Duplicate", Assert.Throws<InvalidOperationException>(() => registry.Register(Skill(cfg, "Cleaving Strike", 1, BaseSkillKind.Cleave))).Message);
            // One Cleave skill alone is an incomplete family, so sealing throws even though the
            // registry holds one valid entry.
            Assert.Throws<InvalidOperationException>(() => registry.SealAndValidate());
        }
    }
}
