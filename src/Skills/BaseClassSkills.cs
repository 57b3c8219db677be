/*
 * Implements the configurable base class actives and the timed status effect that their buff
 * skills apply. BaseClassSkill validates settings, weapon, ammunition or movement path in
 * TryPrepare and returns a closure that performs the hit, movement or buff later. Damage values
 * are computed at prepare time and captured by the closure. Ammunition found in TryPrepare is held
 * in a field until ConsumePreparedItems removes one unit, so these two calls must happen in that
 * order on the same instance. Buff kinds create a BaseSkillEffect, which scales incoming damage,
 * absorbs it through a ward pool, lowers stagger or cuts noise and stealth.
 */
namespace AlreLio.Skills
{
    using BepInEx.Configuration;
    using AlreLio.Combat;
    using AlreLio.Compatibility;
    using AlreLio.Runtime;
    using System.Collections.Generic;
    using UnityEngine;

    /// <summary>Slot one through four base class actives for a class family.</summary>
    public sealed class BaseClassSkill : ActiveSkill
    {
        private readonly string _family;
        private readonly string _description;
        private readonly int _slot;
        private readonly BaseSkillKind _kind;
        private readonly AlreLioPlugin _host;
        /// <summary>
        /// Bound in the constructor to the "Skill &lt;id&gt;" config section, and re-read on every
        /// TryPrepare, so config edits apply from the next cast.
        /// </summary>
        private readonly ConfigEntry<float> _power, _range, _duration;
        private readonly SkillDefinition _definition;
        /// <summary>
        /// Set by TryPrepare only for Shot and Volley, then cleared after a successful removal in
        /// ConsumePreparedItems.
        /// </summary>
        private ItemDrop.ItemData _preparedAmmo;
        public override string Family { get { return _family; } }
        public override int Slot { get { return _slot; } }
        public override string Description { get { return _description; } }
        public BaseSkillKind Kind { get { return _kind; } }
        /// <summary>
        /// The five known families are named by slot, for example Warrior slot 2 gives
        /// "Bladestorm", and any other slot gives Id. The kind-based table below is reached only
        /// when the family is none of the five names.
        /// </summary>
        public override string DisplayName
        {
            get
            {
                if (_family == "Warrior") return _slot == 1 ? "Shatterstrike" : _slot == 2 ? "Bladestorm" : _slot == 3 ? "IronWall" : _slot == 4 ? "Onslaught" : Id;
                if (_family == "Mage") return _slot == 1 ? "Ignis" : _slot == 2 ? "Cataclysm" : _slot == 3 ? "Aegis" : _slot == 4 ? "Blink" : Id;
                if (_family == "Paladin") return _slot == 1 ? "Judgment" : _slot == 2 ? "Consecration" : _slot == 3 ? "Sanctuary" : _slot == 4 ? "Crusade" : Id;
                if (_family == "Hunter") return _slot == 1 ? "Volley" : _slot == 2 ? "Harpoon" : _slot == 3 ? "Camouflage" : _slot == 4 ? "Prowl" : Id;
                if (_family == "Rogue") return _slot == 1 ? "Eviscerate" : _slot == 2 ? "Assassinate" : _slot == 3 ? "Vanish" : _slot == 4 ? "Shadowstep" : Id;
                return (_kind == BaseSkillKind.Shockwave ? "Groundbreaker" :
                    _kind == BaseSkillKind.ElementalNova ? "Flame Nova" :
                    _kind == BaseSkillKind.Volley ? "Ethereal Volley" :
                    _kind == BaseSkillKind.FanOfKnives ? "Fan of Knives" :
                    _kind == BaseSkillKind.RadiantBurst ? "Radiant Burst" :
                    _kind == BaseSkillKind.Dash ? _family == "Mage" ? "Aether Step" : "Radiant Charge" :
                    _kind == BaseSkillKind.Evasion ? _family == "Hunter" ? "Barkskin" : "Veil Guard" :
                    Id);
            }
        }
        public override SkillDefinition Definition { get { return _definition; } }
        /// <summary>
        /// Slot decides the role (1 and 2 are Attack, 3 is Defense, anything else is Utility) and
        /// the order key. Cooldown and costs go to the base class.
        /// </summary>
        public BaseClassSkill(ConfigFile config, AlreLioPlugin host, string id,
            string family, int slot, BaseSkillKind kind, string description, float cooldown,
            float stamina, float eitr, float power, float range, float duration)
            : base(config, id, cooldown, stamina, eitr)
        {
            _host = host;
            _family = family;
            _slot = slot;
            _kind = kind;
            _description = description;
            SkillRole role = slot <= 2 ? SkillRole.Attack : slot == 3 ? SkillRole.Defense : SkillRole.Utility;
            string order = slot == 1 ? "attack.active1" : slot == 2 ? "attack.active3" : slot == 3 ? "defense.active2" : "agility.active4";
            // Every base skill is created at AwakeningTier.Base, and the kind name is stored as
            // the final definition argument.
            _definition = new SkillDefinition(id, family, role, AwakeningTier.Base, DamageType(kind),
                order, 1, "", false, kind.ToString());
            // AcceptableValueRange makes BepInEx clamp stored values. Power stays within 0 to
            // 1000, range within 0.5 to 30 m, and duration within 0.1 to 30 s.
            string section = "Skill " + id;
            _power = config.Bind(section, "Power", power, new ConfigDescription(
                "Weapon coefficient, raw bolt damage, ward capacity or reduction fraction; see BASE_SKILLS.md.",
                new AcceptableValueRange<float>(0f, 1000f)));
            _range = config.Bind(section, "Range", range, new ConfigDescription(
                "Maximum range or retreat distance in metres.", new AcceptableValueRange<float>(0.5f, 30f)));
            _duration = config.Bind(section, "Duration", duration, new ConfigDescription(
                "Buff duration in seconds.", new AcceptableValueRange<float>(0.1f, 30f)));
        }
        /// <summary>
        /// Cleave and Cut are Slash, Shield and Shockwave are Blunt, and Bolt is Lightning. The
        /// support kinds (Brace, Ward, Trail, Smoke, Steadfast, Dash, Evasion) fall through to
        /// None.
        /// </summary>
        private static SkillDamageType DamageType(BaseSkillKind kind)
        {
            return kind == BaseSkillKind.Cleave || kind == BaseSkillKind.Cut ? SkillDamageType.Slash :
                kind == BaseSkillKind.Shield ? SkillDamageType.Blunt :
                kind == BaseSkillKind.Shot ? SkillDamageType.Pierce :
                kind == BaseSkillKind.Bolt ? SkillDamageType.Lightning :
                kind == BaseSkillKind.Shockwave ? SkillDamageType.Blunt :
                kind == BaseSkillKind.ElementalNova ? SkillDamageType.Fire :
                kind == BaseSkillKind.Volley ? SkillDamageType.Pierce :
                kind == BaseSkillKind.FanOfKnives ? SkillDamageType.Slash :
                kind == BaseSkillKind.RadiantBurst ? SkillDamageType.Fire : SkillDamageType.None;
        }
        protected override bool MeetsRequirement(ClassState state)
        { return SkillRules.Eligible(_family, state.Family); }
        /// <summary>
        /// Succeeds or fails without side effects on the world; everything that acts is deferred
        /// into execute. On failure, reason is set and execute stays a no-op.
        /// </summary>
        protected override bool TryPrepare(Player player, ClassState state, out System.Action execute, out string reason)
        {
            execute = delegate { };
            reason = "";
            // Cleared first so that a failed prepare cannot leave ammo from an earlier cast for
            // ConsumePreparedItems to remove.
            _preparedAmmo = null;
            float power = _power.Value;
            float range = _range.Value;
            float duration = _duration.Value;
            if (!SkillRules.ValidNumber(power) || !SkillRules.ValidNumber(range) || !SkillRules.ValidNumber(duration))
            {
                reason = "Invalid skill settings.";
                return false;
            }
            // Rank is clamped to 0 through 3, with 10% per rank. Rank 2 gives 1.2, rank 7 gives
            // 1.3, and a negative rank gives 1.0.
            float rankScale = 1f + Mathf.Min(3, Mathf.Max(0, state.Rank)) * 0.10f;

            ItemDrop.ItemData weapon = player.GetCurrentWeapon();
            if (_kind == BaseSkillKind.Cleave || _kind == BaseSkillKind.Cut || _kind == BaseSkillKind.Shield ||
                _kind == BaseSkillKind.Shot || _kind == BaseSkillKind.Bolt || _kind == BaseSkillKind.Shockwave ||
                _kind == BaseSkillKind.ElementalNova || _kind == BaseSkillKind.Volley ||
                _kind == BaseSkillKind.FanOfKnives || _kind == BaseSkillKind.RadiantBurst)
            {
                // With no weapon the skill type is None, and None passes none of the checks below,
                // so every weapon-based kind fails when unarmed.
                global::Skills.SkillType skill = weapon != null ? weapon.m_shared.m_skillType : global::Skills.SkillType.None;
                // Bolt and ElementalNova both reach the final branch, which accepts elemental or
                // blood magic weapons.
                bool valid = _kind == BaseSkillKind.Cleave ?
                    skill == global::Skills.SkillType.Swords || skill == global::Skills.SkillType.Spears || skill == global::Skills.SkillType.Axes :
                    _kind == BaseSkillKind.Cut ? skill == global::Skills.SkillType.Knives :
                    _kind == BaseSkillKind.Shield ?
                    skill == global::Skills.SkillType.Swords || skill == global::Skills.SkillType.Polearms || skill == global::Skills.SkillType.Clubs :
                    _kind == BaseSkillKind.Shot ? skill == global::Skills.SkillType.Bows || skill == global::Skills.SkillType.Crossbows :
                    _kind == BaseSkillKind.Volley ? skill == global::Skills.SkillType.Bows || skill == global::Skills.SkillType.Crossbows :
                    _kind == BaseSkillKind.FanOfKnives ? skill == global::Skills.SkillType.Knives :
                    _kind == BaseSkillKind.Shockwave ? skill == global::Skills.SkillType.Swords || skill == global::Skills.SkillType.Axes || skill == global::Skills.SkillType.Clubs :
                    _kind == BaseSkillKind.RadiantBurst ? skill == global::Skills.SkillType.Swords || skill == global::Skills.SkillType.Clubs || skill == global::Skills.SkillType.Polearms :
                    skill == global::Skills.SkillType.ElementalMagic || skill == global::Skills.SkillType.BloodMagic;
                if (!valid)
                {
                    reason = "Equip the required class weapon.";
                    return false;
                }
                // The shield check runs only after the weapon type has passed.
                if (_kind == BaseSkillKind.Shield && !HasShield(player))
                {
                    reason = "Shield Strike requires an equipped shield.";
                    return false;
                }
            }

            if (_kind == BaseSkillKind.Cleave || _kind == BaseSkillKind.Cut || _kind == BaseSkillKind.Shield ||
                _kind == BaseSkillKind.Shockwave || _kind == BaseSkillKind.FanOfKnives || _kind == BaseSkillKind.RadiantBurst)
            {
                // The coefficient is capped at 5 before rank scaling. Cleaving Strike at rank 1
                // gives 1.25 × 1.1 = 1.375. Shield passes 2 where the others pass 1, matching the
                // catalog's "twice the stagger".
                HitData hit = BaseSkillCombat.WeaponHit(player, weapon,
                    Mathf.Min(power, 5f) * rankScale, _kind == BaseSkillKind.Shield ? 2 : 1);
                // A flat fire bonus that also scales with rank, for example 20 × 1.3 = 26 at rank
                // 3.
                if (_kind == BaseSkillKind.RadiantBurst) hit.m_damage.m_fire += 20f * rankScale;
                execute = delegate
                {
                    // The arc is 180 for radial kinds, 55 for Cleave and FanOfKnives, and 35 for
                    // Cut and Shield.
                    float arc = _kind == BaseSkillKind.Shockwave || _kind == BaseSkillKind.RadiantBurst ? 180f :
                        _kind == BaseSkillKind.Cleave || _kind == BaseSkillKind.FanOfKnives ? 55f : 35f;
                    List<Character> targets = BaseSkillCombat.MeleeTargets(player, range, arc);
                    if (_kind == BaseSkillKind.Cut || _kind == BaseSkillKind.Shield)
                    {
                        // Single-target kinds keep only the first entry in the order MeleeTargets
                        // returned.
                        if (targets.Count > 1) targets.RemoveRange(1, targets.Count - 1);
                    }
                    BaseSkillCombat.HitTargets(player, targets, hit,
                        _family == "Rogue" ? new System.Action<Vector3>(delegate (Vector3 point) { SkillCastEvents.PublishImpact(Id, player, point); }) : null,
                        false);
                };
            }
            else if (_kind == BaseSkillKind.Shot || _kind == BaseSkillKind.Volley)
            {
                // The equipped ammo is preferred. Inventory is searched by the weapon's ammo type
                // when that ammo is missing, empty or of another type. Weapon is non-null here
                // because the bow or crossbow check passed.
                _preparedAmmo = player.GetAmmoItem();
                if (_preparedAmmo == null || _preparedAmmo.m_stack <= 0 ||
                    _preparedAmmo.m_shared.m_ammoType != weapon.m_shared.m_ammoType)
                    _preparedAmmo = player.GetInventory().GetAmmoItem(weapon.m_shared.m_ammoType, null);
                if (_preparedAmmo == null || _preparedAmmo.m_stack <= 0)
                {
                    reason = "Matching ammunition is required.";
                    return false;
                }
                // Weapon damage at 1x plus ammo damage, then the whole sum is scaled. Piercing
                // Shot at rank 0 deals 1.3 × (weapon + ammo).
                HitData hit = BaseSkillCombat.WeaponHit(player, weapon, 1f);
                hit.m_damage.Add(_preparedAmmo.GetDamage());
                hit.m_damage.Modify(Mathf.Min(power, 5f) * rankScale);
                hit.m_ranged = true;
                execute = _kind == BaseSkillKind.Shot ?
                    new System.Action(delegate { BaseSkillCombat.RangedShot(player, hit, range, null); }) :
                    delegate
                    {
                        // Volley hits at most three targets in a 30-degree search within the
                        // configured range.
                        List<Character> targets = BaseSkillCombat.MeleeTargets(player, range, 30f);
                        if (targets.Count > 3) targets.RemoveRange(3, targets.Count - 3);
                        BaseSkillCombat.HitTargets(player, targets, hit, null, false);
                    };
            }
            else if (_kind == BaseSkillKind.Bolt)
            {
                // Weapon is non-null because the magic-weapon check passed. Damage is lightning
                // only: 35 at rank 2 gives 42.
                HitData hit = new HitData { m_skill = weapon.m_shared.m_skillType, m_ranged = true, m_blockable = true, m_dodgeable = true };
                hit.m_damage.m_lightning = Mathf.Min(power, 1000f) * rankScale;
                hit.SetAttacker(player);
                // The bolt travels over time, so it runs as a coroutine on the plugin host.
                execute = delegate { player.AddNoise(10f); _host.StartCoroutine(BaseSkillCombat.ArcaneBolt(player, hit, range)); };
            }
            else if (_kind == BaseSkillKind.ElementalNova)
            {
                // No weapon damage is involved; the fire value comes from power alone. Charged
                // Arcane Bolt at rank 1 gives 48 × 1.1 = 52.8.
                HitData hit = new HitData { m_blockable = true, m_dodgeable = true };
                hit.m_damage.m_fire = Mathf.Min(power, 1000f) * rankScale;
                hit.SetAttacker(player);
                execute = delegate
                {
                    BaseSkillCombat.HitTargets(player,
                        BaseSkillCombat.MeleeTargets(player, range, 180f), hit, null, false);
                };
            }
            else if (_kind == BaseSkillKind.Trail || _kind == BaseSkillKind.Smoke || _kind == BaseSkillKind.Dash)
            {
                // The destination is found and checked at prepare time with distance capped at 6
                // m, and execute moves to that captured point.
                Vector3 destination;
                if (!(_kind == BaseSkillKind.Dash ?
                    BaseSkillCombat.PrepareAdvance(player, Mathf.Min(range, 6f), out destination) :
                    BaseSkillCombat.PrepareRetreat(player, Mathf.Min(range, 6f), out destination)))
                {
                    reason = "Movement path is blocked or has no safe ground.";
                    return false;
                }
                execute = delegate
                {
                    // Only the Warrior dash uses WarriorCharge; Mage and Paladin dashes move
                    // through Retreat with the forward destination.
                    if (_family == "Warrior" && _kind == BaseSkillKind.Dash) WarriorCharge.Move(player, destination);
                    else BaseSkillCombat.Retreat(player, destination);
                    // Smoke adds concealment with no damage reduction or ward.
                    if (_kind == BaseSkillKind.Smoke) ApplyEffect(player, duration, 0f, 0f, 0f, true);
                };
            }
            else
            {
                // Ward gets capacity power × rankScale, for example 25 at rank 3 gives 32.5. Other
                // buffs get reduction min(power, 0.75) with no rank scaling. Steadfast also gets a
                // 15% stagger reduction.
                float reduction = _kind == BaseSkillKind.Ward ? 0f : Mathf.Min(power, 0.75f);
                float ward = _kind == BaseSkillKind.Ward ? power * rankScale : 0f;
                execute = delegate { ApplyEffect(player, duration, reduction, ward, _kind == BaseSkillKind.Steadfast ? 0.15f : 0f, false); };
            }
            return true;
        }
        /// <summary>
        /// Only Shot and Volley consume anything. The step fails if the reserved stack can no
        /// longer give up one unit.
        /// </summary>
        protected override bool ConsumePreparedItems(Player player, out string reason)
        {
            reason = "";
            if (_kind != BaseSkillKind.Shot && _kind != BaseSkillKind.Volley) return true;
            if (_preparedAmmo != null && player.GetInventory().RemoveItem(_preparedAmmo, 1)) { _preparedAmmo = null; return true; }
            reason = "Ammunition unavailable.";
            return false;
        }
        /// <summary>
        /// Builds a template effect, folds in any active base effects of the same category, then
        /// installs it.
        /// </summary>
        private void ApplyEffect(Player player, float duration, float reduction, float ward, float stagger, bool concealment)
        {
            BaseSkillEffect effect = ScriptableObject.CreateInstance<BaseSkillEffect>();
            effect.name = "HESS_" + Id;
            effect.m_name = DisplayName;
            effect.m_hidden = true;
            effect.m_ttl = duration;
            effect.Reduction = reduction;
            effect.WardCapacity = ward;
            effect.StaggerReduction = stagger;
            effect.Concealment = concealment;
            try
            {
                // The list is copied because effects are removed while it is being iterated.
                foreach (StatusEffect existing in new List<StatusEffect>(player.GetSEMan().GetStatusEffects()))
                {
                    BaseSkillEffect active = existing as BaseSkillEffect;
                    // Ward casts merge only with existing wards, concealment casts only with
                    // concealment effects, and other casts only with effects that have a
                    // reduction. Merging keeps the larger value rather than a sum. A new 0.15
                    // Brace over an active 0.18 Evasion ends up at 0.18.
                    if (active == null || (ward > 0f ? active.WardCapacity <= 0f : concealment ? !active.Concealment : active.Reduction <= 0f)) continue;
                    effect.Reduction = Mathf.Max(effect.Reduction, active.Reduction);
                    effect.WardCapacity = Mathf.Max(effect.WardCapacity, active.WardCapacity);
                    player.GetSEMan().RemoveStatusEffect(existing, false);
                }
                // An effect with the same name hash ("HESS_" + Id) is removed so that recasting
                // replaces it.
                player.GetSEMan().RemoveStatusEffect(effect.NameHash(), false);
                player.GetSEMan().AddStatusEffect(effect, true);
            }
            finally { Object.Destroy(effect); }
        }
        protected override void OnCommitted(Player player, ClassState state)
        { SkillCastEvents.Publish(Id, player, state); }
        /// <summary>
        /// Checks every inventory item for one that is both equipped and of shield type.
        /// </summary>
        private static bool HasShield(Player player)
        {
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
                if (item.m_equipped && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield) return true;
            return false;
        }
    }
    /// <summary>Timed damage, stagger and concealment effect applied by base class skills.</summary>
    public sealed class BaseSkillEffect : StatusEffect
    {
        public float Reduction;
        public float WardCapacity;
        public float StaggerReduction;
        public bool Concealment;
        /// <summary>
        /// Reduction is applied first. The ward then absorbs from the already reduced total and
        /// lowers WardCapacity through ref, so the pool drains across hits.
        /// </summary>
        public override void OnDamaged(HitData hit, Character attacker)
        {
            if (hit == null) return;
            hit.m_damage.Modify(SkillRules.ProtectionScale(Reduction));
            if (WardCapacity > 0f) hit.m_damage.Modify(SkillRules.WardScale(hit.GetTotalDamage(), ref WardCapacity));
        }
        /// <summary>
        /// StaggerReduction 0.15 leaves 85% of the incoming stagger.
        /// </summary>
        public override void ModifyStagger(float baseStagger, ref float stagger) { stagger = stagger * (1f - StaggerReduction); }
        /// <summary>
        /// When concealed, both noise and stealth values are multiplied by 0.25.
        /// </summary>
        public override void ModifyNoise(float baseNoise, ref float noise) { if (Concealment) noise = noise * 0.25f; }
        public override void ModifyStealth(float baseStealth, ref float stealth) { if (Concealment) stealth = stealth * 0.25f; }
    }
}
