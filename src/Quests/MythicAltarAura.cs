/*
 * Recolors the particle systems and lights under an object to match the player's class family.
 * Awake caches every ParticleSystem and Light among the children, inactive ones included.
 * UpdateAltarAura picks the family color, or white when the class can't be read or the family has
 * no color. It returns early if the family has not changed since the last call. Otherwise it
 * rewrites start colors, whitens the lifetime and speed color modules, and recolors particles
 * already alive so the change shows at once.
 */
using AlreLio.Compatibility;
using AlreLio.Runtime;

namespace AlreLio.Quests;

/// <summary>
/// Recolors every instantiated altar emitter.
/// </summary>
public sealed class MythicAltarAura : MonoBehaviour
{
    private ParticleSystem[] _particles = Array.Empty<ParticleSystem>();
    private Light[] _lights = Array.Empty<Light>();
    /// <summary>
    /// Reused particle buffer, grown on demand and never shrunk.
    /// </summary>
    private ParticleSystem.Particle[] _buffer = Array.Empty<ParticleSystem.Particle>();
    /// <summary>
    /// Starts null so the first call always applies, even when the family resolves to the empty
    /// string and the color is white.
    /// </summary>
    private string? _lastFamily;

    private void Awake()
    {
        _particles = GetComponentsInChildren<ParticleSystem>(true);
        _lights = GetComponentsInChildren<Light>(true);
    }

    public void UpdateAltarAura(Player player)
    {
        Color color = Color.white;
        var family = string.Empty;
        if (AlreLioPlugin.TryReadQuestClass(player, out var state) &&
            ClassFamilyColors.TryGetColor(state.Family, out var familyColor))
        {
            family = state.Family;
            color = familyColor;
        }

        if (_lastFamily == family) return;
        _lastFamily = family;

        foreach (var particles in _particles)
        {
            if (particles == null) continue;
            var main = particles.main;
            main.startColor = Tint(main.startColor, color);
            var colorOverLife = particles.colorOverLifetime;
            // Lifetime and speed gradients become white with their alpha kept, so they no longer
            // shift the hue set by the start color.
            if (colorOverLife.enabled) colorOverLife.color = Tint(colorOverLife.color, Color.white);
            var colorBySpeed = particles.colorBySpeed;
            if (colorBySpeed.enabled) colorBySpeed.color = Tint(colorBySpeed.color, Color.white);
            if (_buffer.Length < particles.particleCount)
                Array.Resize(ref _buffer, particles.particleCount);
            var count = particles.GetParticles(_buffer);
            for (var i = 0; i < count; ++i)
                _buffer[i].startColor = WithAlpha(color, _buffer[i].startColor.a / 255.0f);
            particles.SetParticles(_buffer, count);
        }
        foreach (var light in _lights) if (light != null) light.color = color;
    }

    private static Color WithAlpha(Color color, float alpha)
    {
        color.a = alpha;
        return color;
    }

    private static ParticleSystem.MinMaxGradient Tint(ParticleSystem.MinMaxGradient source, Color color)
    {
        // Replaces RGB and keeps each original alpha. The default branch covers the gradient-based
        // modes and tints whichever gradients are present.
        switch (source.mode)
        {
            case ParticleSystemGradientMode.Color:
                source.color = WithAlpha(color, source.color.a);
                break;
            case ParticleSystemGradientMode.TwoColors:
                source.colorMin = WithAlpha(color, source.colorMin.a);
                source.colorMax = WithAlpha(color, source.colorMax.a);
                break;
            default:
                if (source.gradientMin != null) source.gradientMin = TintGradient(source.gradientMin, color);
                if (source.gradientMax != null) source.gradientMax = TintGradient(source.gradientMax, color);
                break;
        }

        return source;
    }

    private static Gradient TintGradient(Gradient source, Color color)
    {
        // Two keys of the same color at 0 and 1 make the gradient solid. The source alpha keys are
        // reused so fades are kept.
        var result = new Gradient { mode = source.mode };
        result.SetKeys(
            new[] { new GradientColorKey(color, 0.0f), new GradientColorKey(color, 1.0f) },
            source.alphaKeys);
        return result;
    }
}
