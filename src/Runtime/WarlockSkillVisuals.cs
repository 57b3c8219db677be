/*
 * Two warlock visuals: a component that pulses an instance's size, and a lookup mapping two skill
 * ids to fixed blueprints.
 */
namespace AlreLio.Runtime;

internal sealed class WarlockDecayPresentation : MonoBehaviour
{
    private Vector3 _scale;
    private float _started;

    /// <summary>
    /// Stores double the instance's current local scale as the base. Update then swings it by plus
    /// or minus 20 percent with a period of 2/3 s. At 1/6 s, sin(pi/2) = 1, giving 1.2 times the
    /// doubled scale.
    /// </summary>
    public static void Begin(GameObject instance)
    {
        var presentation = instance.AddComponent<WarlockDecayPresentation>();
        presentation._scale = instance.transform.localScale * 2.0f;
        presentation._started = Time.time;
    }

    private void Update()
    {
        var elapsed = Time.time - _started;
        transform.localScale = _scale * (1.0f + 0.20f * Mathf.Sin(elapsed * Mathf.PI * 3.0f));
    }
}

/// <summary>
///     Base-skill-specific assets and poses live here; skill.json remains an
///     ordered recipe over these existing Valheim blueprint primitives.
/// </summary>
internal static class WarlockSkillVisuals
{
    private static readonly BaseVisualBlueprint Miasma = new("staff_cast", "StaffCast", 30, false,
        new BaseVisualLayer("warlock_miasma", BaseVisualAnchor.Eye, 1.5f));

    private static readonly BaseVisualBlueprint Decay = new("attack_sledge", "HammerSlam", 0, false,
        new BaseVisualLayer("warlock_decay", BaseVisualAnchor.Impact, 2.4f));

    /// <summary>
    /// Matches exact ids only. Any other id returns false with a null blueprint.
    /// </summary>
    public static bool TryGet(string id, out BaseVisualBlueprint blueprint)
    {
        if (id == "mage_warlock.1") blueprint = Miasma;
        else if (id == "mage_warlock.2") blueprint = Decay;
        else
        {
            blueprint = null!;
            return false;
        }

        return true;
    }
}
