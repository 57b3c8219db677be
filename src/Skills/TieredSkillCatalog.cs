/*
 * Builds the class abilities from a static table of fifteen branches, registering five abilities
 * per branch with fixed tiers, patterns and base numbers. For each branch it derives a primary
 * damage type from the family and branch suffix, and a secondary type from the primary. Add turns
 * each entry into an id, a slot key, a definition and a description. It then creates a
 * TieredArchetypeSkill whose cooldown is overridden by the mythic rule classes for ultimates.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using AlreLio.Runtime;

namespace AlreLio.Skills
{
    /// <summary>
    /// Registers five class abilities for each of the fifteen class branches.
    /// </summary>
    internal static class TieredSkillCatalog
    {
        /// <summary>
        /// Holds one branch's family, branch prefix and the five ability names in tier order.
        /// </summary>
        private sealed class Archetype
        {
            public readonly string Family;
            public readonly string Branch;
            public readonly string FirstA;
            public readonly string FirstB;
            public readonly string SecondA;
            public readonly string SecondB;
            public readonly string Ultimate;

            public Archetype(string family, string branch, string firstA, string firstB, string secondA, string secondB, string ultimate)
            {
                Family = family; Branch = branch; FirstA = firstA; FirstB = firstB; SecondA = secondA; SecondB = secondB; Ultimate = ultimate;
            }
        }

        /// <summary>
        /// Each branch prefix becomes the start of every ability id, so these strings must match
        /// the ids compared elsewhere, such as "mage_warlock.rank3.4".
        /// </summary>
        private static readonly IReadOnlyList<Archetype> Archetypes = new[]
        {
            new Archetype("Warrior","warrior_berserker","Bloodlust","Rampage","BloodTorrent","Decapitate","GodSlayer"),
            new Archetype("Warrior","warrior_gladiator","Retribution","ChallengingRoar","GladiatorsFocus","ColiseumSlam","WarlordsDomain"),
            new Archetype("Warrior","warrior_protector","IronGrip","Bastion","Phalanx","Unbreakable","Invincible"),
            new Archetype("Mage","mage_elementalist","ElementalBurst","Nova","ElementalStorm","AetherBeam","ElementalCataclysm"),
            new Archetype("Mage","mage_warlock","Miasma","Decay","VoidVortex","Malady","VoidCollapse"),
            new Archetype("Mage","mage_sorcerer","ArcaneMissiles","Overload","ArcaneBarrage","Singularity","Supernova"),
            new Archetype("Hunter","hunter_ranger","WindArrow","Hailstorm","Ambush","HunterSense","GaleForce"),
            new Archetype("Hunter","hunter_beastmaster","FeralBite","PackCall","AlphaCall","PrimalFury","ApexStampede"),
            new Archetype("Hunter","hunter_marksman","SteadyShot","PiercingRound","Snipe","DeadEye","OneShotOneKill"),
            new Archetype("Rogue","rogue_assassin","PhantomStrike","Execution","UmbralDash","Nightfall","ReapersHarvest"),
            new Archetype("Rogue","rogue_duelist","Riposte","Flurry","BladeDance","Flicker","Omnislash"),
            new Archetype("Rogue","rogue_trickster","Fakeout","Phantasm","Mirage","MirrorShard","DimensionalRift"),
            new Archetype("Paladin","paladin_templar","HolyShield","DivineRetribution","HolyBastion","ShieldOfLight","HeavenlyBastion"),
            new Archetype("Paladin","paladin_inquisitor","ChainsOfJustice","HolyFire","RighteousVerdict","AuraOfCensure","FinalJudgment"),
            new Archetype("Paladin","paladin_clericknight","Purify","DivineGrace","DivineSanctuary","Resurrection","SeraphicGrace"),
        };

        public static void Register(ConfigFile config, SkillRegistry registry)
        {
            foreach (var archetype in Archetypes)
            {
                SkillDamageType primary = PrimaryDamage(archetype.Family, archetype.Branch);
                // Arguments after the damage type are cooldown, stamina, eitr, power (raw damage)
                // and range. For example, the first attack uses a 16 s cooldown, 24 stamina, no
                // eitr, 46 damage and a 4 m range.
                Add(config, registry, archetype, archetype.FirstA, "first.attack1", AwakeningTier.FirstAwake, ArchetypeAttackPattern.Cone, primary, 16, 24, 0, 46, 4);
                Add(config, registry, archetype, archetype.FirstB, "first.attack2", AwakeningTier.FirstAwake, ArchetypeAttackPattern.Nova, SecondaryDamage(primary), 22, 30, 8, 38, 3.5f);
                Add(config, registry, archetype, archetype.SecondA, "second.attack1", AwakeningTier.SecondAwake, ArchetypeAttackPattern.Projectile, primary, 24, 36, 10, 72, 24);
                Add(config, registry, archetype, archetype.SecondB, "second.attack2", AwakeningTier.SecondAwake, ArchetypeAttackPattern.TripleVolley, SecondaryDamage(primary), 32, 42, 14, 54, 5);
                // The ultimate's cooldown of 90 is only used when no mythic rule class claims the
                // id.
                Add(config, registry, archetype, archetype.Ultimate, "ultimate", AwakeningTier.MythicAwake, ArchetypeAttackPattern.Nova, SecondaryDamage(primary), 90, 55, 30, 145, 7, true);
            }
        }

        private static void Add(ConfigFile config, SkillRegistry registry, Archetype archetype, string name, string suffix, AwakeningTier tier, ArchetypeAttackPattern pattern, SkillDamageType damage, float cooldown, float stamina, float eitr, float power, float range, bool ultimate = false)
        {
            // The suffix ending only picks A or B within a tier, and the ultimate ignores it. For
            // example, warrior_protector's SecondB becomes id "warrior_protector.rank2.2" with key
            // "attack.awake2b".
            string rankIndex = tier == AwakeningTier.FirstAwake ? (suffix.EndsWith("1") ? "1" : "2") : tier == AwakeningTier.SecondAwake ? (suffix.EndsWith("1") ? "rank2.1" : "rank2.2") : "rank3.4";
            string id = archetype.Branch + "." + rankIndex;
            string key = tier == AwakeningTier.FirstAwake ? "attack.awake1" + (suffix.EndsWith("1") ? "a" : "b") : tier == AwakeningTier.SecondAwake ? "attack.awake2" + (suffix.EndsWith("1") ? "a" : "b") : "attack.ultimate";
            // Hunter ultimates require level 60, and every other ability takes the level required
            // by its tier.
            var metadata = new SkillDefinition(id, archetype.Family, ultimate ? SkillRole.Ultimate : SkillRole.Attack, tier, damage, key, MythicHunterSkillRules.IsUltimate(id) ? 60 : AwakeningRules.RequiredLevel(tier), archetype.Branch, ultimate, pattern.ToString());
            // The interpolated value is the damage type's name, not the power number. For example,
            // "Bloodlust: FirstAwake cone attack dealing Slash damage."
            string description = ultimate ? $"{name}: Mythic ultimate ({damage}), dedicated to Slot 5.\n" +
                "Mythic quest: Complete the Mythic Ultimate quest before learning this skill.\n" +
                "Speak to The Ancient Vanguard, buildable with the Hammer for 1 Wood. Quest objectives and completion require a quest integration.\n" +
                $"Unlock requirements: Mythic class, MMO level {metadata.RequiredLevel}+, preceding class-path node, and quest completion." : $"{name}: {tier} {pattern.ToString().ToLowerInvariant()} attack dealing {damage} damage.";
            // The cooldown is checked against the Warrior, Mage, Hunter, Rogue and Paladin mythic
            // rules in that order. The first rule that claims the id supplies the cooldown,
            // otherwise the passed value is used.
            registry.Register(new TieredArchetypeSkill(config, metadata, pattern, description, MythicWarriorSkillRules.IsUltimate(id) ? MythicWarriorSkillRules.Cooldown(id) : MythicMageSkillRules.IsUltimate(id) ? MythicMageSkillRules.Cooldown(id) : MythicHunterSkillRules.IsUltimate(id) ? MythicHunterSkillRules.Cooldown(id) : MythicRogueSkillRules.IsUltimate(id) ? MythicRogueSkillRules.Cooldown(id) : MythicPaladinSkillRules.IsUltimate(id) ? MythicPaladinSkillRules.Cooldown(id) : cooldown, stamina, eitr, power, range));
        }

        private static SkillDamageType PrimaryDamage(string family, string branch)
        {
            switch (family)
            {
                // Protector branches deal Blunt, and the other warrior branches deal Slash.
                case "Warrior": return branch.EndsWith("protector") ? SkillDamageType.Blunt : SkillDamageType.Slash;
                case "Mage": return branch.EndsWith("elementalist") ? SkillDamageType.Fire : branch.EndsWith("warlock") ? SkillDamageType.Poison : SkillDamageType.Lightning;
                case "Hunter": return SkillDamageType.Pierce;
                case "Rogue": return SkillDamageType.Slash;
                // Paladin, and any unlisted family, falls back to Spirit.
                default: return SkillDamageType.Spirit;
            }
        }

        private static SkillDamageType SecondaryDamage(SkillDamageType primary)
        {
            switch (primary)
            {
                case SkillDamageType.Fire: return SkillDamageType.Frost;
                case SkillDamageType.Poison: return SkillDamageType.Spirit;
                case SkillDamageType.Lightning: return SkillDamageType.Frost;
                case SkillDamageType.Pierce: return SkillDamageType.Lightning;
                case SkillDamageType.Slash: return SkillDamageType.Blunt;
                // Blunt and Spirit both map to Fire here. For example, the protector's secondary
                // abilities deal Fire and the paladin's secondary abilities deal Fire.
                default: return SkillDamageType.Fire;
            }
        }
    }
}
