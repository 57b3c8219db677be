/*
 * Styles paladin mythic effects: everything gets a warm gold tint. Wall and light keys become a
 * flat 5×4 panel in front of the parent emitting 100 particles per second, and arbiter keys become
 * tall columns, with lightning tipped over. Seraph keys get stars, a paler tint and fourfold size.
 */
using UnityEngine;

namespace AlreLio.Runtime;

internal static class MythicPaladinPresentation
{
    public static void Present(GameObject instance, string key)
    {
        var streak = key == "arbiter_fire" || key == "arbiter_lightning";
        // The flag is false only for the two arbiter streak keys.
        RogueVisualPresentation.Tint(instance, new Color(1f, .95f, .65f, .85f), !streak);
        if (key == "divineknight_wall" || key == "divineknight_light")
        {
            // Set relative to the parent: 1.2 units up and 1.2 ahead.
            instance.transform.localPosition = new Vector3(0f, 1.2f, 1.2f);
            instance.transform.localScale = new Vector3(5f, 4f, .5f);
            foreach (var particle in instance.GetComponentsInChildren<ParticleSystem>(true))
            {
                var emission = particle.emission; emission.rateOverTime = 100f;
            }
        }
        if (streak)
        {
            instance.transform.localScale = new Vector3(4f, 10f, 4f);
            // Multiplying on the right applies the -90 degree turn about the instance's own x
            // axis.
            if (key == "arbiter_lightning") instance.transform.rotation *= Quaternion.Euler(-90f, 0f, 0f);
        }
        if (key == "seraph_heal" || key == "seraph_stars")
        {
            ClericKnightVisualPresentation.Stars(instance);
            // This second tint replaces the gold one for seraph keys; heal uses alpha 0.4, fainter
            // than the stars' 0.85.
            RogueVisualPresentation.Tint(instance, new Color(1f, 1f, .9f, key == "seraph_heal" ? .4f : .85f), true);
            instance.transform.localScale *= 4f;
        }
    }
}
