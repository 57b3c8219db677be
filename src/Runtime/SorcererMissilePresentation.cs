/*
 * Holds a spawned orb hidden for a delay, then shows it and flies it, turning toward a living
 * target and destroying it within half a metre of that target. Begin always adds a new component,
 * so it is meant to be called once per orb.
 */
using UnityEngine;

namespace AlreLio.Runtime
{
    internal sealed class SorcererMissilePresentation : MonoBehaviour
    {
        Character _target;
        Vector3 _direction;
        float _speed;
        float _launchAt;
        Renderer[] _renderers;
        /// <summary>
        /// Each renderer's enabled state before hiding, restored at launch.
        /// </summary>
        bool[] _enabled;
        ParticleSystem[] _particles;
        bool _launched;

        /// <summary>
        /// A zero delay launches on the first Update.
        /// </summary>
        public static void Begin(GameObject orb, Character target, Vector3 direction, float speed, float delay)
        {
            var state = orb.AddComponent<SorcererMissilePresentation>();
            state._target = target;
            state._direction = direction.normalized;
            state._speed = SkillVisualRules.ProjectileSpeed(speed);
            state._launchAt = Time.time + delay;
            state._renderers = orb.GetComponentsInChildren<Renderer>(true);
            state._enabled = new bool[state._renderers.Length];
            for (var index = 0; index < state._renderers.Length; index++)
            {
                state._enabled[index] = state._renderers[index].enabled;
                state._renderers[index].enabled = false;
            }
            state._particles = orb.GetComponentsInChildren<ParticleSystem>(true);
            // The orb stays hidden and its particles cleared until launch.
            foreach (var particles in state._particles) particles.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
        }

        void Update()
        {
            if (Time.time < _launchAt) return;
            // First frame after the delay restores the renderers and restarts the particles, once
            // only.
            if (!_launched)
            {
                for (var index = 0; index < _renderers.Length; index++)
                    if (_renderers[index] != null) _renderers[index].enabled = _enabled[index];
                foreach (var particles in _particles)
                    if (particles != null) particles.Play(false);
                _launched = true;
            }
            // A null or dead target leaves the orb flying straight on its last direction.
            if (_target != null && !_target.IsDead())
            {
                var toTarget = _target.GetCenterPoint() - transform.position;
                // 0.25 is 0.5 squared, so the orb is removed within half a metre of the target's
                // centre.
                if (toTarget.sqrMagnitude < 0.25f) { Destroy(gameObject); return; }
                // Turns at up to 5 radians per second, about 0.083 per frame at 60 fps; the zero
                // magnitude change keeps the direction at unit length.
                _direction = Vector3.RotateTowards(_direction, toTarget.normalized,
                    5.0f * Time.deltaTime, 0f);
            }
            transform.position += _direction * (_speed * Time.deltaTime);
        }
    }
}
