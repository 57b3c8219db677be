/*
 * Looks up a skill's visual blueprint by id, for two fixed skill ids. Both blueprints are built
 * once when the class is first used and then reused for every lookup.
 */
using UnityEngine;

namespace AlreLio.Runtime
{
    internal static class TricksterSkillVisuals
    {
        /// <summary>
        /// Returned for "rogue_trickster.1". It stacks two identical smoke layers and a mirage
        /// layer, all anchored at CastStart.
        /// </summary>
        private static readonly BaseVisualBlueprint Fakeout = new BaseVisualBlueprint(
            "attack_knives",
            "DaggerStab",
            0f,
            false,
            new BaseVisualLayer[]
            {
                new BaseVisualLayer("trickster_smoke", BaseVisualAnchor.CastStart, 1.5f),
                new BaseVisualLayer("trickster_smoke", BaseVisualAnchor.CastStart, 1.5f),
                new BaseVisualLayer("trickster_mirage", BaseVisualAnchor.CastStart, 1.5f)
            });

        /// <summary>
        /// Returned for "rogue_trickster.2". It has three shard layers anchored at the eye.
        /// </summary>
        private static readonly BaseVisualBlueprint Phantasm = new BaseVisualBlueprint(
            "staff_cast",
            "StaffCast",
            28f,
            false,
            new BaseVisualLayer[]
            {
                new BaseVisualLayer("trickster_shard", BaseVisualAnchor.Eye, 1.5f),
                new BaseVisualLayer("trickster_shard", BaseVisualAnchor.Eye, 1.5f),
                new BaseVisualLayer("trickster_shard", BaseVisualAnchor.Eye, 1.5f)
            });

        /// <summary>
        /// The id must match exactly and is case-sensitive. A null or unknown id returns false.
        /// </summary>
        public static bool TryGet(string id, out BaseVisualBlueprint blueprint)
        {
            if (id == "rogue_trickster.1")
            {
                blueprint = Fakeout;
                return true;
            }

            if (id == "rogue_trickster.2")
            {
                blueprint = Phantasm;
                return true;
            }

            // An out parameter must be assigned on every path, so a miss sets null.
            blueprint = null;
            return false;
        }
    }
}
