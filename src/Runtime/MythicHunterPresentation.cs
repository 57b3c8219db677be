/*
 * Styles a spawned effect instance from its key. The key prefix picks the tint, the barrage and
 * borders keys are handed to HunterBorderTrail.Prepare instead of plain tinting, and several keys
 * rescale the instance.
 */
using UnityEngine;

namespace AlreLio.Runtime;

internal static class MythicHunterPresentation
{
    public static void Present(GameObject instance, string key)
    {
        var green = new Color(.35f, .8f, .15f, .8f);
        var paleGreen = new Color(.65f, 1f, .8f, .45f);
        var blue = new Color(.85f, .95f, 1f, .9f);
        // windrunner_ keys get green, primalking_ keys pale green, and every other key, deadeye
        // ones included, pale blue.
        var color = key.StartsWith("windrunner_") ? green : key.StartsWith("primalking_") ? paleGreen : blue;
        if (key == "windrunner_barrage")
        {
            HunterBorderTrail.Prepare(instance, color);
            // The barrage is stretched along its forward axis: half width, four units long.
            instance.transform.localScale = new Vector3(.5f, .5f, 4f);
            return;
        }
        if (key == "windrunner_borders") { HunterBorderTrail.Prepare(instance, color); return; }
        // The flag passed here is true only for the two primalking keys.
        RogueVisualPresentation.Tint(instance, color, key == "primalking_alpha" || key == "primalking_echo");
        // These multiply the existing scale, while deadeye_tunnel replaces it outright.
        if (key == "windrunner_burst") instance.transform.localScale *= 3f;
        if (key == "primalking_alpha") instance.transform.localScale *= 5f;
        if (key == "primalking_echo") instance.transform.localScale *= 3f;
        if (key == "deadeye_tunnel") instance.transform.localScale = new Vector3(.5f, .5f, 10f);
        if (key == "deadeye_boom") instance.transform.localScale *= 4f;
    }
}
