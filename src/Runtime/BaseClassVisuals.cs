/*
 * Defines the visual data for the base class abilities. Each blueprint holds a trigger string, a
 * native profile name, a projectile speed, a crouch flag and one or more effect layers, each
 * placed at an anchor for a lifetime. Each of the five classes has a fixed four-entry table.
 * TryGet selects the table by class name and the entry by the ability's slot from 1 to 4.
 */
using BepInEx.Configuration;
using AlreLio.Compatibility;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace AlreLio.Runtime
{
    /// <summary>
    /// Names one effect prefab, where it is attached, and how long it lasts in seconds (3 by
    /// default).
    /// </summary>
    internal readonly struct BaseVisualLayer
    {
        public readonly string Prefab;
        public readonly BaseVisualAnchor Anchor;
        public readonly float Lifetime;
        public BaseVisualLayer(string prefab, BaseVisualAnchor anchor, float lifetime = 3f) { Prefab = prefab; Anchor = anchor; Lifetime = lifetime; }
    }

    /// <summary>
    /// Layers is taken from the params array as given. ProjectileSpeed is non-zero only for the
    /// entries that fire something, for example 25, 70, 90 and 8. Crouch is true only for the
    /// hunter's third entry.
    /// </summary>
    internal sealed class BaseVisualBlueprint
    {
        public readonly string Trigger, NativeProfile;
        public readonly float ProjectileSpeed;
        public readonly bool Crouch;
        public readonly BaseVisualLayer[] Layers;
        public BaseVisualBlueprint(string trigger, string nativeProfile, float speed, bool crouch, params BaseVisualLayer[] layers)
        { Trigger = trigger; NativeProfile = nativeProfile; ProjectileSpeed = speed; Crouch = crouch; Layers = layers; }
    }

    internal static class BaseClassVisualBlueprints
    {
        /// <summary>
        /// Shorthand for building a layer; its default lifetime of 3 matches the layer
        /// constructor's default.
        /// </summary>
        private static BaseVisualLayer Fx(string name, BaseVisualAnchor anchor, float lifetime = 3) { return new BaseVisualLayer(name, anchor, lifetime); }

        /// <summary>
        /// Each class array is ordered by slot, so index 0 is slot 1. Some entries carry two
        /// layers, for example a hit effect at the impact point plus a trail on the weapon.
        /// </summary>
        private static readonly BaseVisualBlueprint[] Warrior =
        {
            new BaseVisualBlueprint("attack_polearm_secondary", "PolearmSpin", 0, false, Fx("vfx_golem_hit_stone", BaseVisualAnchor.Impact)),
            new BaseVisualBlueprint("attack_swords_secondary", "Greatsword", 0, false, Fx("vfx_sledge_hit", BaseVisualAnchor.Impact, 1.2f), Fx("warrior_swordtrail", BaseVisualAnchor.Weapon, 1.2f)),
            new BaseVisualBlueprint("shield_fortify", "Guardian", 0, false, Fx("warrior_ironwall", BaseVisualAnchor.Body)),
            new BaseVisualBlueprint("shoulder_charge", "Run", 0, false, Fx("vfx_footprint_dust", BaseVisualAnchor.Feet, .35f), Fx("vfx_edge_wind_streaks", BaseVisualAnchor.ScreenEdges, .35f))
        };
        private static readonly BaseVisualBlueprint[] Mage =
        {
            new BaseVisualBlueprint("staff_cast", "StaffCast", 25, false, Fx("staff_fireball_projectile", BaseVisualAnchor.Eye, 1f)),
            new BaseVisualBlueprint("staff_slam", "HammerSlam", 0, false, Fx("vfx_aoe_burn", BaseVisualAnchor.Impact)),
            new BaseVisualBlueprint("staff_shield", "ShieldCast", 0, false, Fx("vfx_bubble_shield", BaseVisualAnchor.Body, 5f)),
            new BaseVisualBlueprint("teleport", "Guardian", 0, false, Fx("vfx_spawn", BaseVisualAnchor.CastStart, 2f), Fx("vfx_spawn", BaseVisualAnchor.Destination, 2f))
        };
        private static readonly BaseVisualBlueprint[] Hunter =
        {
            new BaseVisualBlueprint("bow_fire", "BowFire", 70, false, Fx("arrow_iron", BaseVisualAnchor.Eye, .45f)),
            new BaseVisualBlueprint("spear_throw", "SpearThrow", 90, false, Fx("hunter_javelin", BaseVisualAnchor.Eye, .35f), Fx("vfx_spear_trail", BaseVisualAnchor.Eye, .35f)),
            new BaseVisualBlueprint("crouch", "Guardian", 0, true, Fx("vfx_bush_leaf_puff", BaseVisualAnchor.Body, 4f)),
            new BaseVisualBlueprint("dodge", "Dodge", 0, false, Fx("hunter_prowl", BaseVisualAnchor.ScreenEdges, .6f))
        };
        private static readonly BaseVisualBlueprint[] Rogue =
        {
            new BaseVisualBlueprint("attack_knives", "DaggerStab", 0, false, Fx("rogue_venom", BaseVisualAnchor.Impact, .6f)),
            new BaseVisualBlueprint("attack_knife_secondary", "DaggerLeap", 0, false, Fx("vfx_BloodHit", BaseVisualAnchor.Impact, .6f), Fx("rogue_slash", BaseVisualAnchor.Impact, .6f)),
            new BaseVisualBlueprint("dodge", "Dodge", 0, false, Fx("rogue_vanish", BaseVisualAnchor.Body, 4f)),
            new BaseVisualBlueprint("sprint", "Run", 0, false, Fx("rogue_shadowwind", BaseVisualAnchor.ScreenEdges, .35f))
        };
        private static readonly BaseVisualBlueprint[] Paladin =
        {
            new BaseVisualBlueprint("attack_mace_secondary", "MaceSmash", 8, false, Fx("vfx_eikthyr_forwardshockwave", BaseVisualAnchor.Impact, 2f)),
            new BaseVisualBlueprint("attack_sledge", "HammerSlam", 0, false, Fx("paladin_consecration", BaseVisualAnchor.Impact), Fx("vfx_sledge_hit", BaseVisualAnchor.Impact)),
            new BaseVisualBlueprint("gpower", "Guardian", 0, false, Fx("base_holyaura", BaseVisualAnchor.Body, 4f)),
            new BaseVisualBlueprint("charge", "Run", 0, false, Fx("paladin_crusade", BaseVisualAnchor.Feet, .35f))
        };

        /// <summary>
        /// Class names are matched exactly and with case, and an unknown class returns false before
        /// the slot is checked. Because every table has four entries, slots 1 to 4 always index
        /// safely. For example, ("Mage", 4) gives index 3, the teleport blueprint, and slot 0 or 5
        /// gives null and false.
        /// </summary>
        public static bool TryGet(string playerClass, int originalSlot, out BaseVisualBlueprint blueprint)
        {
            BaseVisualBlueprint[] values;
            switch (playerClass)
            {
                case "Warrior": values = Warrior; break;
                case "Mage": values = Mage; break;
                case "Hunter": values = Hunter; break;
                case "Rogue": values = Rogue; break;
                case "Paladin": values = Paladin; break;
                default: blueprint = null; return false;
            }
            if (originalSlot < 1 || originalSlot > 4) { blueprint = null; return false; }
            blueprint = values[originalSlot - 1];
            return true;
        }
    }
}
