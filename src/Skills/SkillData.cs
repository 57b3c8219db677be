/*
 * Declares the enumerations that describe skills: attack patterns, awakening tiers, base skill
 * kinds, passive triggers, damage types, roles and slots.
 */
namespace AlreLio.Skills
{
    public enum ArchetypeAttackPattern
    {
        Cone, Nova, Projectile, TripleVolley
    }

    public enum AwakeningTier
    {
        Base, FirstAwake, SecondAwake, MythicAwake
    }

    public enum BaseSkillKind
    {
        Cleave, Brace, Bolt, Ward, Shot, Trail, Cut, Smoke, Shield, Steadfast,
        Shockwave, ElementalNova, Volley, FanOfKnives, RadiantBurst, Dash, Evasion
    }

    public enum PassiveTrigger
    {
        /// <summary>
        /// None is the first member, so a default PassiveTrigger is None.
        /// </summary>
        None, RangedHit, DamageTaken
    }

    public enum SkillDamageType
    {
        None, Slash, Blunt, Pierce, Fire, Frost, Lightning, Poison, Spirit
    }

    public enum SkillRole
    {
        Attack, Defense, Utility, Ultimate
    }

    public enum SkillSlot
    {
        /// <summary>
        /// None is the first member, so an unassigned SkillSlot defaults to None.
        /// </summary>
        None, AttackOne, AttackTwo, Defense, Utility, Ultimate
    }
}
