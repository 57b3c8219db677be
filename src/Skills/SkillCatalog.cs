/*
 * Keeps the catalog of class skills and the rules for unlocking them. SkillDefinition checks a
 * skill's data when it is built. Static rule classes hold fixed skill ids for each branch and
 * tier, along with pool membership tests and cooldown lookups. SkillRegistry works in order:
 * Register collects ActiveSkill instances, SealAndValidate checks each family's shape and
 * precomputes pools keyed by family, branch and rank, and after that Pool and ValidateTreeBindings
 * read those pools. AwakeningRules turns class rank and level into a tier. SkillCastEvents sends
 * cast notifications to subscribers and logs any subscriber exception through its shared Log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlreLio.Compatibility;
using AlreLio.Tree;
using BepInEx.Logging;
using UnityEngine;

namespace AlreLio.Skills
{
    /// <summary>
    /// Status effect that softens knockback: each hit taken has its push force cut to a fifth, and
    /// damage is not touched here.
    /// </summary>
    public sealed class GuardianUnbreakableEffect : StatusEffect
    {
        /// <summary>
        /// A null hit is skipped. Otherwise a push force of 10 becomes 2, and a force of 0 stays 0.
        /// </summary>
        public override void OnDamaged(HitData hit, Character attacker)
        {
            if (hit != null) hit.m_pushForce *= 0.2f;
        }
    }

    /// <summary>
    /// Immutable description of one skill, checked in the constructor so that later code can rely
    /// on a non-blank id and family and a valid role/tier pairing.
    /// </summary>
    public sealed class SkillDefinition
    {
        public string Id { get; }
        public string Family { get; }
        public string Branch { get; }
        public AwakeningTier Tier { get; }
        public SkillRole Role { get; }
        public SkillDamageType DamageType { get; }
        public string UnlockNodeId { get; }
        public int RequiredLevel { get; }
        public bool RequiresUltimateQuest { get; }
        public string MechanicId { get; }
        /// <summary>
        /// Throws on a blank id or family, and on an Ultimate whose tier is anything other than
        /// MythicAwake; for example, Ultimate with SecondAwake throws. unlockNodeId and mechanicId
        /// are stored exactly as given.
        /// </summary>
        public SkillDefinition(string id, string family, SkillRole role, AwakeningTier tier, SkillDamageType damageType, string unlockNodeId, int requiredLevel = 1, string branch = "", bool requiresUltimateQuest = false, string mechanicId = "")
        {
            if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(family)) throw new ArgumentException("Skill ID and family are required.");
            if (role == SkillRole.Ultimate && tier != AwakeningTier.MythicAwake) throw new ArgumentException("Ultimate skills must belong to Mythic Awake.");
            Id = id; Family = family; Role = role; Tier = tier; DamageType = damageType; UnlockNodeId = unlockNodeId;
            // Clamps the level to at least 1, so passing 0 or -5 gives 1 and passing 20 stays 20.
            RequiredLevel = Math.Max(1, requiredLevel);
            // A null branch becomes empty, so Matches and SealAndValidate can test Branch.Length
            // without a null check.
            Branch = branch ?? ""; RequiresUltimateQuest = requiresUltimateQuest;
            MechanicId = mechanicId;
        }

        /// <summary>
        /// An empty Branch means the skill belongs to the whole family, so any branch of that
        /// family matches. A non-empty Branch must equal the state's branch exactly.
        /// </summary>
        public bool Matches(ClassState state) =>
            Family == state.Family && (Branch.Length == 0 || Branch == state.Branch);
    }

    // ---- Detailed skill identifiers --------------------------------------
    internal static class ProtectorSkillRules
    {
        public const string IronGripId = "warrior_protector.1";
        public const string BastionId = "warrior_protector.2";
        public static bool IsFirstAwakeAttack(string id) => id == IronGripId || id == BastionId;
        /// <summary>
        /// Pool members mix plain display names such as "Cleaving Strike" with dotted ids, and
        /// every test is an exact, case-sensitive comparison.
        /// </summary>
        public static bool IsAttackPoolMember(string id) => id == "Cleaving Strike" || id == "Greater Cleave" || IsFirstAwakeAttack(id);
    }

    // ---- Second Awake per-branch pools ----
    internal static class SecondPaladinSkillRules
    {
        public const string HolyBastionId = "paladin_templar.rank2.1";
        public const string ShieldOfLightId = "paladin_templar.rank2.2";
        public const string RighteousVerdictId = "paladin_inquisitor.rank2.1";
        public const string AuraOfCensureId = "paladin_inquisitor.rank2.2";
        public const string DivineSanctuaryId = "paladin_clericknight.rank2.1";
        public const string ResurrectionId = "paladin_clericknight.rank2.2";

        /// <summary>
        /// True for all six second-tier ids across the three paladin branches, whichever class is
        /// asking.
        /// </summary>
        public static bool IsSecondAttack(string id) => id == HolyBastionId || id == ShieldOfLightId || id == RighteousVerdictId || id == AuraOfCensureId || id == DivineSanctuaryId || id == ResurrectionId;
        public static bool IsClass(string name) => name == "Crusader" || name == "Justicar" || name == "Saint";
        /// <summary>
        /// A second-awake class's pool is its branch's first-tier attack pool plus its own two
        /// rank2 ids. For example, "Justicar" with HolyBastionId is false because that id belongs
        /// only to "Crusader", and an unknown class name gives false.
        /// </summary>
        public static bool InPool(string name, string id) =>
            (name == "Crusader" && (TemplarSkillRules.IsAttackPoolMember(id) || id == HolyBastionId || id == ShieldOfLightId)) ||
            (name == "Justicar" && (InquisitorSkillRules.IsAttackPoolMember(id) || id == RighteousVerdictId || id == AuraOfCensureId)) ||
            (name == "Saint" && (ClericKnightSkillRules.IsAttackPoolMember(id) || id == DivineSanctuaryId || id == ResurrectionId));
    }
    internal static class SecondHunterSkillRules
    {
        public const string AmbushId = "hunter_ranger.rank2.1";
        public const string HunterSenseId = "hunter_ranger.rank2.2";
        public const string AlphaCallId = "hunter_beastmaster.rank2.1";
        public const string PrimalFuryId = "hunter_beastmaster.rank2.2";
        public const string SnipeId = "hunter_marksman.rank2.1";
        public const string DeadEyeId = "hunter_marksman.rank2.2";

        public static bool IsSecondAttack(string id) => id == AmbushId || id == HunterSenseId || id == AlphaCallId || id == PrimalFuryId || id == SnipeId || id == DeadEyeId;
        public static bool IsClass(string name) => name == "Pathfinder" || name == "BeastLord" || name == "Sharpshooter";
        /// <summary>
        /// Follows the same pattern as the paladin pools: Pathfinder, BeastLord and Sharpshooter
        /// each add their own two rank2 ids to their branch's first-tier pool.
        /// </summary>
        public static bool InPool(string name, string id) =>
            (name == "Pathfinder" && (RangerSkillRules.IsAttackPoolMember(id) || id == AmbushId || id == HunterSenseId)) ||
            (name == "BeastLord" && (BeastmasterSkillRules.IsAttackPoolMember(id) || id == AlphaCallId || id == PrimalFuryId)) ||
            (name == "Sharpshooter" && (MarksmanSkillRules.IsAttackPoolMember(id) || id == SnipeId || id == DeadEyeId));
    }
    internal static class SecondMageSkillRules
    {
        public const string ElementalStormId = "mage_elementalist.rank2.1";
        public const string AetherBeamId = "mage_elementalist.rank2.2";
        public const string VoidVortexId = "mage_warlock.rank2.1";
        public const string MaladyId = "mage_warlock.rank2.2";
        public const string ArcaneBarrageId = "mage_sorcerer.rank2.1";
        public const string SingularityId = "mage_sorcerer.rank2.2";

        public static bool IsSecondAttack(string id) => id == ElementalStormId || id == AetherBeamId || id == VoidVortexId || id == MaladyId || id == ArcaneBarrageId || id == SingularityId;
        /// <summary>
        /// Four of the six second-tier mage ids are channels; VoidVortexId and SingularityId are
        /// not.
        /// </summary>
        public static bool IsChannel(string id) => id == ElementalStormId || id == AetherBeamId || id == MaladyId || id == ArcaneBarrageId;
        public static bool IsClass(string name) => name == "Archmage" || name == "Occultist" || name == "HighSorcerer";
        /// <summary>
        /// Builds each mage class's pool from its branch's first-tier attacks plus its own two
        /// rank2 ids, so Archmage never picks up warlock or sorcerer skills.
        /// </summary>
        public static bool InPool(string name, string id) =>
            (name == "Archmage" && (ElementalistSkillRules.IsAttackPoolMember(id) || id == ElementalStormId || id == AetherBeamId)) ||
            (name == "Occultist" && (WarlockSkillRules.IsAttackPoolMember(id) || id == VoidVortexId || id == MaladyId)) ||
            (name == "HighSorcerer" && (SorcererSkillRules.IsAttackPoolMember(id) || id == ArcaneBarrageId || id == SingularityId));
    }
    internal static class SecondRogueSkillRules
    {
        public const string UmbralDashId = "rogue_assassin.rank2.1";
        public const string NightfallId = "rogue_assassin.rank2.2";
        public const string BladeDanceId = "rogue_duelist.rank2.1";
        public const string FlickerId = "rogue_duelist.rank2.2";
        public const string MirageId = "rogue_trickster.rank2.1";
        public const string MirrorShardId = "rogue_trickster.rank2.2";

        public static bool IsSecondAttack(string id) => id == UmbralDashId || id == NightfallId || id == BladeDanceId || id == FlickerId || id == MirageId || id == MirrorShardId;
        public static bool IsClass(string name) => name == "Shadowblade" || name == "Blademaster" || name == "Phantom";
        /// <summary>
        /// A rogue class name must match exactly; any other name makes every clause false and the
        /// result false.
        /// </summary>
        public static bool InPool(string name, string id) =>
            (name == "Shadowblade" && (AssassinSkillRules.IsAttackPoolMember(id) || id == UmbralDashId || id == NightfallId)) ||
            (name == "Blademaster" && (DuelistSkillRules.IsAttackPoolMember(id) || id == BladeDanceId || id == FlickerId)) ||
            (name == "Phantom" && (TricksterSkillRules.IsAttackPoolMember(id) || id == MirageId || id == MirrorShardId));
    }
    internal static class SecondWarriorSkillRules
    {
        public const string BloodTorrentId = "warrior_berserker.rank2.1";
        public const string DecapitateId = "warrior_berserker.rank2.2";
        public const string GladiatorsFocusId = "warrior_gladiator.rank2.1";
        public const string ColiseumSlamId = "warrior_gladiator.rank2.2";
        public const string PhalanxId = "warrior_protector.rank2.1";
        public const string UnbreakableId = "warrior_protector.rank2.2";

        public static bool IsSecondAttack(string id) => id == BloodTorrentId || id == DecapitateId || id == GladiatorsFocusId || id == ColiseumSlamId || id == PhalanxId || id == UnbreakableId;
        public static bool IsClass(string name) => name == "Warlord" || name == "Champion" || name == "Guardian";
        /// <summary>
        /// Guardian uses ProtectorSkillRules, so its pool also holds the base names "Cleaving
        /// Strike" and "Greater Cleave".
        /// </summary>
        public static bool InPool(string name, string id) =>
            (name == "Warlord" && (BerserkerSkillRules.IsAttackPoolMember(id) || id == BloodTorrentId || id == DecapitateId)) ||
            (name == "Champion" && (GladiatorSkillRules.IsAttackPoolMember(id) || id == GladiatorsFocusId || id == ColiseumSlamId)) ||
            (name == "Guardian" && (ProtectorSkillRules.IsAttackPoolMember(id) || id == PhalanxId || id == UnbreakableId));
    }

    // ---- Mythic-Awake ultimates ----
    internal static class MythicWarriorSkillRules
    {
        public const string GodSlayerId = "warrior_berserker.rank3.4";
        public const string WarlordsDomainId = "warrior_gladiator.rank3.4";
        public const string InvincibleId = "warrior_protector.rank3.4";
        public const float Duration = 6f;
        public static bool IsUltimate(string id) => id == GodSlayerId || id == WarlordsDomainId || id == InvincibleId;
        /// <summary>
        /// Any id other than GodSlayerId or InvincibleId gets 90, including ids that are not
        /// ultimates at all. For example, WarlordsDomainId gets 90 and GodSlayerId gets 120.
        /// </summary>
        public static float Cooldown(string id) => id == GodSlayerId ? 120f : id == InvincibleId ? 150f : 90f;
    }
    internal static class MythicPaladinSkillRules
    {
        public const string HeavenlyBastionId = "paladin_templar.rank3.4";
        public const string FinalJudgmentId = "paladin_inquisitor.rank3.4";
        public const string SeraphicGraceId = "paladin_clericknight.rank3.4";
        public const float Duration = 6f;
        public const float AllyRadius = 7f;
        public static bool IsUltimate(string id) => id == HeavenlyBastionId || id == FinalJudgmentId || id == SeraphicGraceId;
        /// <summary>
        /// Falls through to 150 for any id other than the first two, so SeraphicGraceId and
        /// unrelated ids both get 150.
        /// </summary>
        public static float Cooldown(string id) => id == HeavenlyBastionId ? 180f : id == FinalJudgmentId ? 120f : 150f;
    }
    internal static class MythicHunterSkillRules
    {
        public const string GaleForceId = "hunter_ranger.rank3.4";
        public const string ApexStampedeId = "hunter_beastmaster.rank3.4";
        public const string OneShotOneKillId = "hunter_marksman.rank3.4";
        public static bool IsUltimate(string id) => id == GaleForceId || id == ApexStampedeId || id == OneShotOneKillId;
        /// <summary>
        /// These three class names reach Mythic Awake at level 60 instead of 90 in
        /// AwakeningRules.AvailableTier.
        /// </summary>
        public static bool IsClass(string name) => name == "Windrunner" || name == "PrimalKing" || name == "Deadeye";
        /// <summary>
        /// OneShotOneKillId, and any unmatched id, falls through to 150.
        /// </summary>
        public static float Cooldown(string id) => id == GaleForceId ? 100f : id == ApexStampedeId ? 120f : 150f;
    }
    internal static class MythicMageSkillRules
    {
        public const string ElementalCataclysmId = "mage_elementalist.rank3.4";
        public const string VoidCollapseId = "mage_warlock.rank3.4";
        public const string SupernovaId = "mage_sorcerer.rank3.4";
        public const float Duration = 6f;
        public static bool IsUltimate(string id) => id == ElementalCataclysmId || id == VoidCollapseId || id == SupernovaId;
        /// <summary>
        /// VoidCollapseId gives 100, ElementalCataclysmId gives 120, and every other id,
        /// SupernovaId included, gives 140.
        /// </summary>
        public static float Cooldown(string id) => id == ElementalCataclysmId ? 120f : id == VoidCollapseId ? 100f : 140f;
    }
    internal static class MythicRogueSkillRules
    {
        public const string ReapersHarvestId = "rogue_assassin.rank3.4";
        public const string OmnislashId = "rogue_duelist.rank3.4";
        public const string DimensionalRiftId = "rogue_trickster.rank3.4";
        public static bool IsUltimate(string id) => id == ReapersHarvestId || id == OmnislashId || id == DimensionalRiftId;
        /// <summary>
        /// ReapersHarvestId gives 120, OmnislashId gives 140, and everything else falls through to
        /// 150.
        /// </summary>
        public static float Cooldown(string id) => id == ReapersHarvestId ? 120f : id == OmnislashId ? 140f : 150f;
    }
    internal static class RangerSkillRules
    {
        public const string WindArrowId = "hunter_ranger.1";
        public const string HailstormId = "hunter_ranger.2";

        public static bool IsFirstAwakeAttack(string id) => id == WindArrowId || id == HailstormId;
        /// <summary>
        /// Ranger and Marksman share the base names "Piercing Shot" and "Power Shot" and differ
        /// only in their first-tier ids.
        /// </summary>
        public static bool IsAttackPoolMember(string id) => id == "Piercing Shot" || id == "Power Shot" || IsFirstAwakeAttack(id);
    }
    internal static class MarksmanSkillRules
    {
        public const string SteadyShotId = "hunter_marksman.1";
        public const string PiercingRoundId = "hunter_marksman.2";

        public static bool IsFirstAwakeAttack(string id) => id == SteadyShotId || id == PiercingRoundId;
        public static bool IsAttackPoolMember(string id) => id == "Piercing Shot" || id == "Power Shot" || IsFirstAwakeAttack(id);
    }
    internal static class InquisitorSkillRules
    {
        public const string ChainsOfJusticeId = "paladin_inquisitor.1";
        public const string HolyFireId = "paladin_inquisitor.2";

        public static bool IsFirstAwakeAttack(string id) => id == ChainsOfJusticeId || id == HolyFireId;
        /// <summary>
        /// Inquisitor and Templar share the base names "Shield Strike" and "Judgment Strike" in
        /// their pools.
        /// </summary>
        public static bool IsAttackPoolMember(string id) => id == "Shield Strike" || id == "Judgment Strike" || IsFirstAwakeAttack(id);
    }
    internal static class SorcererSkillRules
    {
        public const string ArcaneMissilesId = "mage_sorcerer.1";
        public const string OverloadId = "mage_sorcerer.2";

        public static bool IsFirstAwakeAttack(string id) => id == ArcaneMissilesId || id == OverloadId;
        /// <summary>
        /// Sorcerer's pool is its two base bolt names plus its two first-tier ids.
        /// </summary>
        public static bool IsAttackPoolMember(string id) => id == "Arcane Bolt" || id == "Charged Arcane Bolt" || IsFirstAwakeAttack(id);
    }
    internal static class TemplarSkillRules
    {
        public const string HolyShieldId = "paladin_templar.1";
        public const string DivineRetributionId = "paladin_templar.2";

        public static bool IsFirstAwakeAttack(string id) => id == HolyShieldId || id == DivineRetributionId;
        public static bool IsAttackPoolMember(string id) => id == "Shield Strike" || id == "Judgment Strike" || IsFirstAwakeAttack(id);
    }

    /// <summary>
    /// Skills are registered first, then checked and frozen by SealAndValidate, and only after that
    /// do Pool lookups return anything.
    /// </summary>
    public sealed class SkillRegistry
    {
        /// <summary>
        /// Ordinal comparison, so ids differing only in case are separate keys.
        /// </summary>
        private readonly Dictionary<string, ActiveSkill> _byId = new Dictionary<string, ActiveSkill>(StringComparer.Ordinal);
        /// <summary>
        /// Registration order is kept, and it sets the order of every pool and of For results.
        /// </summary>
        private readonly List<ActiveSkill> _ordered = new List<ActiveSkill>();
        /// <summary>
        /// Keys take the form family:branch:rank, plus one base-only entry family::0 for each
        /// family.
        /// </summary>
        private readonly Dictionary<string, ActiveSkill[]> _pools = new Dictionary<string, ActiveSkill[]>(StringComparer.Ordinal);
        private bool _sealed;
        public IReadOnlyList<ActiveSkill> Skills => _ordered;
        /// <summary>
        /// Checks each family's layout, builds every pool and freezes the registry. A second call
        /// returns at once. If a check throws, _sealed stays false and any pools already built stay
        /// in place until a later call overwrites them under the same keys.
        /// </summary>
        public void SealAndValidate()
        {
            if (_sealed) return;
            foreach (var family in _ordered.Select(skill => skill.Family).Distinct())
            {
                // Base skills must be exactly four (two attacks, one defense, one utility), and
                // none may carry a branch.
                var bases = _ordered.Where(skill => skill.Family == family && skill.Tier == AwakeningTier.Base).ToArray();
                if (bases.Length != 4 || bases.Count(skill => skill.Role == SkillRole.Attack) != 2 ||
                    bases.Count(skill => skill.Role == SkillRole.Defense) != 1 || bases.Count(skill => skill.Role == SkillRole.Utility) != 1 ||
                    bases.Any(skill => skill.Definition.Branch.Length > 0))
                    throw new InvalidOperationException(family + " must define exactly two base attacks, one defense and one utility.");
                var attacks = bases.Where(skill => skill.Role == SkillRole.Attack).ToArray();
                // Both base attacks need a damage type other than None, a non-empty MechanicId,
                // and mechanic ids that differ from each other.
                if (attacks.Any(skill => skill.Definition.DamageType == SkillDamageType.None || skill.Definition.MechanicId.Length == 0) ||
                    attacks[0].Definition.MechanicId == attacks[1].Definition.MechanicId)
                    throw new InvalidOperationException(family + " base attacks need distinct mechanics and explicit damage types.");
                // Collects the distinct branches of non-base skills. A non-base skill with an
                // empty branch adds "", which then fails the Length test below.
                var branches = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Distinct(_ordered.Where(skill => skill.Family == family && skill.Tier != AwakeningTier.Base).Select(skill => skill.Definition.Branch)));
                if (branches.Length == 0) throw new InvalidOperationException(family + " has no awakening archetypes.");
                foreach (var branch in branches)
                {
                    var branchSkills = _ordered.Where(skill => skill.Family == family && skill.Definition.Branch == branch && skill.Tier != AwakeningTier.Base).ToArray();
                    // Each branch needs exactly five non-base skills: two FirstAwake attacks, two
                    // SecondAwake attacks and one MythicAwake ultimate. Levels must reach the tier
                    // minimum (20, 60 or 90, but 60 for hunter ultimates), and the ultimate must
                    // be quest-gated with a cooldown of at least 60. For example, a warrior
                    // ultimate at level 60 fails, while GaleForceId at 60 passes.
                    if (branch.Length == 0 || branchSkills.Length != 5 ||
                        branchSkills.Count(skill => skill.Tier == AwakeningTier.FirstAwake && skill.Role == SkillRole.Attack) != 2 ||
                        branchSkills.Count(skill => skill.Tier == AwakeningTier.SecondAwake && skill.Role == SkillRole.Attack) != 2 ||
                        branchSkills.Count(skill => skill.Tier == AwakeningTier.MythicAwake && skill.Role == SkillRole.Ultimate) != 1 ||
                        branchSkills.Any(skill => skill.Definition.RequiredLevel < (MythicHunterSkillRules.IsUltimate(skill.Id) ? 60 : AwakeningRules.RequiredLevel(skill.Tier))) ||
                        branchSkills.Any(skill => skill.Role == SkillRole.Ultimate && (!skill.Definition.RequiresUltimateQuest || skill.Cooldown.Value < 60f)))
                        throw new InvalidOperationException(branch + " must define 2 first attacks, 2 second attacks and one quest-gated long-cooldown ultimate.");
                    // Builds one pool for each rank 0 to 3: the bases plus the branch skills whose
                    // tier, as an integer, is at most that rank. Pool looks them up with the same
                    // (int)tier cast.
                    for (int rank = 0; rank <= 3; rank++)
                        _pools[family + ":" + branch + ":" + rank] = Enumerable.Concat(bases, branchSkills.Where(skill => (int)skill.Tier <= rank)).ToArray();
                }
                // Pool builds family + "::" + (int)tier for a Base tier, dropping the branch, and
                // that lookup finds this entry when the Base tier's integer value is 0.
                _pools[family + "::0"] = bases;
            }
            _sealed = true;
        }
        /// <summary>
        /// An unknown family or branch, or any call made before sealing, returns an empty array
        /// instead of throwing. For example, Family "F" and Branch "B" at SecondAwake look up
        /// "F:B:" + (int)SecondAwake.
        /// </summary>
        public IReadOnlyList<ActiveSkill> Pool(ClassState state, int level)
        {
            var tier = AwakeningRules.AvailableTier(state, level);
            return _pools.TryGetValue(state.Family + ":" + (tier == AwakeningTier.Base ? "" : state.Branch) + ":" + (int)tier, out var pool) ? pool : Array.Empty<ActiveSkill>();
        }

        /// <summary>
        /// Each skill must bind to an Active tree node with MaxRank 1, sitting in the column for
        /// its role and tier. Defense maps to Defense, Utility to Agility, and everything else
        /// (attacks and ultimates) to Attack.
        /// </summary>
        public void ValidateTreeBindings(TreeModel model)
        {
            foreach (var skill in _ordered)
            {
                // Takes the first node with a matching id; the node's MinimumTier must then equal
                // the skill's tier exactly, not just be at or below it.
                var node = model.Nodes.FirstOrDefault(candidate => candidate.Id == skill.Definition.UnlockNodeId);
                var expectedBranch = skill.Role == SkillRole.Defense ? TreeBranch.Defense : skill.Role == SkillRole.Utility ? TreeBranch.Agility : TreeBranch.Attack;
                if (node == null || node.Kind != TreeNodeKind.Active || node.MaxRank != 1 || node.Branch != expectedBranch || node.MinimumTier != skill.Tier)
                    throw new InvalidOperationException("Active skill must bind to a distinct single-purchase node in its role/tier column: " + skill.Id);
            }

            // Reads the pools built by SealAndValidate, so calling this before sealing checks only
            // the bindings above. Base skills sit in every pool of their family, while skills from
            // different branches never share a pool.
            foreach (var pool in _pools.Values)
                if (pool.Select(skill => skill.Definition.UnlockNodeId).Distinct().Count() != pool.Length)
                    throw new InvalidOperationException("A tier pool cannot bundle multiple active skills into one tree node.");
        }
        /// <summary>
        /// Checks run in order (sealed, null, id mismatch or undefined tier, duplicate), and the
        /// skill is added only after all of them pass.
        /// </summary>
        public void Register(ActiveSkill skill)
        {
            if (_sealed) throw new InvalidOperationException("The validated skill catalog is immutable.");
            if (skill == null) throw new ArgumentNullException(nameof(skill));
            if (skill.Id != skill.Definition.Id || !Enum.IsDefined(typeof(AwakeningTier), skill.Tier)) throw new InvalidOperationException("Skill identity/tier metadata is invalid: " + skill.Id);
            // The duplicate check comes before both adds, which keeps _byId and _ordered in step.
            if (_byId.ContainsKey(skill.Id)) throw new InvalidOperationException("Duplicate skill ID: " + skill.Id);
            _byId.Add(skill.Id, skill);
            _ordered.Add(skill);
        }
        /// <summary>
        /// A null id throws from Dictionary.TryGetValue, while an unknown id just returns false.
        /// </summary>
        public bool TryGet(string id, out ActiveSkill skill) => _byId.TryGetValue(id, out skill);
        /// <summary>
        /// Filters by role and family/branch match only, with no tier or level check, unlike Pool,
        /// and works before sealing too.
        /// </summary>
        public IEnumerable<ActiveSkill> For(ClassState state, SkillRole role) =>
            _ordered.Where(skill => skill.Definition.Role == role && skill.Definition.Matches(state));
    }

    public static class AwakeningRules
    {
        /// <summary>
        /// Tests the highest tier first. For example, rank 3 at level 70 gives SecondAwake, but for
        /// class "Deadeye" it gives MythicAwake. Rank 1 at level 90 stays FirstAwake, and any rank
        /// below level 20 gives Base.
        /// </summary>
        public static AwakeningTier AvailableTier(ClassState state, int mmoLevel) =>
            state.Rank >= 3 && mmoLevel >= (MythicHunterSkillRules.IsClass(state.Class) ? 60 : 90) ? AwakeningTier.MythicAwake :
            state.Rank >= 2 && mmoLevel >= 60 ? AwakeningTier.SecondAwake :
            state.Rank >= 1 && mmoLevel >= 20 ? AwakeningTier.FirstAwake : AwakeningTier.Base;
        /// <summary>
        /// Has no hunter exception; SealAndValidate applies the level-60 hunter ultimate rule
        /// separately.
        /// </summary>
        public static int RequiredLevel(AwakeningTier tier) =>
            tier == AwakeningTier.FirstAwake ? 20 : tier == AwakeningTier.SecondAwake ? 60 : tier == AwakeningTier.MythicAwake ? 90 : 1;
    }

    public static class SkillCastEvents
    {
        /// <summary>
        /// Must be set before Publish, which logs unconditionally, and before any failing
        /// subscriber is caught.
        /// </summary>
        internal static ManualLogSource Log;
        public static event Action<string, Player, ClassState> Started;
        public static event Action<string, Player, ClassState> Cast;
        /// <summary>
        /// Unlike Started and Cast, impact notifications are internal to this assembly.
        /// </summary>
        internal static event Action<string, Player, Vector3> Impact;

        /// <summary>
        /// Each handler runs on its own, so an exception from one is logged and the rest still run.
        /// Having no subscribers is a no-op.
        /// </summary>
        internal static void PublishImpact(string id, Player player, Vector3 point)
        {
            if (Impact == null) return;
            foreach (Action<string, Player, Vector3> handler in Impact.GetInvocationList())
                try { handler(id, player, point); }
                catch (Exception e) { Log.LogError("Cosmetic impact subscriber failed: " + e); }
        }

        internal static void PublishStarted(string id, Player player, ClassState state) =>
            PublishTo(Started, "start", id, player, state);

        /// <summary>
        /// Logs the cast at debug level and then notifies Cast subscribers under the "commit" phase
        /// label.
        /// </summary>
        internal static void Publish(string id, Player player, ClassState state)
        {
            Log.LogDebug($"{id} cast by {player.GetPlayerName()} ({state.Class}, rank {state.Rank}).");
            PublishTo(Cast, "commit", id, player, state);
        }

        /// <summary>
        /// The delegate passed in is a snapshot, so subscriptions added during dispatch are not
        /// called this round. The phase text only labels the error log line.
        /// </summary>
        private static void PublishTo(Action<string, Player, ClassState> handlers, string phase, string id, Player player, ClassState state)
        {
            if (handlers == null) return;
            foreach (Action<string, Player, ClassState> handler in handlers.GetInvocationList())
                try { handler(id, player, state); }
                catch (Exception e) { Log.LogError("Cosmetic cast " + phase + " subscriber failed: " + e); }
        }
    }
}
