/*
 * Implements every catalog-generated class ability as one configurable active skill whose
 * behaviour is chosen by its attack pattern and, for many abilities, by exact id checks. The
 * constructor binds per-skill damage and range settings. TryPrepare reads those settings, builds a
 * single HitData and returns a deferred action that routes to a projectile shot, a dedicated
 * ultimate effect, or melee targets in a cone or half-circle. OnCommitted applies self effects for
 * specific ids, such as cleansing or temporary invulnerability, and then publishes the cast event.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using AlreLio.Compatibility;
using AlreLio.Runtime;
using UnityEngine;

namespace AlreLio.Skills
{
    /// <summary>
    /// One data-driven class ability. One instance is registered for each ability of each class branch.
    /// </summary>
    public sealed class TieredArchetypeSkill : ActiveSkill
    {
        private readonly SkillDefinition _definition;
        private readonly ArchetypeAttackPattern _pattern;
        private readonly string _description;
        private readonly string _displayName;
        private readonly ConfigEntry<float> _damage;
        private readonly ConfigEntry<float> _range;

        /// <summary>Attack pattern used when the ability executes.</summary>
        public ArchetypeAttackPattern Pattern => _pattern;
        /// <summary>Branch, tier and role for this ability.</summary>
        public override SkillDefinition Definition => _definition;
        /// <summary>Class family of this ability.</summary>
        public override string Family => _definition.Family;
        /// <summary>User-facing class ability description for the skill list.</summary>
        public override string Description => _description;
        /// <summary>Ability name taken from the description text before the colon.</summary>
        public override string DisplayName => _displayName;
        /// <summary>
        /// Always 0 here; the ability's position comes from its definition's key instead.
        /// </summary>
        public override int Slot => 0;

        /// <summary>Creates a config-bound class ability.</summary>
        public TieredArchetypeSkill(ConfigFile config, SkillDefinition definition, ArchetypeAttackPattern pattern, string description, float cooldown, float stamina, float eitr, float damage, float range)
            : base(config, definition.Id, cooldown, stamina, eitr)
        {
            _definition = definition;
            _pattern = pattern;
            _description = description;
            int separator = description.IndexOf(':');
            // The display name is the text before the first colon, or the whole description if
            // there is no colon. For example, "Nova: FirstAwake nova attack..." gives "Nova".
            _displayName = separator < 0 ? description : description.Substring(0, separator);
            string section = "Skill " + definition.Id;
            // Each id gets its own config section. Damage is limited to 0–2000 and range to 1–40
            // metres.
            _damage = config.Bind(section, "RawDamage", damage, new ConfigDescription("Raw awakening-skill damage before class modifiers.", new AcceptableValueRange<float>(0f, 2000f)));
            _range = config.Bind(section, "Range", range, new ConfigDescription("Targeting radius or travel distance in metres.", new AcceptableValueRange<float>(1f, 40f)));
        }

        protected override bool MeetsRequirement(ClassState state)
        {
            // Requires a matching class definition and a rank at least the tier's numeric value.
            return _definition.Matches(state) && state.Rank >= (int)_definition.Tier;
        }

        protected override bool TryPrepare(Player player, ClassState state, out Action execute, out string reason)
        {
            // A no-op action is assigned first so the out parameter is set even when validation
            // fails.
            execute = () => { };
            reason = "";
            var damage = _damage.Value;
            float range = _range.Value;
            if (!SkillRules.ValidNumber(damage) || !SkillRules.ValidNumber(range))
            {
                reason = "Invalid awakening skill settings.";
                return false;
            }
            // The hit is built once at prepare time with the damage read now, so later config
            // changes don't affect an action that is already prepared.
            var hit = CreateHit(player, damage);
            execute = () =>
            {
                // The two hunter ultimates are checked first and go to their own combat routine
                // regardless of pattern.
                if (Id == "hunter_ranger.rank3.4" || Id == "hunter_marksman.rank3.4")
                {
                    Combat.HunterUltimateCombat.Fire(player, hit, Id);
                }
                else if (_pattern == ArchetypeAttackPattern.Projectile)
                {
                    // Only the ranger's and inquisitor's second-tier first attacks pass a callback
                    // that publishes each impact point; other projectiles pass null.
                    Combat.BaseSkillCombat.RangedShot(player, hit, range, Id == "hunter_ranger.rank2.1" || Id == "paladin_inquisitor.rank2.1" ? point => SkillCastEvents.PublishImpact(Id, player, point) : null);
                }
                else if (Id == "mage_warlock.rank3.4")
                {
                    Vector3 eyePoint = player.m_eye.position;
                    Vector3 direction = player.m_eye.forward;
                    var casterPosition = player.transform.position;
                    // The warlock ultimate centres its effect on a point computed from the eye ray
                    // and the caster position, then starts an ongoing effect with the prepared hit
                    // and range.
                    Vector3 rainCenter = RangerVisualPresentation.RainCenter(eyePoint, direction, casterPosition);
                    MageVoidCollapseEffect.Begin(player, hit, range, rainCenter);
                }
                else if (Id == "paladin_templar.rank3.4" || Id == "paladin_clericknight.rank3.4")
                {
                }
                else if (Id == "warrior_protector.rank3.4")
                {
                }
                else if (Id == "warrior_gladiator.rank3.4")
                {
                    Runtime.WarriorDomainEffect.Begin(player, hit, range);
                }
                else
                {
                    // Cone abilities hit within a 55° arc and every other pattern within 180°,
                    // both limited to the configured range.
                    float angle = _pattern == ArchetypeAttackPattern.Cone ? 55f : 180f;
                    var targets = Combat.BaseSkillCombat.MeleeTargets(player, range, angle);
                    if (_pattern == ArchetypeAttackPattern.TripleVolley)
                    {
                        foreach (var target in targets)
                        {
                            // Each target takes three separate hits at 42 percent each. For
                            // example, a raw 54 becomes three hits of 22.68, or 68.04 in total.
                            // Modifying a clone keeps the shared hit at full value for the next
                            // target.
                            for (int i = 0; i < 3; i++)
                            {
                                var copy = hit.Clone();
                                copy.m_damage.Modify(0.42f);
                                target.Damage(copy);
                            }
                        }
                    }
                    else if (Id == "rogue_assassin.2" || Id == "warrior_berserker.rank2.2" || Id == "rogue_assassin.rank2.2" || Id == "paladin_inquisitor.rank2.1" || Id == "warrior_berserker.rank3.4" || Id == "rogue_assassin.rank3.4" || Id == "rogue_duelist.rank3.4" || Id == "paladin_inquisitor.rank3.4")
                    {
                        // For the listed ids, impact points are published through the callback and
                        // the last argument is true; every other melee ability passes null and
                        // false.
                        Combat.BaseSkillCombat.HitTargets(player, targets, hit, point => SkillCastEvents.PublishImpact(Id, player, point), true);
                    }
                    else
                    {
                        Combat.BaseSkillCombat.HitTargets(player, targets, hit, null, false);
                    }
                }
            };
            return true;
        }

        private HitData CreateHit(Player player, float amount)
        {
            // Marks the hit as ranged only for the Projectile and TripleVolley patterns. The whole
            // amount goes into one damage channel chosen by the definition's damage type, and the
            // untyped channel is the fallback.
            var hit = new HitData { m_blockable = true, m_dodgeable = true, m_ranged = _pattern == ArchetypeAttackPattern.Projectile || _pattern == ArchetypeAttackPattern.TripleVolley };
            switch (_definition.DamageType)
            {
                case SkillDamageType.Slash: hit.m_damage.m_slash = amount; break;
                case SkillDamageType.Blunt: hit.m_damage.m_blunt = amount; break;
                case SkillDamageType.Pierce: hit.m_damage.m_pierce = amount; break;
                case SkillDamageType.Fire: hit.m_damage.m_fire = amount; break;
                case SkillDamageType.Frost: hit.m_damage.m_frost = amount; break;
                case SkillDamageType.Lightning: hit.m_damage.m_lightning = amount; break;
                case SkillDamageType.Poison: hit.m_damage.m_poison = amount; break;
                case SkillDamageType.Spirit: hit.m_damage.m_spirit = amount; break;
                default: hit.m_damage.m_damage = amount; break;
            }
            // Adds a push force of 10 only for these three first-tier ids.
            if (Id == "warrior_protector.1" || Id == "paladin_templar.1" || Id == "paladin_clericknight.1") hit.m_pushForce = 10f;
            hit.SetAttacker(player);
            return hit;
        }

        protected override void OnCommitted(Player player, ClassState state)
        {
            if (Id == "paladin_clericknight.1" || Id == "paladin_clericknight.rank2.2")
            {
                // Copies the active effects into a new list first, because removing entries while
                // enumerating the live collection would change it mid-loop.
                foreach (var effect in new List<StatusEffect>(player.GetSEMan().GetStatusEffects()))
                {
                    // Strips the "(Clone)" suffix that Unity adds to instantiated names so the
                    // name matches the purifiable rule list.
                    if (ClericKnightSkillRules.IsPurifiable(effect.name.Replace("(Clone)", "").Trim()))
                    {
                        player.GetSEMan().RemoveStatusEffect(effect);
                    }
                }
            }
            if (Id == "warrior_protector.rank3.4")
            {
                var temporaryInvincibility = ScriptableObject.CreateInstance<AegisInvincibleEffect>();
                temporaryInvincibility.name = "HESS_AegisInvincible";
                temporaryInvincibility.m_name = "Invincible";
                temporaryInvincibility.m_ttl = MythicWarriorSkillRules.Duration;
                try
                {
                    // Removing any existing instance by name hash first makes recasting start the
                    // effect fresh, with its full duration from the mythic warrior rules.
                    player.GetSEMan().RemoveStatusEffect(temporaryInvincibility.NameHash());
                    player.GetSEMan().AddStatusEffect(temporaryInvincibility, true);
                }
                finally { UnityEngine.Object.Destroy(temporaryInvincibility); }
            }
            if (Id == "warrior_protector.rank2.2")
            {
                var unbreakable = ScriptableObject.CreateInstance<GuardianUnbreakableEffect>();
                unbreakable.name = "HESS_GuardianUnbreakable";
                unbreakable.m_name = "Unbreakable";
                // Same remove-then-add pattern as above, with a fixed 3-second duration.
                unbreakable.m_ttl = 3f;
                try { player.GetSEMan().RemoveStatusEffect(unbreakable.NameHash()); player.GetSEMan().AddStatusEffect(unbreakable, true); }
                finally { UnityEngine.Object.Destroy(unbreakable); }
            }
            if (MythicPaladinSkillRules.IsUltimate(Id))
            {
                MythicPaladinSupport.Receive(player, Id);
            }
            // Publishes last, after every self effect for this cast has been applied.
            SkillCastEvents.Publish(Id, player, state);
        }
    }
}
