/*
 * Styles mage mythic effects from their key: it picks a tint and rescales the instance. The meteor
 * and blizzard keys reshape every emitter into a wide, fast circle. The two abyss keys reshape
 * emitters into an inward-moving sphere and add this component, whose LateUpdate spins the
 * instance about the vertical axis.
 */
using UnityEngine;

namespace AlreLio.Runtime;

internal sealed class MythicMagePresentation : MonoBehaviour
{
    private float _started;

    public static void Present(GameObject instance, string key)
    {
        var dark = key == "abysslord_void" || key == "abysslord_lines";
        var fire = key == "arcanist_meteors";
        // Void is near black, lines purple, meteors orange, supernova pink-white, and any other
        // key, such as blizzard or lightning, pale blue.
        var color = dark
            ? key == "abysslord_void" ? new Color(.005f, .002f, .01f, .9f) : new Color(.35f, .01f, .6f, .85f)
            : fire ? new Color(1f, .35f, .08f, .9f)
            : key == "astralsage_supernova" ? new Color(1f, .65f, 1f, .9f)
            : new Color(.75f, .95f, 1f, .9f);
        // The flag is false only for the supernova.
        RogueVisualPresentation.Tint(instance, color, key != "astralsage_supernova");
        if (key == "arcanist_meteors" || key == "arcanist_blizzard")
        {
            instance.transform.localScale *= 3f;
            foreach (var particle in instance.GetComponentsInChildren<ParticleSystem>(true))
            {
                // Stopping and clearing with children before reshaping makes the restarted systems
                // start empty; Play(true) restarts the children too.
                particle.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                var shape = particle.shape;
                shape.enabled = true; shape.shapeType = ParticleSystemShapeType.Circle;
                shape.radius = 4f;
                var main = particle.main;
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                // A particle leaving the radius-4 circle at speed 16 with a 0.8 s lifetime travels
                // about 12.8 units before it dies.
                main.startSpeed = 16f; main.startLifetime = .8f; main.loop = true;
                var emission = particle.emission; emission.rateOverTime = 80f;
                particle.Play(true);
            }
        }
        if (key == "arcanist_lightning") instance.transform.localScale *= 4f;
        if (dark)
        {
            // Void is enlarged fivefold and lines threefold, on top of any scaling above.
            instance.transform.localScale *= key == "abysslord_void" ? 5f : 3f;
            foreach (var particle in instance.GetComponentsInChildren<ParticleSystem>(true))
            {
                particle.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                var shape = particle.shape;
                shape.enabled = true; shape.shapeType = ParticleSystemShapeType.Sphere; shape.radius = 2f;
                var main = particle.main;
                // A negative start speed moves particles against the sphere's outward emission
                // direction, so they converge toward its center.
                main.startSpeed = -3f; main.startLifetime = 2f; main.loop = true;
                particle.Play(true);
            }
            // The start time is set when the component is added, so the spin begins at zero yaw.
            instance.AddComponent<MythicMagePresentation>()._started = Time.time;
        }
        if (key == "astralsage_supernova") instance.transform.localScale *= 3f;
    }

    private void LateUpdate()
    {
        // The whole rotation is overwritten each frame, discarding any spawn pitch or roll; 180
        // degrees per second is one turn every two seconds.
        transform.rotation = Quaternion.Euler(0f, (Time.time - _started) * 180f, 0f);
    }
}
