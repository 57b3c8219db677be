/*
 * Apply looks up the family colour, adds or reuses the component on the effect, and tints it at
 * once; Start tints again when Unity starts the component, and Reapply lets callers repeat it.
 * ApplyInstance walks every particle system under this object, including sub-emitters found on the
 * way. It replaces start colours, neutralizes modules that multiply with them and recolours live
 * particles, then tints materials, property blocks, trail and line gradients, and lights. Material
 * instances it creates or touches are recorded and destroyed with the component.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace AlreLio.Runtime
{
    // Gives the skills of one class family a single shared colour, while each
    // skill keeps its own shape and movement. Colour modules that multiply
    // with the start colour are reset to white so the family tint shows.
    internal sealed class SkillVfxFamilyTint : MonoBehaviour
    {
        /// <summary>
        /// Shader colour names set on materials and on each renderer's property block; TintMaterial
        /// skips any a material's shader lacks.
        /// </summary>
        static readonly string[] ColorProperties = { "_Color", "_BaseColor", "_TintColor", "_EmissionColor" };
        /// <summary>
        /// Serialized, so a copy made with Instantiate keeps the colour.
        /// </summary>
        [SerializeField] private Color _color;
        /// <summary>
        /// Material instances owned by this component, destroyed in OnDestroy.
        /// </summary>
        readonly HashSet<Material> _materials = new HashSet<Material>();

        /// <summary>
        /// An unknown family adds nothing; an existing component is reused, so repeated calls do
        /// not stack components.
        /// </summary>
        public static void Apply(GameObject instance, string family)
        {
            if (!ClassFamilyColors.TryGetColor(family, out var color)) return;
            var tint = instance.GetComponent<SkillVfxFamilyTint>()
                ?? instance.AddComponent<SkillVfxFamilyTint>();
            tint._color = color;
            tint.ApplyInstance();
        }

        /// <summary>
        /// Returns the family colour with the fallback's alpha, or the fallback itself when the
        /// effect was never tinted.
        /// </summary>
        public static Color ResolveColor(GameObject instance, Color fallback)
        {
            var tint = instance.GetComponent<SkillVfxFamilyTint>();
            return tint != null ? WithAlpha(tint._color, fallback.a) : fallback;
        }

        public static void Reapply(GameObject instance)
        {
            instance.GetComponent<SkillVfxFamilyTint>()?.ApplyInstance();
        }

        static Color WithAlpha(Color color, float alpha)
        {
            color.a = alpha;
            return color;
        }

        /// <summary>
        /// Replaces all colour keys with a single colour at both ends while keeping the original
        /// alpha keys and blend mode.
        /// </summary>
        static Gradient TintGradient(Gradient original, Color color)
        {
            var tinted = new Gradient();
            tinted.SetKeys(new[] {
                new GradientColorKey(color, 0f), new GradientColorKey(color, 1f),
            }, original.alphaKeys);
            tinted.mode = original.mode;
            return tinted;
        }

        /// <summary>
        /// The gradient struct is changed on a copy and returned. The default case covers the
        /// gradient-based modes and skips any gradient that is null.
        /// </summary>
        static ParticleSystem.MinMaxGradient Neutralize(ParticleSystem.MinMaxGradient colors)
        {
            switch (colors.mode)
            {
                case ParticleSystemGradientMode.Color:
                    colors.color = WithAlpha(Color.white, colors.color.a);
                    break;
                case ParticleSystemGradientMode.TwoColors:
                    colors.colorMin = WithAlpha(Color.white, colors.colorMin.a);
                    colors.colorMax = WithAlpha(Color.white, colors.colorMax.a);
                    break;
                default:
                    if (colors.gradientMin != null) colors.gradientMin = TintGradient(colors.gradientMin, Color.white);
                    if (colors.gradientMax != null) colors.gradientMax = TintGradient(colors.gradientMax, Color.white);
                    break;
            }
            return colors;
        }

        void ApplyInstance()
        {
            // The list grows during the loop, so sub-emitters added to it are processed in the
            // same pass; the set stops a system from being added twice.
            var systems = new List<ParticleSystem>(GetComponentsInChildren<ParticleSystem>(true));
            var discovered = new HashSet<ParticleSystem>(systems);
            for (var i = 0; i < systems.Count; i++)
            {
                var particles = systems[i];
                // Sub-emitters below this object belong to the same skill,
                // so they are collected and tinted as well.
                var subemitters = particles.subEmitters;
                for (var sub = 0; sub < subemitters.subEmittersCount; sub++)
                {
                    var child = subemitters.GetSubEmitterSystem(sub);
                    // Only sub-emitters under this object are taken, so systems belonging to
                    // another effect are left untouched.
                    if (child != null && child.transform.IsChildOf(transform) && discovered.Add(child))
                        systems.Add(child);
                }

                // A white configured start colour still produces a white flash,
                // so replace it rather than multiplying by it.
                var main = particles.main;
                var start = main.startColor;
                main.startColor = WithAlpha(_color, start.color.a);

                // These modules multiply with the start colour, so their
                // colours are reset to white, keeping only their alpha.
                var overLifetime = particles.colorOverLifetime;
                if (overLifetime.enabled) overLifetime.color = Neutralize(overLifetime.color);
                var bySpeed = particles.colorBySpeed;
                if (bySpeed.enabled) bySpeed.color = Neutralize(bySpeed.color);
                var trails = particles.trails;
                if (trails.enabled) {
                    trails.colorOverLifetime = Neutralize(trails.colorOverLifetime);
                    trails.colorOverTrail = Neutralize(trails.colorOverTrail);
                }

                // Particles already emitted keep their old colour unless they are rewritten here.
                if (particles.particleCount <= 0) continue;
                var particleList = new ParticleSystem.Particle[particles.particleCount];
                var count = particles.GetParticles(particleList);
                for (var index = 0; index < count; index++)
                    particleList[index].startColor = WithAlpha(_color, particleList[index].startColor.a / 255f);
                particles.SetParticles(particleList, count);
            }

            // One block is reused and cleared for each renderer; GetPropertyBlock reloads that
            // renderer's existing values before the colours are set.
            var block = new MaterialPropertyBlock();
            foreach (var renderer in GetComponentsInChildren<Renderer>(true))
            {
                // Renderer.materials yields this renderer's own instances, which are recorded so
                // OnDestroy can remove them.
                foreach (var material in renderer.materials)
                {
                    if (material == null) continue;
                    _materials.Add(material);
                    TintMaterial(material);
                }

                // A ParticleSystemRenderer has a separate trail material.
                // Tint a private copy of it as well.
                if (renderer is ParticleSystemRenderer particleRenderer && particleRenderer.trailMaterial != null) {
                    var trail = particleRenderer.trailMaterial;
                    // The first pass copies the trail material; later passes find the copy in
                    // _materials and only retint it.
                    if (!_materials.Contains(trail)) {
                        trail = UnityEngine.Object.Instantiate(trail);
                        _materials.Add(trail);
                        particleRenderer.trailMaterial = trail;
                    }
                    TintMaterial(trail);
                }

                block.Clear();
                renderer.GetPropertyBlock(block);
                foreach (var property in ColorProperties) block.SetColor(property, _color);
                renderer.SetPropertyBlock(block);

                if (renderer is TrailRenderer trailRenderer)
                    trailRenderer.colorGradient = TintGradient(trailRenderer.colorGradient, _color);
                if (renderer is LineRenderer line)
                    line.colorGradient = TintGradient(line.colorGradient, _color);
            }

            foreach (var light in GetComponentsInChildren<Light>(true))
                light.color = _color;
        }

        /// <summary>
        /// _Color is set through material.color and the others through SetColor.
        /// </summary>
        void TintMaterial(Material material)
        {
            if (material.HasProperty("_Color")) material.color = _color;
            foreach (var property in ColorProperties)
                if (property != "_Color" && material.HasProperty(property)) material.SetColor(property, _color);
        }

        /// <summary>
        /// Tints once more when Unity starts the component.
        /// </summary>
        void Start() { ApplyInstance(); }

        void OnDestroy()
        {
            foreach (var material in _materials)
                if (material != null) UnityEngine.Object.Destroy(material);
        }
    }
}
