/*
 * Defines a sample warrior ability with a 12 second cooldown, 25 stamina and no eitr. Its static
 * definition requires level 20 and targets the awake1a key, and a cast does nothing beyond
 * publishing the cast event.
 */
using BepInEx.Configuration;
using AlreLio.Compatibility;

namespace AlreLio.Skills
{
    /// <summary>
    /// Sample warrior attack skill.
    /// </summary>
    public sealed class WhirlwindSkill : ActiveSkill
    {
        /// <summary>
        /// The definition is shared by every instance, since it is static and built once.
        /// </summary>
        private static readonly SkillDefinition Metadata = new SkillDefinition("Whirlwind.Sample", "Warrior", SkillRole.Attack, AwakeningTier.FirstAwake, SkillDamageType.Slash, "attack.awake1a", 20, "warrior_berserker", false, "");
        public override SkillDefinition Definition => Metadata;

        public WhirlwindSkill(ConfigFile config)
            : base(config, "Whirlwind", 12f, 25f, 0f)
        {
        }

        protected override bool MeetsRequirement(ClassState state)
        {
            // Needs the Warrior family, the berserker branch and at least rank 1.
            return Metadata.Matches(state) && state.Rank >= 1;
        }

        /// <summary>
        /// Only publishes the cast event; no damage or effects are applied here.
        /// </summary>
        protected override void OnCommitted(Player player, ClassState state)
        {
            SkillCastEvents.Publish(Id, player, state);
        }
    }
}
