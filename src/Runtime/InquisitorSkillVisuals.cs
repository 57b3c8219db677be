/*
 * Maps two inquisitor skill ids to fixed visual blueprints: three chain layers rushing forward, or
 * three fire layers and a flash on the ground under the crosshair.
 */
namespace AlreLio.Runtime;

internal static class InquisitorSkillVisuals
{
    private static readonly BaseVisualBlueprint ChainsOfJustice = new("staff_cast", "StaffCast", 20f, false,
        new BaseVisualLayer("inquisitor_chain", BaseVisualAnchor.ForwardRush, 1.5f),
        new BaseVisualLayer("inquisitor_chain", BaseVisualAnchor.ForwardRush, 1.5f),
        new BaseVisualLayer("inquisitor_chain", BaseVisualAnchor.ForwardRush, 1.5f));

    private static readonly BaseVisualBlueprint HolyFire = new("staff_summon", "StaffCast", 0f, false,
        new BaseVisualLayer("inquisitor_fire", BaseVisualAnchor.CrosshairGround, 2.5f),
        new BaseVisualLayer("inquisitor_fire", BaseVisualAnchor.CrosshairGround, 2.5f),
        new BaseVisualLayer("inquisitor_fire", BaseVisualAnchor.CrosshairGround, 2.5f),
        new BaseVisualLayer("inquisitor_flash", BaseVisualAnchor.CrosshairGround, 2.5f));

    /// <summary>
    /// Ids are matched exactly and case-sensitively; any other id returns false with a null
    /// blueprint, so callers must check the result before using it.
    /// </summary>
    public static bool TryGet(string id, out BaseVisualBlueprint blueprint)
    {
        if (id == "paladin_inquisitor.1") { blueprint = ChainsOfJustice; return true; }
        if (id == "paladin_inquisitor.2") { blueprint = HolyFire; return true; }
        blueprint = null!; return false;
    }
}
