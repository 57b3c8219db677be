/*
 * Creates a temporary zone at the local player's position. Begin spawns a holder and clones the
 * hit. It captures the melee targets within the radius at that moment and schedules destruction
 * after MythicWarriorSkillRules.Duration. Each physics step, hostile captured targets owned here
 * that are outside the radius are pulled back in and lose outward velocity. Once per second,
 * targets within radius + 1 take a sixth of the hit. The captured list is never refreshed, so
 * later arrivals are ignored.
 */
using AlreLio.Combat;
using AlreLio.Skills;

namespace AlreLio.Runtime;

internal sealed class WarriorDomainEffect : MonoBehaviour
{
    private Player? _owner;
    private HitData? _hit;
    private Vector3 _center;
    private float _radius;
    private float _until;
    private float _nextPulse;
    private readonly List<Character> _captured = [];

    public static void Begin(Player player, HitData hit, float radius)
    {
        if (player != Player.m_localPlayer || !player.IsOwner()) return;
        var holder = new GameObject("HESS_WarlordsDomain") { transform = { position = player.transform.position } };
        var domain = holder.AddComponent<WarriorDomainEffect>();
        domain._owner = player;
        // Cloned so later changes to the caller's hit can't reach the stored one. Each pulse
        // clones it again before modifying it.
        domain._hit = hit.Clone();
        domain._center = player.transform.position;
        domain._radius = radius;
        domain._until = Time.time + MythicWarriorSkillRules.Duration;
        // Setting the pulse time to now makes the first physics step deal damage immediately.
        domain._nextPulse = Time.time;
        domain._captured.AddRange(BaseSkillCombat.MeleeTargets(player, radius, 180.0f));
        // The timed Destroy ends the zone even if FixedUpdate's own deadline check never runs.
        Destroy(holder, MythicWarriorSkillRules.Duration);
    }

    private void FixedUpdate()
    {
        if (_owner == null || _owner.IsDead() || !_owner.IsOwner() || Time.time >= _until)
        {
            Destroy(gameObject);
            return;
        }

        var pulse = Time.time >= _nextPulse;
        if (pulse) _nextPulse = Time.time + 1.0f;
        foreach (var target in _captured)
        {
            if (!BaseSkillCombat.Hostile(_owner, target)) continue;
            var direction = target.transform.position - _center;
            direction.y = 0.0f;
            // Only targets owned here are moved, placed 0.1 inside the edge at their current
            // height. With radius 6, a target 7 m out is set 5.9 m from the center along the same
            // direction.
            if (target.IsOwner() && direction.magnitude > _radius)
            {
                var body = target.GetComponent<Rigidbody>();
                if (body != null)
                {
                    var clamped = _center + direction.normalized * (_radius - 0.1f);
                    clamped.y = body.position.y;
                    body.MovePosition(clamped);
                    var outward = direction.normalized;
                    var outwardSpeed = Vector3.Dot(body.linearVelocity, outward);
                    // Strips only the outward part of the velocity, so sideways and inward motion
                    // is kept.
                    if (outwardSpeed > 0.0f) body.linearVelocity -= outward * outwardSpeed;
                }
            }

            // Distance is measured before any clamp, so a target just pulled back still takes
            // damage if it was within radius + 1.
            if (!pulse || direction.magnitude > _radius + 1.0f) continue;
            var hit = _hit!.Clone();
            // Scales the damage to one sixth, so a 60-damage hit deals 10 per pulse.
            hit.m_damage.Modify(1 / 6f);
            hit.m_point = target.GetCenterPoint();
            hit.m_dir = direction.normalized;
            target.Damage(hit);
        }
    }
}
