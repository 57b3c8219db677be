/*
 * Maps three mage rank-3 skill ids to newly built blueprints: elementalist rains meteors and a
 * blizzard with four lightning strikes on the ground, warlock places void and line layers on the
 * ground under the crosshair, and sorcerer a single supernova at the center.
 */
namespace AlreLio.Runtime;

internal static class MythicMageSkillVisuals
{
    public static bool TryGet(string id, out BaseVisualBlueprint blueprint)
    {
        blueprint = id switch
        {
            "mage_elementalist.rank3.4" => new BaseVisualBlueprint("staff_cast", "StaffCast", 0f, false,
                new BaseVisualLayer("arcanist_meteors", BaseVisualAnchor.CrosshairRain, 6f),
                new BaseVisualLayer("arcanist_blizzard", BaseVisualAnchor.CrosshairRain, 6f),
                new BaseVisualLayer("arcanist_lightning", BaseVisualAnchor.CrosshairGround, 6f),
                new BaseVisualLayer("arcanist_lightning", BaseVisualAnchor.CrosshairGround, 6f),
                new BaseVisualLayer("arcanist_lightning", BaseVisualAnchor.CrosshairGround, 6f),
                new BaseVisualLayer("arcanist_lightning", BaseVisualAnchor.CrosshairGround, 6f)),
            "mage_warlock.rank3.4" => new BaseVisualBlueprint("staff_summon", "StaffCast", 0f, false,
                new BaseVisualLayer("abysslord_void", BaseVisualAnchor.CrosshairGround, 6f),
                new BaseVisualLayer("abysslord_lines", BaseVisualAnchor.CrosshairGround, 6f)),
            "mage_sorcerer.rank3.4" => new BaseVisualBlueprint("staff_summon", "StaffCast", 0f, false,
                new BaseVisualLayer("astralsage_supernova", BaseVisualAnchor.Center, 2f)),
            _ => null!
        };
        // The null default makes any other id return false.
        return blueprint != null;
    }
}
