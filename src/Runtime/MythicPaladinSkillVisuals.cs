/*
 * Maps three paladin rank-3 skill ids to newly built blueprints: templar wall and light on the
 * body, inquisitor fire and lightning at the hammer impact, clericknight heal and stars on the
 * body.
 */
namespace AlreLio.Runtime;

internal static class MythicPaladinSkillVisuals
{
    public static bool TryGet(string id, out BaseVisualBlueprint blueprint)
    {
        blueprint = id switch
        {
            "paladin_templar.rank3.4" => new BaseVisualBlueprint("shield_fortify", "ShieldCast", 0f, false,
                new BaseVisualLayer("divineknight_wall", BaseVisualAnchor.Body, 6f),
                new BaseVisualLayer("divineknight_light", BaseVisualAnchor.Body, 6f)),
            "paladin_inquisitor.rank3.4" => new BaseVisualBlueprint("attack_sledge", "HammerSlam", 0f, false,
                new BaseVisualLayer("arbiter_fire", BaseVisualAnchor.Impact, 2f),
                new BaseVisualLayer("arbiter_lightning", BaseVisualAnchor.Impact, 2f)),
            "paladin_clericknight.rank3.4" => new BaseVisualBlueprint("staff_summon", "StaffCast", 0f, false,
                new BaseVisualLayer("seraph_heal", BaseVisualAnchor.Body, 6f),
                new BaseVisualLayer("seraph_stars", BaseVisualAnchor.Body, 6f)),
            _ => null!
        };
        // The null default makes any other id return false.
        return blueprint != null;
    }
}
