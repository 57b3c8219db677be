/*
 * Turns an effect instance into a short streak pinned to the left and right edges of a camera's
 * view. Prepare hides meshes, LOD groups and lights and restarts trails and particles in world
 * space. Begin clones the prepared instance under the camera, adds this component to the original
 * and places both halves. Each LateUpdate moves the pair and, when a sprint speed was given, keeps
 * overriding the player's forward_speed animator value. The component destroys its object when
 * time runs out or the player dies, teleports or loses the camera, and OnDisable removes the clone
 * and restores the saved speed.
 */
using UnityEngine;

namespace AlreLio.Runtime;

internal sealed class HunterBorderTrail : MonoBehaviour
{
    private Player _player;
    private Camera _camera;
    private GameObject _right;
    /// <summary>
    /// Time.time at Begin; together with _seconds it gives the age used both for expiry and for how
    /// deep Place sets the streaks.
    /// </summary>
    private float _started;
    private float _seconds = .6f;
    private float _sprintSpeed;
    private float _previousSpeed;
    private Animator _animator;

    public static void Prepare(GameObject instance, Color? tint = null)
    {
        // The tint is resolved through SkillVfxFamilyTint only when one was passed or the instance
        // carries that component; otherwise it stays null, particles get the default pale blue
        // below and keep their color over lifetime.
        if (tint != null || instance.GetComponent<SkillVfxFamilyTint>() != null)
        {
            tint = SkillVfxFamilyTint.ResolveColor(instance, tint ?? new Color(.8f, .9f, 1f, .6f));
        }
        // With LOD groups, mesh renderers and lights switched off, only trails and particles stay
        // visible.
        foreach (var lod in instance.GetComponentsInChildren<LODGroup>(true)) lod.enabled = false;
        foreach (var renderer in instance.GetComponentsInChildren<MeshRenderer>(true)) renderer.enabled = false;
        foreach (var light in instance.GetComponentsInChildren<Light>(true)) light.enabled = false;
        foreach (var trail in instance.GetComponentsInChildren<TrailRenderer>(true))
        {
            trail.gameObject.SetActive(true); trail.enabled = true; trail.emitting = true;
        }
        foreach (var particle in instance.GetComponentsInChildren<ParticleSystem>(true))
        {
            // Emitted particles are cleared first so the restarted system starts empty under the
            // new settings.
            particle.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = particle.main;
            main.loop = true;
            main.startColor = tint ?? new Color(.8f, .9f, 1f, .6f);
            if (tint != null)
            {
                var color = particle.colorOverLifetime;
                color.enabled = false;
            }
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            var emission = particle.emission;
            emission.enabled = true;
            // A rate-over-time maximum of zero or below would emit nothing, so it becomes 30 per
            // second; a positive rate is kept.
            if (emission.rateOverTime.constantMax <= 0f) emission.rateOverTime = 30f;
            particle.Play(false);
        }
    }

    public static void Begin(GameObject instance, Player player, Camera camera, Color? tint = null, float seconds = .6f,
        float sprintSpeed = 0f)
    {
        Prepare(instance, tint);
        if (tint != null) RogueVisualPresentation.Tint(instance, tint.Value, true);
        // The clone is made after Prepare and tinting so it inherits both, and it is parented to
        // the camera; it becomes the right-edge half while the original stays on the left.
        var right = Instantiate(instance, camera.transform, false);
        // The component is added after cloning, so the clone gets no copy of it and only the
        // original runs the timer.
        var trail = instance.AddComponent<HunterBorderTrail>();
        trail._player = player; trail._camera = camera; trail._right = right;
        trail._started = Time.time; trail._seconds = seconds; trail._sprintSpeed = sprintSpeed;
        // _animator is set only when a positive sprint speed is asked for and the animator has a
        // float parameter named forward_speed; otherwise LateUpdate and OnDisable leave the
        // animation alone.
        if (sprintSpeed > 0f)
        {
            var animator = player.GetComponentInChildren<Animator>();
            if (animator != null) foreach (var parameter in animator.parameters)
            {
                if (parameter.name == "forward_speed" && parameter.type == AnimatorControllerParameterType.Float)
                {
                    trail._animator = animator;
                    trail._previousSpeed = animator.GetFloat("forward_speed");
                    break;
                }
            }
        }
        SkillVfxStartup.Play(right);
        // Placing once here puts the streaks at the screen edges on the first frame instead of
        // wherever the instance spawned.
        trail.Place();
    }

    private void LateUpdate()
    {
        if (_player == null || _player.IsDead() || _player.IsTeleporting() || _camera == null ||
            Time.time - _started >= _seconds)
        {
            // Destroying the whole object rather than the component removes the left half;
            // OnDisable then destroys the right half.
            Destroy(gameObject);
            return;
        }

        Place();
        if (_animator != null)
        {
            // Writing this in every LateUpdate overrides whatever value was set earlier in the
            // frame; for the local player the ZAnim copy is set as well.
            _animator.SetFloat("forward_speed", _sprintSpeed);
            if (_player == Player.m_localPlayer) _player.GetZAnim()?.SetFloat("forward_speed", _sprintSpeed);
        }
    }

    private void Place()
    {
        // Depth example: with a near clip of 0.3, max(0.5, 1.2) gives 1.2; at age 0 the depth is
        // 1.2, halfway 1.6, at the end 2.0, and the clamp keeps it from going further.
        var age = Mathf.Clamp01((Time.time - _started) / _seconds);
        var depth = Mathf.Max(_camera.nearClipPlane + .2f, 1.2f) + age * .8f;
        // Viewport x .04 and .96 sit just inside the left and right edges at mid-height; z is the
        // distance from the camera in world units.
        transform.position = _camera.ViewportToWorldPoint(new Vector3(.04f, .5f, depth));
        if (_right != null) _right.transform.position = _camera.ViewportToWorldPoint(new Vector3(.96f, .5f, depth));
    }

    private void OnDisable()
    {
        if (_right != null) Destroy(_right);
        if (_animator == null) return;
        // The speed saved in Begin is written back so the player's animation is not left at the
        // sprint value.
        _animator.SetFloat("forward_speed", _previousSpeed);
        if (_player != null && _player == Player.m_localPlayer)
            _player.GetZAnim()?.SetFloat("forward_speed", _previousSpeed);
    }
}
