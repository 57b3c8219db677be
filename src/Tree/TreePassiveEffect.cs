/*
 * Hidden status effect that applies skill-tree passive bonuses to its bearer. It affects carry
 * weight, regeneration, speed, stamina costs, fall damage and experience for gathering skills.
 * Every override reads the bonuses live from the attached tree service, so changed values take
 * effect without re-adding the effect.
 */
using UnityEngine;

namespace AlreLio.Tree
{
    internal sealed class TreePassiveEffect : StatusEffect
    {
        private static readonly TreeBonuses Empty = new TreeBonuses();
        internal SkillTreeService Tree;
        /// <summary>
        /// Falls back to a default TreeBonuses while no service is attached or the service is not
        /// Ready.
        /// </summary>
        private TreeBonuses Current => Tree != null && Tree.Ready ? Tree.Bonuses : Empty;

        public override void ModifyMaxCarryWeight(float baseLimit, ref float limit) => limit += Current.Carry;
        public override void ModifyHealthRegen(ref float regen) => regen *= 1f + Current.HealthRegen;
        public override void ModifyStaminaRegen(ref float regen) => regen *= 1f + Current.StaminaRegen;
        public override void ModifyEitrRegen(ref float regen) => regen *= 1f + Current.EitrRegen;
        public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 direction) => speed *= 1f + Current.MoveSpeed;
        public override void ModifyAttackStaminaUsage(float baseUse, ref float use) => use *= 1f - Current.AttackCostReduction;
        /// <summary>
        /// The block cost reduction is capped at half. Example: a reduction of 0.8 becomes 0.5, so
        /// a block use of 10 costs 5.
        /// </summary>
        public override void ModifyBlockStaminaUsage(float baseUse, ref float use) => use *= 1f - Mathf.Clamp(Current.BlockCostReduction, 0f, 0.5f);
        public override void ModifyRunStaminaDrain(float baseUse, ref float use, Vector3 direction) => use *= 1f - Current.RunCostReduction;
        public override void ModifyFallDamage(float baseDamage, ref float damage) => damage *= 1f - Current.FallReduction;
        /// <summary>
        /// Only woodcutting, pickaxe and fishing experience gains are boosted.
        /// </summary>
        public override void ModifyRaiseSkill(global::Skills.SkillType skill, ref float factor)
        {
            if (skill == global::Skills.SkillType.WoodCutting || skill == global::Skills.SkillType.Pickaxes || skill == global::Skills.SkillType.Fishing) factor *= 1f + Current.LifeExperience;
        }
    }
}
