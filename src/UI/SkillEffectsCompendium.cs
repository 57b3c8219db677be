/*
 * Adds an "Obvinia Skill Effects" entry to the local player's known-texts list by
 * Harmony-postfixing Player.GetKnownTexts, and rebuilds the text each time that list is requested.
 * The constructor stores the tree service and the slot delegates, records itself in a static field
 * that the static postfix reads, and then applies the patch. Dispose clears that field and removes
 * the patch. The text covers class, awakening, level and points, every tree bonus, and each of
 * slots 1 to 5 whose resolved skill is unlocked.
 */
using System;
using System.Linq;
using System.Text;
using HarmonyLib;
using AlreLio.Skills;
using AlreLio.Tree;

namespace AlreLio.UI
{
    internal sealed class SkillEffectsCompendium : IDisposable
    {
        /// <summary>
        /// Used both to remove an earlier entry and to add the new one, so the list holds at most
        /// one entry with this key.
        /// </summary>
        private const string Topic = "Obvinia Skill Effects";
        /// <summary>
        /// Static because Harmony calls the postfix statically. The most recently constructed
        /// instance is the one the postfix uses.
        /// </summary>
        private static SkillEffectsCompendium _current;
        private readonly Harmony _harmony;
        private readonly SkillTreeService _tree;
        private readonly System.Collections.Generic.IReadOnlyList<ActiveSkill> _skills;
        private readonly Func<int, string> _binding;
        /// <summary>
        /// Maps a slot number from 1 to 5 to its skill, or to null when the slot is empty.
        /// </summary>
        private readonly Func<int, ActiveSkill> _resolve;

