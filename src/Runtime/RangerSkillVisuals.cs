/*
 * Maps the two first-rank ranger skill ids to fixed visual blueprints and supplies helpers for
 * their effects. Spiral wobbles a projectile trail, RainCenter chooses where crosshair rain lands,
 * and Rain recolors the rain effect through RogueVisualPresentation.Tint and then overrides each
 * particle system's motion and emitter shape.
 */
using UnityEngine;
namespace AlreLio.Runtime
{
    internal static class RangerSkillVisuals
    {
        /// <summary>
        /// Built once and shared, so every successful TryGet for the same id hands back this same
        /// instance.
        /// </summary>
        private static readonly BaseVisualBlueprint WindArrow = new BaseVisualBlueprint(
            "bow_fire", "BowFire", 95f, false,
            new BaseVisualLayer("arrow_iron", BaseVisualAnchor.Eye, 1.4f),
            new BaseVisualLayer("vfx_spear_trail", BaseVisualAnchor.ProjectileTrail, 1.4f));
        private static readonly BaseVisualBlueprint Hailstorm = new BaseVisualBlueprint(
            "bow_fire", "BowFire", 0f, false,
            new BaseVisualLayer("ranger_hailstorm", BaseVisualAnchor.CrosshairRain, 2.5f));
        /// <summary>
        /// Ids must match exactly. Any other id, including null, yields a null blueprint and false.
        /// </summary>
        public static bool TryGet(string id, out BaseVisualBlueprint blueprint)
        {
            if (id == "hunter_ranger.1")
            {
                blueprint = WindArrow;
                return true;
            }
            if (id == "hunter_ranger.2")
            {
                blueprint = Hailstorm;
                return true;
            }
            blueprint = null;
            return false;
        }
    }
    internal sealed class RangerVisualPresentation : MonoBehaviour
    {
        public static void Spiral(GameObject trail)
        {
            HunterBorderTrail.Prepare(trail, new Color(0.75f, 0.9f, 1f, 0.7f));
            trail.AddComponent<RangerVisualPresentation>();
        }
        /// <summary>
        /// Circles the trail around its parent's local origin in the XY plane at 25 radians per
        /// second with radius 0.12. This overwrites any other local position every frame.
        /// </summary>
        private void Update()
        {
            float angle = Time.time * 25f;
            transform.localPosition = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f) * 0.12f;
        }
        public static Vector3 RainCenter(Vector3 eye, Vector3 forward, Vector3 playerPosition)
        {
            int mask = LayerMask.GetMask("terrain", "static_solid", "piece", "Default");
            if (Physics.Raycast(eye, forward, out RaycastHit hit, 100f, mask, QueryTriggerInteraction.Ignore)) return hit.point;
            // If the aim ray hits nothing within 100, the fallback is a point 15 ahead along the
            // horizontal part of forward, snapped onto geometry by a ray cast from 20 above and
            // reaching 80 down. Aiming straight up flattens forward to zero, whose normalized
            // value is zero, so the center becomes the player's own position.
            Vector3 flat = forward;
            flat.y = 0f;
            Vector3 center = playerPosition + flat.normalized * 15f;
            if (Physics.Raycast(center + Vector3.up * 20f, Vector3.down, out hit, 80f, mask, QueryTriggerInteraction.Ignore))
                return hit.point;
            return center;
        }
        public static void Rain(GameObject instance)
        {
            RogueVisualPresentation.Tint(instance, new Color(0.7f, 0.9f, 1f, 0.85f), true);
            foreach (ParticleSystem particle in instance.GetComponentsInChildren<ParticleSystem>(true))
            {
                // Clears what Tint just started so these settings apply to fresh particles. World
                // simulation leaves particles behind when the object moves, and a speed of 12 over
                // a 0.55 lifetime carries each particle about 6.6 units.
                particle.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
                ParticleSystem.MainModule main = particle.main;
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                main.startSpeed = 12f;
                main.startLifetime = 0.55f;
                main.gravityModifier = 0f;
                ParticleSystem.ShapeModule shape = particle.shape;
                shape.enabled = true;
                shape.shapeType = ParticleSystemShapeType.Circle;
                shape.radius = 2.5f;
                shape.rotation = Vector3.zero;
                ParticleSystem.VelocityOverLifetimeModule velocity = particle.velocityOverLifetime;
                velocity.enabled = false;
                particle.Play(false);
            }
        }
    }
}
