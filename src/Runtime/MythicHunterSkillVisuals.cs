/*
 * Looks up blueprints for three hunter rank-3 skill ids, building new blueprint objects on each
 * call; the layer keys are the same strings MythicHunterPresentation switches on.
 */
namespace AlreLio.Runtime;

internal static class MythicHunterSkillVisuals
{
    public static bool TryGet(string id, out BaseVisualBlueprint blueprint)
    {
        // Windrunner fires an arrow with three barrage streaks, screen-edge borders and a burst at
        // the impact; beastmaster rushes three alpha and three echo layers forward; marksman adds
        // a tunnel and an impact boom to its arrow.
        blueprint = id switch
        {
            "hunter_ranger.rank3.4" => new BaseVisualBlueprint("bow_fire", "BowFire", 100f, false,
                new BaseVisualLayer("arrow_iron", BaseVisualAnchor.Eye, 6f),
                new BaseVisualLayer("windrunner_barrage", BaseVisualAnchor.Eye, 3f),
                new BaseVisualLayer("windrunner_barrage", BaseVisualAnchor.Eye, 3f),
                new BaseVisualLayer("windrunner_barrage", BaseVisualAnchor.Eye, 3f),
                new BaseVisualLayer("windrunner_borders", BaseVisualAnchor.ScreenEdges, 1.5f),
                new BaseVisualLayer("windrunner_burst", BaseVisualAnchor.Impact, 2f)),
            "hunter_beastmaster.rank3.4" => new BaseVisualBlueprint("inquire", "Guardian", 30f, false,
                new BaseVisualLayer("primalking_alpha", BaseVisualAnchor.ForwardRush, 3f),
                new BaseVisualLayer("primalking_alpha", BaseVisualAnchor.ForwardRush, 3f),
                new BaseVisualLayer("primalking_alpha", BaseVisualAnchor.ForwardRush, 3f),
                new BaseVisualLayer("primalking_echo", BaseVisualAnchor.ForwardRush, 3f),
                new BaseVisualLayer("primalking_echo", BaseVisualAnchor.ForwardRush, 3f),
                new BaseVisualLayer("primalking_echo", BaseVisualAnchor.ForwardRush, 3f)),
            "hunter_marksman.rank3.4" => new BaseVisualBlueprint("bow_fire", "BowFire", 100f, false,
                new BaseVisualLayer("arrow_iron", BaseVisualAnchor.Eye, 6f),
                new BaseVisualLayer("deadeye_tunnel", BaseVisualAnchor.Eye, 2f),
                new BaseVisualLayer("deadeye_boom", BaseVisualAnchor.Impact, 2f)),
            _ => null!
        };
        // The null default makes an unknown id return false.
        return blueprint != null;
    }
}