        public SkillEffectsCompendium(SkillTreeService tree,
            System.Collections.Generic.IReadOnlyList<ActiveSkill> skills, Func<int, string> binding,
            Func<int, ActiveSkill> resolve)
        {
            _tree = tree; _skills = skills; _binding = binding; _resolve = resolve;
            // UnpatchSelf later removes the patches registered under this id.
            _harmony = new Harmony("com.obvinia.valheim.epicskillsystem.compendium");
            // Set before patching so that, once the postfix is live, it already finds an instance
            // to read from.
            _current = this;
            try
            {
                _harmony.Patch(AccessTools.Method(typeof(Player), nameof(Player.GetKnownTexts)),
                    postfix: new HarmonyMethod(typeof(SkillEffectsCompendium), nameof(AddEntry)));
            }
            catch
            {
                // If patching throws, Dispose clears _current, which still points here, and
                // unpatches before the exception is rethrown.
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// Harmony binds __instance and __result by name. The ref parameter lets the postfix
        /// replace the returned list.
        /// </summary>
        private static void AddEntry(Player __instance, ref System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>> __result)
        {
            // Other players' known texts pass through unchanged.
            if (_current == null || __instance != Player.m_localPlayer) return;
            // The tree service is ticked before BuildText reads Ready, Bonuses and unlock state.
            _current._tree.Tick();
            // Where/ToList builds a new list without any earlier entry under Topic, so repeated
            // calls never show it twice.
            __result = __result.Where(p => p.Key != Topic).ToList();
            __result.Add(new System.Collections.Generic.KeyValuePair<string, string>(Topic, _current.BuildText()));
        }

        private string BuildText()
        {
            // Without a chosen class, only this prompt and the service status are shown.
            if (!_tree.Ready) return "Select a class at the Obvinia Class Altar.\n" + _tree.Status;
            var bonuses = _tree.Bonuses;
            var text = new StringBuilder();
            // The trailing "\n" plus AppendLine leaves a blank line before the bonus section.
            text.AppendLine($"Class: {_tree.Data.Class}\nAwakening: {_tree.CurrentTier}\nMMO level: {_tree.Level}\nAvailable points: {_tree.Model.Available(_tree.Data)}\n");
            text.AppendLine("SKILL TREE BONUSES");
            Bonus(text, "Maximum health", bonuses.Health); Bonus(text, "Maximum stamina", bonuses.Stamina);
            Bonus(text, "Maximum eitr", bonuses.Eitr); Bonus(text, "Armor", bonuses.Armor); Bonus(text, "Carry weight", bonuses.Carry);
            Percent(text, "Physical class-path damage", bonuses.PhysicalDamage);
            Percent(text, "Thorns damage reflection", bonuses.Thorns);
            Percent(text, "Block stamina cost reduction", bonuses.BlockCostReduction);
            Percent(text, "Class-appropriate attack damage", bonuses.Damage);
            Percent(text, "Elemental/blood magic damage", bonuses.MagicDamage);
            Percent(text, "Movement speed", bonuses.MoveSpeed);
            Percent(text, "Gathering skill experience", bonuses.LifeExperience);
            Percent(text, "Woodcutting/mining damage", bonuses.GatheringDamage);
            Percent(text, "Wood yield", bonuses.WoodYield);
            Percent(text, "Ore yield", bonuses.OreYield);
            Percent(text, "Harvest yield", bonuses.HarvestYield);
            Percent(text, "Health regeneration", bonuses.HealthRegen);
            Percent(text, "Stamina regeneration", bonuses.StaminaRegen);
            Percent(text, "Eitr regeneration", bonuses.EitrRegen);
            // The last four rows pass reduction=true, so their positive fractions print with a
            // minus sign.
            Percent(text, "Attack stamina cost", bonuses.AttackCostReduction, true);
            Percent(text, "Eitr cost", bonuses.EitrCostReduction, true);
            Percent(text, "Running stamina drain", bonuses.RunCostReduction, true);
            Percent(text, "Fall damage", bonuses.FallReduction, true);
            text.AppendLine("\nLEARNED ACTIVE SKILLS");
            bool any = false;
            // Skills that are null or not yet unlocked are skipped. "any" records whether at least
            // one was listed.
            for (int slot = 1; slot <= 5; slot++)
            {
                var skill = _resolve(slot);
                if (skill == null || !_tree.IsSkillUnlocked(skill)) continue;
                any = true;
                // Skills that are BaseClassSkill, or whose id one of these rule sets recognises,
                // show DisplayName. Any other skill shows its raw Id.
                string name = skill is BaseClassSkill || BerserkerSkillRules.IsFirstAwakeAttack(skill.Id) ||
                    GladiatorSkillRules.IsFirstAwakeAttack(skill.Id) ||
                    ProtectorSkillRules.IsFirstAwakeAttack(skill.Id) ||
                    ElementalistSkillRules.IsFirstAwakeAttack(skill.Id) ||
                    WarlockSkillRules.IsFirstAwakeAttack(skill.Id) ||
                    SorcererSkillRules.IsFirstAwakeAttack(skill.Id) ||
                    RangerSkillRules.IsFirstAwakeAttack(skill.Id) ||
                    BeastmasterSkillRules.IsFirstAwakeAttack(skill.Id) ||
                    MarksmanSkillRules.IsFirstAwakeAttack(skill.Id) ||
                    AssassinSkillRules.IsFirstAwakeAttack(skill.Id) ||
                    DuelistSkillRules.IsFirstAwakeAttack(skill.Id) ||
                    TricksterSkillRules.IsFirstAwakeAttack(skill.Id) ||
                    TemplarSkillRules.IsFirstAwakeAttack(skill.Id) ||
                    InquisitorSkillRules.IsFirstAwakeAttack(skill.Id) ||
                    ClericKnightSkillRules.IsFirstAwakeAttack(skill.Id) ||
                    SecondWarriorSkillRules.IsSecondAttack(skill.Id) ||
                    SecondMageSkillRules.IsSecondAttack(skill.Id) ||
                    SecondHunterSkillRules.IsSecondAttack(skill.Id) ||
                    SecondRogueSkillRules.IsSecondAttack(skill.Id) ||
                    SecondPaladinSkillRules.IsSecondAttack(skill.Id) ||
                    MythicWarriorSkillRules.IsUltimate(skill.Id) ||
                    MythicMageSkillRules.IsUltimate(skill.Id) ||
                    MythicHunterSkillRules.IsUltimate(skill.Id) ||
                    MythicRogueSkillRules.IsUltimate(skill.Id) ||
                    MythicPaladinSkillRules.IsUltimate(skill.Id)
                    ? skill.DisplayName : skill.Id;
                text.AppendLine($"\nSkill {slot}: {name} [{skill.Tier}]\nHotkey: {_binding(slot)}\n{skill.Description}");
                // Effective cost is the configured value times the scale delegate, or times 1 when
                // there is none. For example, 20 × 0.75 prints as "15", because 0.## drops
                // trailing zeros and keeps at most two decimals.
                text.AppendLine($"Stamina: {skill.StaminaCost.Value * (skill.StaminaCostScale?.Invoke() ?? 1f):0.##} | Eitr: {skill.EitrCost.Value * (skill.EitrCostScale?.Invoke() ?? 1f):0.##}");
                text.AppendLine($"Cooldown: {skill.Cooldown.Value:0.##} seconds\nEnabled: {(skill.Enabled.Value ? "Yes" : "No")}");
            }
            if (!any) text.AppendLine("No active skills learned yet.");
            text.AppendLine("\nValues reflect current tree investments and configuration when the Compendium is opened. Temporary cast buffs are described under each learned skill.");
            return text.ToString();
        }

        public void Dispose()
        {
            // Only clear the static reference and unpatch if it still points here, so disposing an
            // older instance never detaches a newer one.
            if (ReferenceEquals(_current, this)) _current = null;
            if (_current == null) _harmony.UnpatchSelf();
        }

        /// <summary>
        /// Always prefixed with "+". For example, 15.5 prints as "+15.5".
        /// </summary>
        private static void Bonus(StringBuilder text, string name, float value) { text.AppendLine($"{name}: +{value:0.##}"); }
        /// <summary>
        /// Values are fractions scaled by 100. For example, 0.125 prints as "+12.5%", and with
        /// reduction set, 0.1 prints as "-10%".
        /// </summary>
        private static void Percent(StringBuilder text, string name, float value, bool reduction = false) { text.AppendLine($"{name}: {(reduction ? "-" : "+")}{value * 100f:0.##}%"); }
    }
}
