/*
 * Runs a 0.35 s dash on the player. One component per player is shared by Move, Present,
 * AttachWind and AttachDust through Get, which adds it and stamps the start time on first use.
 * Later calls reuse it, so timing counts from the first call. FixedUpdate drives the rigidbody
 * toward the destination. LateUpdate leans the animated body, forces run speed and keeps the wind
 * effects at the screen edges. Update removes the component once time runs out or the player dies
 * or teleports, and OnDisable then stops the body, restores the pose and destroys attached
 * effects.
 */
using AlreLio.Combat;

namespace AlreLio.Runtime;

internal sealed class WarriorCharge : MonoBehaviour
{
    public const float Duration = 0.35f;

    private Player? _player;
    private Rigidbody? _body;
    private Vector3 _destination;
    private float _started;
    private Animator? _animator;
    private Quaternion _originalRotation;
    private float _originalSpeed;
    private bool _hasForwardSpeed;
    private Camera? _camera;
    private GameObject? _leftWind;
    private GameObject? _rightWind;
    private GameObject? _dust;

    private static WarriorCharge Get(Player player)
    {
        var active = player.GetComponent<WarriorCharge>();
        if (active != null) return active;
        var charge = player.gameObject.AddComponent<WarriorCharge>();
        charge._player = player;
        charge._started = Time.time;
        return charge;
    }

    public static void Move(Player player, Vector3 destination)
    {
        // Only the local owning player moves. Other callers return before any component is
        // created. A repeated call overwrites the destination but keeps the original start time.
        if (player != Player.m_localPlayer || !player.IsOwner()) return;
        var charge = Get(player);
        charge._body = player.GetComponent<Rigidbody>();
        charge._destination = destination;
        var direction = destination - player.transform.position;
        direction.y = 0.0f;
        // Faces the target at once, skipping near-zero horizontal directions.
        if (direction.sqrMagnitude > 0.001f) player.SetLookDir(direction.normalized, 0.0f);
    }

    public static void Present(Player player)
    {
        var charge = Get(player);
        // Returns if already captured, so the resting rotation is never overwritten by a leaned
        // one.
        if (charge._animator != null) return;
        charge._animator = player.GetComponentInChildren<Animator>();
        if (charge._animator == null) return;
        charge._originalRotation = charge._animator.transform.localRotation;
        // forward_speed is read and later overridden only when the controller has a float
        // parameter with that name.
        foreach (var parameter in charge._animator.parameters)
            if (parameter.name == "forward_speed" && parameter.type == AnimatorControllerParameterType.Float)
                charge._hasForwardSpeed = true;
        if (charge._hasForwardSpeed) charge._originalSpeed = charge._animator.GetFloat("forward_speed");
    }

    public static void AttachWind(GameObject instance, Player player, Camera camera)
    {
        var charge = Get(player);
        charge._camera = camera;
        charge._leftWind = instance;
        foreach (var particles in instance.GetComponentsInChildren<ParticleSystem>(true))
        {
            // Each system is restarted as a looping emitter in local space so it travels with its
            // transform. A zero rate becomes 30 per second.
            particles.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = particles.main;
            main.loop = true;
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            var emission = particles.emission;
            emission.enabled = true;
            if (emission.rateOverTime.constantMax <= 0.0f) emission.rateOverTime = 30.0f;
            particles.Play(false);
        }

        // The right copy is made after the left has been reconfigured, so it inherits those
        // settings, and it is parented to the camera. Both are positioned right away so they don't
        // appear at the origin for a frame.
        charge._rightWind = Instantiate(instance, camera.transform, false);
        SkillVfxStartup.Play(charge._rightWind);
        charge.PlaceWind();
    }

    /// <summary>
    /// Same restart as the wind, but the simulation space is left unchanged.
    /// </summary>
    public static void AttachDust(GameObject instance, Player player)
    {
        Get(player)._dust = instance;
        foreach (var particles in instance.GetComponentsInChildren<ParticleSystem>(true))
        {
            particles.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = particles.main;
            main.loop = true;
            var emission = particles.emission;
            emission.enabled = true;
            if (emission.rateOverTime.constantMax <= 0.0f) emission.rateOverTime = 30.0f;
            particles.Play(false);
        }
    }

