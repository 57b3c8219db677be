/*
 * Uses Harmony patches so the local player's skill-tree bonuses raise food-derived health, stamina
 * and eitr, armor, outgoing damage and gathering damage, and lower attack eitr cost. Damaging hits
 * dealt or taken are also reported to the tree as combat. All handlers share one static tree
 * service, which Dispose clears. Tick must be called repeatedly: it keeps one TreePassiveEffect on
 * the tree's current living owner and rebuilds it when the owner or the tree revision changes.
 */
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;

namespace AlreLio.Tree
{
    internal sealed class TreeStatHooks : IDisposable
    {
        /// <summary>
        /// This field is static because Harmony handlers are static. Once Dispose nulls it, every
        /// handler does nothing.
        /// </summary>
        private static SkillTreeService _tree;
        private readonly Harmony _harmony;
        private Player _owner;
        private StatusEffect _effect;
        /// <summary>
        /// Holds the tree revision from the last effect rebuild; Tick compares against it.
        /// </summary>
        private int _revision = -1;

        public TreeStatHooks(SkillTreeService tree)
        {
            _tree = tree;
            _harmony = new Harmony("com.obvinia.valheim.epicskillsystem.tree-stats");
            // If any target method is missing, the patches applied so far are removed and the
            // exception is rethrown.
            try
            {
                Patch(typeof(Player), "GetTotalFoodValue", nameof(Food), true);
                Patch(typeof(Player), "GetBodyArmor", nameof(Armor), true);
                Patch(typeof(Player), "OnDamaged", nameof(Incoming), true);
                Patch(typeof(Character), "Damage", nameof(Outgoing), false);
                MethodInfo attack = AccessTools.Method(typeof(Attack), "GetAttackEitr", new[] { typeof(Character), typeof(ItemDrop.ItemData) }) ??
                    throw new MissingMethodException("Attack.GetAttackEitr(Character,ItemData)");
                // Priority.Last orders these handlers after other patches on the same method, so
                // postfixes adjust the value those patches have already produced.
                _harmony.Patch(attack, postfix: new HarmonyMethod(typeof(TreeStatHooks), nameof(AttackEitr)) { priority = Priority.Last });
                foreach (Type type in new[] { typeof(TreeBase), typeof(TreeLog), typeof(MineRock), typeof(MineRock5) })
                {
                    Patch(type, "Damage", nameof(Gathering), false);
                }
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        private void Patch(Type type, string method, string handler, bool postfix)
        {
            MethodInfo target = AccessTools.Method(type, method) ?? throw new MissingMethodException(type.FullName, method);
            HarmonyMethod replacement = new HarmonyMethod(typeof(TreeStatHooks), handler) { priority = Priority.Last };
            if (postfix) _harmony.Patch(target, postfix: replacement);
            else _harmony.Patch(target, prefix: replacement);
        }

        /// <summary>
        /// Bonuses apply only to the local player, and only when the tree service reports that it
        /// matches that player.
        /// </summary>
        private static bool Local(Player player) => _tree != null && player == Player.m_localPlayer && _tree.Matches(player);
        /// <summary>
        /// The three ref values of GetTotalFoodValue are raised by the health, stamina and eitr
        /// bonuses, in that order.
        /// </summary>
        private static void Food(Player __instance, ref float __0, ref float __1, ref float __2)
        {
            if (!Local(__instance)) return;
            TreeBonuses bonus = _tree.Bonuses;
            __0 += bonus.Health;
            __1 += bonus.Stamina;
            __2 += bonus.Eitr;
        }
        private static void Armor(Player __instance, ref float __result) { if (Local(__instance)) __result += _tree.Bonuses.Armor; }
        private static void AttackEitr(Character __0, ref float __result)
        {
            // The eitr cost reduction is capped at 50%. Example: a reduction of 0.3 turns a cost
            // of 20 into 14.
            if (__0 is Player player && Local(player)) __result *= 1f - Mathf.Clamp(_tree.Bonuses.EitrCostReduction, 0f, 0.5f);
        }
        private static void Outgoing(ref HitData hit)
        {
            if (hit?.GetAttacker() is not Player player || !Local(player)) return;
            _tree.NoteCombat();
            // The prefix clones the hit and puts the copy back through the ref parameter. Damage
            // then uses the scaled copy, and the caller's original HitData object is left
            // unchanged.
            hit = hit.Clone();
            string family = _tree.Family;
            // The weapon family and a flag for elemental or blood magic are passed to every
            // DamageMultiplier call.
            bool magic = hit.m_skill == global::Skills.SkillType.ElementalMagic || hit.m_skill == global::Skills.SkillType.BloodMagic;
            TreeBonuses bonus = _tree.Bonuses;
            // Blunt, slash and pierce share the physical multiplier, and fire, frost and lightning
            // share the elemental one. Spirit and poison each get their own multiplier.
            float physical = bonus.DamageMultiplier(family, TreeDamageChannel.Physical, magic);
            float elemental = bonus.DamageMultiplier(family, TreeDamageChannel.Elemental, magic);
            hit.m_damage.m_blunt *= physical;
            hit.m_damage.m_slash *= physical;
            hit.m_damage.m_pierce *= physical;
            hit.m_damage.m_spirit *= bonus.DamageMultiplier(family, TreeDamageChannel.Spirit, magic);
            hit.m_damage.m_fire *= elemental;
            hit.m_damage.m_frost *= elemental;
            hit.m_damage.m_lightning *= elemental;
            hit.m_damage.m_poison *= bonus.DamageMultiplier(family, TreeDamageChannel.Poison, magic);
        }
        private static void Gathering(ref HitData hit)
        {
            if (hit?.GetAttacker() is not Player player || !Local(player)) return;
            // Only woodcutting and pickaxe hits are boosted. Example: a GatheringDamage of 0.2
            // scales every damage type by 1.2.
            if (hit.m_skill != global::Skills.SkillType.WoodCutting && hit.m_skill != global::Skills.SkillType.Pickaxes) return;
            hit = hit.Clone();
            hit.m_damage.Modify(1f + _tree.Bonuses.GatheringDamage);
        }

        private static void Incoming(Player __instance, HitData hit)
        {
            // Only hits with positive total damage count as combat.
            if (Local(__instance) && hit is not null && hit.GetTotalDamage() > 0f) _tree.NoteCombat();
        }

        public void Tick()
        {
            SkillTreeService tree = _tree;
            if (tree == null) return;
            Player owner = tree.Ready ? tree.Owner : null;
            if (owner != null && owner.IsDead()) owner = null;
            // Nothing is done while the owner and revision are unchanged and the effect is still
            // present. If something else removed the effect, it is added again here.
            if (_owner == owner && _revision == tree.Revision && (owner == null || (_effect && owner.GetSEMan().HaveStatusEffect(_effect)))) return;
            RemoveEffect();
            _owner = owner;
            _revision = tree.Revision;
            if (owner == null) return;
            // The template is destroyed after AddStatusEffect. Tree is set again on the returned
            // instance so that the effect in use reads the same service.
            TreePassiveEffect template = ScriptableObject.CreateInstance<TreePassiveEffect>();
            template.name = "HESS_TreePassives";
            template.m_hidden = true;
            template.m_ttl = 0f;
            template.Tree = tree;
            try
            {
                _effect = owner.GetSEMan().AddStatusEffect(template, false, 0, 0f, -1);
                if (_effect is TreePassiveEffect effect) effect.Tree = tree;
            }
            finally { UnityEngine.Object.Destroy(template); }
        }

        private void RemoveEffect()
        {
            // Unity's object truthiness skips an owner or effect that has already been destroyed.
            if (_owner && _effect) _owner.GetSEMan().RemoveStatusEffect(_effect);
            _effect = null;
        }

        /// <summary>
        /// Removes the passive effect, unpatches, and clears the shared service so the static
        /// handlers stop applying bonuses.
        /// </summary>
        public void Dispose()
        {
            RemoveEffect();
            _harmony.UnpatchSelf();
            _tree = null;
        }
    }
}
