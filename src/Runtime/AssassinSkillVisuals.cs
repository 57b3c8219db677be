/*
 * Maps the first two assassin ability ids to shared static visual blueprints, using the same
 * trigger and native profile as the base rogue slots 1 and 2 but with assassin-specific effect
 * layers.
 */
using UnityEngine;

namespace AlreLio.Runtime
{
    internal static class AssassinSkillVisuals
    {
        private static readonly BaseVisualBlueprint PhantomStrike = new BaseVisualBlueprint("attack_knives", "DaggerStab", 0, false, new BaseVisualLayer("assassin_phantom", BaseVisualAnchor.Body, 0.6f));
        private static readonly BaseVisualBlueprint Execution = new BaseVisualBlueprint("attack_knife_secondary", "DaggerLeap", 0, false, new BaseVisualLayer("assassin_execution", BaseVisualAnchor.Impact, 1.5f));

        /// <summary>
        /// Compares ids exactly and returns the same blueprint instance on every call; any other id
        /// gives null and false.
        /// </summary>
        public static bool TryGet(string id, out BaseVisualBlueprint blueprint)
        {
            if (id == "rogue_assassin.1") { blueprint = PhantomStrike; return true; }
            if (id == "rogue_assassin.2") { blueprint = Execution; return true; }
            blueprint = null; return false;
        }
    }
}
