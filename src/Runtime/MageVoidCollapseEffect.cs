/*
 * Runs a void zone on the local player's client. Begin spawns an object at the center holding a
 * clone of the hit. Each physics step finds hostile characters inside the radius with an unblocked
 * line from the center and pulls owned ones inward; once per second each such target also takes
 * one sixth of the stored damage. The object is destroyed after the rule duration, or earlier if
 * its owner dies or stops being owner.
 */
using System.Collections.Generic;
using AlreLio.Combat;
using AlreLio.Skills;
using UnityEngine;

namespace AlreLio.Runtime;

internal sealed class MageVoidCollapseEffect : MonoBehaviour
{
    private static readonly int Mask = LayerMask.GetMask("character", "character_net", "character_ghost", "character_noenv");
    private static readonly int SolidMask = LayerMask.GetMask("terrain", "static_solid", "piece", "Default");
    private readonly HashSet<int> _seen = [];
    private Player _owner;
    private HitData _hit;
    private Vector3 _center;
    private float _radius;
    private float _until;
    private float _nextPulse;

    public static void Begin(Player player, HitData hit, float radius, Vector3 center)
    {
        // Calls for any other player return without creating anything.
        if (player != Player.m_localPlayer || !player.IsOwner()) return;
        var instance = new GameObject("HESS_VoidCollapse") { transform = { position = center } };
        var effect = instance.AddComponent<MageVoidCollapseEffect>();
        effect._owner = player;
        effect._hit = hit.Clone();
        effect._center = center;
        effect._radius = radius;
        effect._until = Time.time + MythicMageSkillRules.Duration;
        effect._nextPulse = Time.time;
        // This timed destroy backs up the _until check in FixedUpdate.
        Destroy(instance, MythicMageSkillRules.Duration);
    }

    private void FixedUpdate()
    {
        if (_owner == null || _owner.IsDead() || !_owner.IsOwner() || Time.time >= _until)
        {
            Destroy(gameObject);
            return;
        }
        var pulse = Time.time >= _nextPulse;
        // _nextPulse starts at Time.time, so the first step deals damage and later pulses follow
        // one second apart.
        if (pulse) _nextPulse = Time.time + 1f;
        // Cleared every step; _seen keeps a character with several colliders from being pulled or
        // hit more than once per step.
        _seen.Clear();
        foreach (var collider in Physics.OverlapSphere(_center, _radius, Mask, QueryTriggerInteraction.Ignore))
        {
            var target = collider.GetComponentInParent<Character>();
            if (!BaseSkillCombat.Hostile(_owner, target) || !_seen.Add(target.GetInstanceID())) continue;
            var origin = _center + Vector3.up * .5f;
            // A solid surface between a point half a metre above the center and the target skips
            // both the pull and the damage.
            if (Physics.Linecast(origin, target.GetCenterPoint(), SolidMask, QueryTriggerInteraction.Ignore)) continue;
            // With y zeroed the pull is horizontal only.
            var toCenter = _center - target.transform.position; toCenter.y = 0f;
            // Pulls only targets this client owns that are more than 1 m from the center
            // horizontally; 8 × fixedDeltaTime per step is an acceleration of 8 m/s², e.g. 0.16
            // m/s per step at 50 steps per second.
            if (target.IsOwner() && toCenter.sqrMagnitude > 1f)
            {
                var body = target.GetComponent<Rigidbody>();
                if (body != null && !body.isKinematic)
                    body.AddForce(toCenter.normalized * (8f * Time.fixedDeltaTime), ForceMode.VelocityChange);
            }
            if (!pulse) continue;
            var hit = _hit.Clone();
            // Each pulse deals one sixth of the cloned hit's damage.
            hit.m_damage.Modify(1f / 6f);
            hit.m_point = target.GetCenterPoint();
            hit.m_dir = toCenter.normalized;
            target.Damage(hit);
        }
    }
}
