/*
 * Recolors spawned skill effects and plays a brief lunge of the player's visual model. Tint is a
 * static helper that other presentations call. BeginLeap attaches this component to the player; in
 * LateUpdate it arcs the animator's transform for 0.35 seconds and then removes itself, and
 * OnDisable puts the model back.
 */
using System.Collections.Generic;
using AlreLio.Combat;
using UnityEngine;
namespace AlreLio.Runtime
{
    internal sealed class RogueVisualPresentation : MonoBehaviour
    {
        private Player _player;
        private Transform _visual;
        private Transform _target;
        private Vector3 _originalPosition;
        private float _started;

        public static void Tint(GameObject instance, Color color, bool loop)
        {
            // The color first passes through SkillVfxFamilyTint.ResolveColor, and the returned
            // value is what every particle system and renderer below receives.
            color = SkillVfxFamilyTint.ResolveColor(instance, color);
            foreach (ParticleSystem particle in instance.GetComponentsInChildren<ParticleSystem>(true))
            {
                particle.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
                ParticleSystem.MainModule main = particle.main;
                main.startColor = color;
                main.loop = loop;
                ParticleSystem.ColorOverLifetimeModule colour = particle.colorOverLifetime;
                // Color over lifetime is turned off so its gradient cannot replace the start
                // color. Looping systems also get a steady 60 particles per second.
                colour.enabled = false;
                if (loop)
                {
                    ParticleSystem.EmissionModule emission = particle.emission;
                    emission.enabled = true;
                    emission.rateOverTime = 60f;
                }
                particle.Play(false);
            }
            MaterialPropertyBlock block = new MaterialPropertyBlock();
            foreach (Renderer renderer in instance.GetComponentsInChildren<Renderer>(true))
            {
                // The shared block is refilled from each renderer before writing, so that
                // renderer's other overrides survive. Three property names are set so that shaders
                // using any one of them pick up the color.
                renderer.GetPropertyBlock(block);
                block.SetColor("_Color", color);
                block.SetColor("_BaseColor", color);
                block.SetColor("_EmissionColor", color);
                renderer.SetPropertyBlock(block);
            }
            foreach (Light light in instance.GetComponentsInChildren<Light>(true))
                light.enabled = false;
        }
        public static void BeginLeap(Player player)
        {
            // Allows at most one leap per player. The animator must sit on a child because its
            // local position is moved relative to its parent.
            if (player.GetComponent<RogueVisualPresentation>() != null) return;
            Animator animator = player.GetComponentInChildren<Animator>();
            if (animator == null || animator.transform == player.transform) return;
            RogueVisualPresentation instance = player.gameObject.AddComponent<RogueVisualPresentation>();
            instance._player = player;
            instance._visual = animator.transform;
            instance._originalPosition = animator.transform.localPosition;
            instance._started = Time.time;
            List<Character> targets = BaseSkillCombat.MeleeTargets(player, 3.5f, 55f);
            if (targets.Count > 0) instance._target = targets[0].transform;
        }
        private void LateUpdate()
        {
            if (_player == null || _visual == null || _player.IsDead() || _player.IsTeleporting()) { Destroy(this); return; }
            // Runs after animation, so the offset holds for the frame. At 0.175 s, t is 0.5 and
            // the sine is 1, placing the model 0.5 toward the first melee target (or along the
            // facing) and 0.35 up. At 0 and 0.35 s the offset is zero.
            float t = Mathf.Clamp01((Time.time - _started) / 0.35f);
            if (t >= 1f) { Destroy(this); return; }
            Vector3 away = _target == null ? _player.transform.forward : _target.position - _player.transform.position;
            away.y = 0f;
            Vector3 offset = (away.normalized * 0.5f + Vector3.up * 0.35f) * Mathf.Sin(t * Mathf.PI);
            // The offset is built in world space and converted into the parent's local space
            // before it is added to the saved position.
            _visual.localPosition = _originalPosition + _visual.parent.InverseTransformVector(offset);
        }
        private void OnDisable()
        {
            // Destroy(this) in LateUpdate leads here, so every exit path restores the model's
            // original local position.
            if (_visual != null) _visual.localPosition = _originalPosition;
        }
    }
}
