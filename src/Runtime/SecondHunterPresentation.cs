/*
 * Styles the second-rank hunter visuals. SecondHunterSkillVisuals maps skill ids to blueprints
 * whose layer names are the same strings that Present branches on. Present then recolors, rescales
 * or re-enables trails on a spawned instance according to that key. Present runs two separate
 * if-chains, but no key appears in both, so at most one branch acts; an unknown key changes
 * nothing.
 */
using UnityEngine;
namespace AlreLio.Runtime
{
    internal static class SecondHunterPresentation
    {
        public static void Present(GameObject instance, string key)
        {
            if (key == "sharpshooter_wind")
            {
                HunterBorderTrail.Prepare(instance, new Color(0.8f, 0.95f, 1f, 0.9f));
                // Scales by multiplication, keeping the prefab's own scale as the base: a quarter
                // as wide on X and Y and four times as long on Z.
                instance.transform.localScale = Vector3.Scale(instance.transform.localScale, new Vector3(0.25f, 0.25f, 4f));
            }
            else if (key == "pathfinder_scan")
            {
                RogueVisualPresentation.Tint(instance, new Color(0.15f, 1f, 0.1f, 0.85f), false);
                // Assigned rather than multiplied, giving a flat 2 by 2 disc 0.12 high whatever
                // the prefab's own scale.
                instance.transform.localScale = new Vector3(2f, 0.12f, 2f);
                GladiatorRoarPresentation.Begin(instance);
            }
            else if (key == "beastlord_green" || key == "beastlord_orange")
            {
                // Green and orange are the two weapon layers of the same skill. The looping tint
                // keeps them emitting, and their trail renderers are switched on, including those
                // on inactive objects.
                RogueVisualPresentation.Tint(instance, key == "beastlord_green"
                    ? new Color(0.15f, 1f, 0.05f, 1f) : new Color(1f, 0.35f, 0.02f, 1f), true);
                foreach (TrailRenderer trail in instance.GetComponentsInChildren<TrailRenderer>(true))
                {
                    trail.gameObject.SetActive(true);
                    trail.enabled = true;
                    trail.emitting = true;
                }
            }
            else if (key == "pathfinder_spikes") RogueVisualPresentation.Tint(instance, new Color(0.2f, 0.45f, 0.08f, 1f), false);
            if (key == "beastlord_alpha")
            {
                RogueVisualPresentation.Tint(instance, new Color(0.7f, 0.95f, 0.8f, 0.5f), true);
                instance.transform.localScale *= 3f;
            }
            else if (key == "sharpshooter_boom")
            {
                RogueVisualPresentation.Tint(instance, new Color(0.8f, 0.95f, 1f, 1f), false);
                // Placed 0.45 forward of the parent's origin in local space.
                instance.transform.localPosition = Vector3.forward * 0.45f;
                GladiatorRoarPresentation.Begin(instance);
            }
        }
    }
    internal static class SecondHunterSkillVisuals
    {
        public static bool TryGet(string id, out BaseVisualBlueprint blueprint)
        {
            // Unlike the ranger table, this builds a new blueprint on every call. Ids must match
            // exactly; anything else returns false with a null blueprint.
            switch (id)
            {
                case "hunter_ranger.rank2.1": blueprint = new BaseVisualBlueprint("dodge", "Dodge", 0f, false, new BaseVisualLayer("pathfinder_spikes", BaseVisualAnchor.Impact, 1.5f)); break;
                case "hunter_ranger.rank2.2": blueprint = new BaseVisualBlueprint("crouch", "Melee", 0f, true, new BaseVisualLayer("pathfinder_scan", BaseVisualAnchor.Center, 2f)); break;
                case "hunter_beastmaster.rank2.1": blueprint = new BaseVisualBlueprint("inquire", "Guardian", 18f, false, new BaseVisualLayer("beastlord_alpha", BaseVisualAnchor.ForwardRush, 1.5f)); break;
                // One blueprint with two layers: green on the weapon anchor and orange on the
                // left-weapon anchor.
                case "hunter_beastmaster.rank2.2": blueprint = new BaseVisualBlueprint("attack_knives", "DaggerStab", 0f, false, new BaseVisualLayer("beastlord_green", BaseVisualAnchor.Weapon, 2f), new BaseVisualLayer("beastlord_orange", BaseVisualAnchor.LeftWeapon, 2f)); break;
                case "hunter_marksman.rank2.1": blueprint = new BaseVisualBlueprint("bow_fire", "BowFire", 100f, false, new BaseVisualLayer("arrow_iron", BaseVisualAnchor.Eye, 1.5f), new BaseVisualLayer("sharpshooter_wind", BaseVisualAnchor.ProjectileTrail, 1.5f)); break;
                case "hunter_marksman.rank2.2": blueprint = new BaseVisualBlueprint("bow_fire", "BowFire", 0f, false, new BaseVisualLayer("sharpshooter_boom", BaseVisualAnchor.Weapon, 1f)); break;
                default: blueprint = null; return false;
            }
            return true;
        }
    }
}
