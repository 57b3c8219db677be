/*
 * Maps two marksman skill ids to blueprints cast from the eye: an iron arrow with a spear trail on
 * the projectile, or three stacked line layers.
 */
namespace AlreLio.Runtime;

internal static class MarksmanSkillVisuals
{
    private static readonly BaseVisualBlueprint SteadyShot = new("bow_fire", "BowFire", 100f, false,
        new BaseVisualLayer("arrow_iron", BaseVisualAnchor.Eye, 1.4f),
        new BaseVisualLayer("vfx_spear_trail", BaseVisualAnchor.ProjectileTrail, 1.4f));

    private static readonly BaseVisualBlueprint PiercingRound = new("bow_fire", "BowFire", 95f, false,
        new BaseVisualLayer("marksman_line", BaseVisualAnchor.Eye, 1.4f),
        new BaseVisualLayer("marksman_line", BaseVisualAnchor.Eye, 1.4f),
        new BaseVisualLayer("marksman_line", BaseVisualAnchor.Eye, 1.4f));

    /// <summary>
    /// Any id other than these two returns false with a null blueprint.
    /// </summary>
    public static bool TryGet(string id, out BaseVisualBlueprint blueprint)
    {
        if (id == "hunter_marksman.1") { blueprint = SteadyShot; return true; }
        if (id == "hunter_marksman.2") { blueprint = PiercingRound; return true; }
        blueprint = null!; return false;
    }
}
