/*
 * Returns one of two fixed, shared visual blueprints for the templar skill ids it knows, and
 * reports false for any other id.
 */
namespace AlreLio.Runtime
{
    internal static class TemplarSkillVisuals
    {
        /// <summary>
        /// A single barrier layer anchored on the body.
        /// </summary>
        static readonly BaseVisualBlueprint HolyShield = new BaseVisualBlueprint(
            "shield_fortify", "ShieldCast", 0f, false,
            new BaseVisualLayer("templar_barrier", BaseVisualAnchor.Body, 2f));
        /// <summary>
        /// One heal layer and four identical electric layers, all anchored at the centre.
        /// </summary>
        static readonly BaseVisualBlueprint DivineRetribution = new BaseVisualBlueprint(
            "attack_mace_secondary", "MaceSmash", 0f, false,
            new BaseVisualLayer("templar_heal", BaseVisualAnchor.Center, 2f),
            new BaseVisualLayer("templar_electric", BaseVisualAnchor.Center, 2f),
            new BaseVisualLayer("templar_electric", BaseVisualAnchor.Center, 2f),
            new BaseVisualLayer("templar_electric", BaseVisualAnchor.Center, 2f),
            new BaseVisualLayer("templar_electric", BaseVisualAnchor.Center, 2f));

        /// <summary>
        /// Ids are compared exactly; any other id returns null with false.
        /// </summary>
        public static bool TryGet(string id, out BaseVisualBlueprint blueprint)
        {
            if (id == "paladin_templar.1") { blueprint = HolyShield; return true; }
            if (id == "paladin_templar.2") { blueprint = DivineRetribution; return true; }
            blueprint = null; return false;
        }
    }
}