    private void Update()
    {
        if (_player == null || _player.IsDead() || _player.IsTeleporting() ||
            Time.time - _started >= Duration)
        {
            // Removing the component triggers OnDisable, which does all cleanup.
            Destroy(this);
        }
    }

    private void FixedUpdate()
    {
        if (_body == null || _player == null || _player != Player.m_localPlayer ||
            !_player.IsOwner() || _player.IsDead() || _player.IsTeleporting()) return;
        var to = _destination - _body.position;
        to.y = 0.0f;
        if (to.sqrMagnitude < 0.0001f) return;
        _player.SetLookDir(to.normalized, 0.0f);
        // Remaining time is floored at one fixed step, and each step covers that share of the
        // remaining distance. With 0.02 s steps, 0.1 s left and 3 m to go, it moves 0.6 m. On the
        // last step the share reaches 1 and covers the rest.
        var remaining = Mathf.Max(Time.fixedDeltaTime, Duration - (Time.time - _started));
        var displacement = to.magnitude * Mathf.Min(1.0f, Time.fixedDeltaTime / remaining);
        // When BaseSkillCombat.PrepareAdvance reports false, the charge ends. Otherwise the
        // velocity is set to reach its returned point in exactly one fixed step.
        if (!BaseSkillCombat.PrepareAdvance(_player, displacement, out var advanced))
        {
            Destroy(this);
            return;
        }

        _body.linearVelocity = (advanced - _body.position) / Time.fixedDeltaTime;
    }

    private void LateUpdate()
    {
        if (_animator != null)
        {
            // The wave goes 0 to 1 to 0 over the dash, so the lean peaks at its midpoint: 22
            // degrees pitch and -12 degrees yaw.
            var progress = Mathf.Clamp01((Time.time - _started) / Duration);
            var wave = Mathf.Sin(progress * Mathf.PI);
            // After Player's own animation writes land, lean the body.
            _animator.transform.localRotation = _originalRotation *
                Quaternion.Euler(22.0f * wave, -12.0f * wave, 0.0f);
            if (_hasForwardSpeed)
            {
                _animator.SetFloat("forward_speed", 4.0f);
                // For the local player, the speed is also written through the player's ZAnim as
                // well as the local animator.
                if (_player == Player.m_localPlayer) _player!.GetZAnim()?.SetFloat("forward_speed", 4.0f);
            }
        }

        PlaceWind();
    }

    private void PlaceWind()
    {
        if (_camera == null) return;
        // Depth is at least 1.2 and at least 0.2 beyond the near clip plane. The effects sit at 4
        // and 96 percent of the screen width, halfway up.
        var depth = Mathf.Max(_camera.nearClipPlane + 0.2f, 1.2f);
        if (_leftWind != null) _leftWind.transform.position = _camera.ViewportToWorldPoint(new Vector3(0.04f, 0.5f, depth));
        if (_rightWind != null) _rightWind.transform.position = _camera.ViewportToWorldPoint(new Vector3(0.96f, 0.5f, depth));
    }

    private void OnDisable()
    {
        if (_body != null && _player != null && _player == Player.m_localPlayer && _player.IsOwner())
            _body.linearVelocity = Vector3.zero;
        if (_animator != null)
        {
            _animator.transform.localRotation = _originalRotation;
            if (_hasForwardSpeed)
            {
                _animator.SetFloat("forward_speed", _originalSpeed);
                if (_player != null && _player == Player.m_localPlayer)
                    _player.GetZAnim()?.SetFloat("forward_speed", _originalSpeed);
            }
        }

        // Effects handed to the charge are owned by it and go with it.
        if (_leftWind != null) Destroy(_leftWind);
        if (_rightWind != null) Destroy(_rightWind);
        if (_dust != null) Destroy(_dust);
    }
}
