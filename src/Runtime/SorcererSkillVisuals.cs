/*
 * Returns one of two fixed, shared visual blueprints for the sorcerer skill ids it knows, and
 * reports false for any other id.
 */
namespace AlreLio.Runtime
{
    internal static class SorcererSkillVisuals
    {
        /// <summary>
        /// Uses the same orb layer three times, all anchored at the eye.
        /// </summary>
        static readonly BaseVisualBlueprint ArcaneMissiles = new BaseVisualBlueprint(
            "staff_cast", "StaffCast", 45f, false,
            new BaseVisualLayer("sorcerer_orb", BaseVisualAnchor.Eye, 1.8f),
            new BaseVisualLayer("sorcerer_orb", BaseVisualAnchor.Eye, 1.8f),
            new BaseVisualLayer("sorcerer_orb", BaseVisualAnchor.Eye, 1.8f));
        static readonly BaseVisualBlueprint Overload = new BaseVisualBlueprint(
            "staff_summon", "StaffCast", 0f, false,
            new BaseVisualLayer("sorcerer_overload", BaseVisualAnchor.Impact, 2.5f));

        /// <summary>
        /// Ids are compared exactly; callers receive the shared static instance, not a copy.
        /// </summary>
        public static bool TryGet(string id, out BaseVisualBlueprint blueprint)
        {
            if (id == "mage_sorcerer.1") { blueprint = ArcaneMissiles; return true; }
            if (id == "mage_sorcerer.2") { blueprint = Overload; return true; }
            blueprint = null; return false;
        }
    }
}
