/*
 * Holds the shared physics queries and damage steps used by base skills and the hunter ultimate.
 * For melee, MeleeTargets collects hostile characters in a forward cone, WeaponHit builds a damage
 * template, and HitTargets applies a clone of it to each target. For ranged attacks, RangedShot
 * does an instant sphere cast, and ArcaneBolt is a coroutine that moves a sphere cast forward each
 * frame. Movement skills call PrepareRetreat or PrepareAdvance to check and compute a destination,
 * then pass it to Retreat. Hostile is the common filter that every damage path applies before
 * hurting anything.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using AlreLio.Runtime;
using UnityEngine;

namespace AlreLio.Combat
{
    internal static class BaseSkillCombat
    {
        /// <summary>
        /// SolidMask holds the layers treated as blocking geometry. AttackMask adds the character
        /// layers so that casts stop at both walls and creatures.
        /// </summary>
        private static readonly int SolidMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        private static readonly int AttackMask = SolidMask | LayerMask.GetMask("character", "character_net", "character_ghost", "character_noenv");

        /// <summary>
        /// A null target returns false before any member is touched, so callers can pass
        /// GetComponentInParent results straight in. Any Player, tamed creature or dead character
        /// is excluded.
        /// </summary>
        public static bool Hostile(Player player, Character target)
        {
            return target != null && target != player && !target.IsDead()
                && !target.IsTamed() && !(target is Player) && BaseAI.IsEnemy(player, target);
        }

        /// <summary>
        /// Returns at most 8 hostile characters, nearest first. Each must lie within radius and
        /// within halfAngle of the flattened look direction, with no SolidMask geometry between the
        /// two centers; a halfAngle of 60 gives a 120 degree cone.
        /// </summary>
        public static List<Character> MeleeTargets(Player player, float radius, float halfAngle)
        {
            var result = new List<Character>();
            // A character with several colliders appears several times in the overlap, so instance
            // IDs keep each one once. Hostile runs first, so target is non-null here.
            var seen = new HashSet<int>();
            var center = player.GetCenterPoint();
            var forward = player.GetLookDir();
            // The look direction and each offset are flattened so the cone test measures only
            // horizontal angle, whatever the camera pitch.
            forward.y = 0;
            forward.Normalize();
            foreach (var collider in Physics.OverlapSphere(center, radius, AttackMask, QueryTriggerInteraction.Ignore))
            {
                var target = collider.GetComponentInParent<Character>();
                if (!Hostile(player, target) || !seen.Add(target.GetInstanceID())) continue;
                var point = target.GetCenterPoint();
                var direction = point - center;
                direction.y = 0;
                if (Vector3.Angle(forward, direction) <= halfAngle &&
                    !Physics.Linecast(center, point, SolidMask, QueryTriggerInteraction.Ignore))
                    result.Add(target);
            }
            // Sorting by squared distance before trimming keeps the 8 closest targets.
            result.Sort((a, b) => Vector3.SqrMagnitude(a.GetCenterPoint() - center)
                .CompareTo(Vector3.SqrMagnitude(b.GetCenterPoint() - center)));
            if (result.Count > 8) result.RemoveRange(8, result.Count - 8);
            return result;
        }

        /// <summary>
        /// Builds a blockable, dodgeable template from the weapon's damage scaled by multiplier.
        /// For example, 40 slash with multiplier 1.5 becomes 60 slash.
        /// </summary>
        public static HitData WeaponHit(Player player, ItemDrop.ItemData weapon, float multiplier,
            float stagger = 1)
        {
            var hit = new HitData
            {
                m_damage = weapon.GetDamage(),
                m_skill = weapon.m_shared.m_skillType,
                m_blockable = true,
                m_dodgeable = true,
                m_staggerMultiplier = stagger,
                m_pushForce = 5
            };
            hit.m_damage.Modify(multiplier);
            hit.SetAttacker(player);
            return hit;
        }

        /// <summary>
        /// Hostile is checked again because a target's state can change after it was collected.
        /// Each target gets its own clone, so the point and direction set here never leak between
        /// targets. Noise is added once per call, even for an empty list.
        /// </summary>
        public static void HitTargets(Player player, List<Character> targets, HitData template,
            Action<Vector3> impact = null, bool surfaceContact = false)
        {
            foreach (var target in targets)
            {
                if (!Hostile(player, target)) continue;
                var hit = template.Clone();
                hit.m_point = target.GetCenterPoint();
                // With surfaceContact, the hit point moves to the first child collider's closest
                // point to the player, which places the impact on the body surface rather than at
                // its center.
                if (surfaceContact)
                {
                    var collider = target.GetComponentInChildren<Collider>();
                    if (collider != null)
                        hit.m_point = collider.ClosestPoint(player.GetCenterPoint());
                }
                hit.m_dir = (hit.m_point - player.GetCenterPoint()).normalized;
                target.Damage(hit);
                impact?.Invoke(hit.m_point);
            }
            player.AddNoise(10);
        }

        /// <summary>
        /// Fires one 0.12 radius sphere cast from the head along the look direction. The first
        /// collider that is not the player ends the shot: a hostile is damaged, and anything else
        /// stops it harmlessly. The caller's HitData itself is filled in and passed to Damage, not
        /// a clone.
        /// </summary>
        public static void RangedShot(Player player, HitData hit, float range,
            Action<Vector3> impact = null)
        {
            var origin = player.GetHeadPoint();
            var direction = player.GetLookDir().normalized;
            var hits = Physics.SphereCastAll(origin, .12f, direction, range, AttackMask,
                QueryTriggerInteraction.Ignore);
            // SphereCastAll returns hits in no set order, so they are sorted nearest first.
            Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            foreach (var raycastHit in hits)
            {
                var target = raycastHit.collider.GetComponentInParent<Character>();
                if (target == player) continue;
                if (!Hostile(player, target)) break;
                hit.m_point = raycastHit.point;
                hit.m_dir = direction;
                hit.m_hitCollider = raycastHit.collider;
                target.Damage(hit);
                impact?.Invoke(hit.m_point);
                break;
            }
            player.AddNoise(10);
        }

        /// <summary>
        /// Moves a bolt at 25 units per second, with the frame time capped at 0.1 s (at most 2.5
        /// units per frame). At 60 fps each step is about 0.42 units, so a range of 30 takes about
        /// 72 frames. The bolt ends early if the player stops being the live local player or is
        /// teleporting, or when the first non-self collider is reached, which is damaged only if
        /// hostile.
        /// </summary>
        public static IEnumerator ArcaneBolt(Player player, HitData template, float range)
        {
            var position = player.GetHeadPoint();
            var direction = player.GetLookDir().normalized;
            var remaining = range;
            while (player != null && player == Player.m_localPlayer && !player.IsDead()
                && !player.IsTeleporting() && remaining > 0)
            {
                var step = Mathf.Min(remaining, 25 * Mathf.Min(Time.deltaTime, .1f));
                // A zero frame time, such as while paused, gives a zero step, so the bolt waits a
                // frame without casting.
                if (step <= 0)
                {
                    yield return null;
                    continue;
                }
                var hits = Physics.SphereCastAll(position, .15f, direction, step, AttackMask,
                    QueryTriggerInteraction.Ignore);
                Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
                foreach (var raycastHit in hits)
                {
                    var target = raycastHit.collider.GetComponentInParent<Character>();
                    if (target == player) continue;
                    if (Hostile(player, target))
                    {
                        var hit = template.Clone();
                        hit.m_point = raycastHit.point;
                        hit.m_dir = direction;
                        hit.m_hitCollider = raycastHit.collider;
                        target.Damage(hit);
                    }
                    yield break;
                }
                position += direction * step;
                remaining -= step;
                yield return null;
            }
        }

        public static bool PrepareRetreat(Player player, float distance, out Vector3 destination)
        {
            return PrepareMove(player, distance, false, out destination);
        }

        public static bool PrepareAdvance(Player player, float distance, out Vector3 destination)
        {
            return PrepareMove(player, distance, true, out destination);
        }

        /// <summary>
        /// On any failure it returns false and leaves destination at the current position. Failures
        /// are: a near-vertical look direction, a player that cannot move, anything but the
        /// player's own colliders in the swept path, no ground, a floor steeper than about 49
        /// degrees, a height change over 1.2, a blocked landing spot, or no Rigidbody.
        /// </summary>
        private static bool PrepareMove(Player player, float distance, bool forward,
            out Vector3 destination)
        {
            destination = player.transform.position;
            var direction = (forward ? 1 : -1) * player.GetLookDir();
            direction.y = 0;
            if (direction.sqrMagnitude < .01f || !player.CanMove()) return false;
            direction.Normalize();
            // The radius is at least 0.3, and the height is kept above the diameter so the capsule
            // ends stay ordered. With radius 0.5 and height 1.8 the ends sit at 0.6 and 1.3, so
            // the sweep clears the floor by 0.1.
            var radius = Mathf.Max(.3f, player.GetRadius());
            var height = Mathf.Max(radius * 2 + .1f, player.GetHeight());
            var point1 = destination + Vector3.up * (radius + .1f);
            var point2 = destination + Vector3.up * (height - radius);
            foreach (var hit in Physics.CapsuleCastAll(point1, point2, radius, direction, distance,
                AttackMask, QueryTriggerInteraction.Ignore))
                if (hit.collider.GetComponentInParent<Character>() != player) return false;
            var target = destination + direction * distance;
            // The ray starts 1.5 above the target and reaches 3 down, so only ground within 1.5 of
            // the target height is found.
            if (!Physics.Raycast(target + Vector3.up * 1.5f, Vector3.down, out var ground, 3,
                SolidMask, QueryTriggerInteraction.Ignore) || ground.normal.y < .65f ||
                Mathf.Abs(ground.point.y - destination.y) > 1.2f) return false;
            // The destination is lifted 0.1 above the ground, and the overlap capsule starts a
            // further 0.05 up, so the floor itself is not counted as overlapping.
            destination = new Vector3(target.x, ground.point.y + .1f, target.z);
            point1 = destination + Vector3.up * (radius + .05f);
            point2 = destination + Vector3.up * (height - radius);
            foreach (var collider in Physics.OverlapCapsule(point1, point2, radius, AttackMask,
                QueryTriggerInteraction.Ignore))
                if (collider.GetComponentInParent<Character>() != player) return false;
            return player.GetComponent<Rigidbody>() != null;
        }

        /// <summary>
        /// Used for both retreat and advance. It sets the rigidbody position directly and clears
        /// velocity so no momentum carries over. It expects a destination from a successful
        /// PrepareMove, which confirmed that the Rigidbody exists.
        /// </summary>
        public static void Retreat(Player player, Vector3 destination)
        {
            var body = player.GetComponent<Rigidbody>();
            body.position = destination;
            body.linearVelocity = Vector3.zero;
        }
    }

    internal static class HunterUltimateCombat
    {
        /// <summary>
        /// The id "hunter_ranger.rank3.4" selects a barrage of three casts at -12, 0 and +12
        /// degrees around world up; any other id fires once. Each cast reaches 10000 units and
        /// passes through successive hostiles until the first other collider. The shared HashSet
        /// keeps any character from being damaged twice across the casts.
        /// </summary>
        public static void Fire(Player player, HitData template, string id)
        {
            var barrage = id == "hunter_ranger.rank3.4";
            var targets = new HashSet<int>();
            // These are AttackMask's layers without Default_small.
            var mask = LayerMask.GetMask("Default", "static_solid", "piece", "terrain", "vehicle",
                "character", "character_net", "character_ghost", "character_noenv");
            var lastPoint = player.m_eye.position + player.m_eye.forward * 10000;
            for (var shot = 0; shot < (barrage ? 3 : 1); shot++)
            {
                var direction = Quaternion.AngleAxis(barrage ? (shot - 1) * 12 : 0,
                    Vector3.up) * player.m_eye.forward;
                var hits = Physics.SphereCastAll(player.m_eye.position, .12f, direction, 10000,
                    mask, QueryTriggerInteraction.Ignore);
                Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
                foreach (var hit in hits)
                {
                    var target = hit.collider.GetComponentInParent<Character>();
                    if (target == player) continue;
                    // lastPoint is recorded before the hostility check, so the single shot's
                    // impact marks where it stopped, even at a wall. With no hit at all it stays
                    // 10000 units ahead.
                    lastPoint = hit.point;
                    if (!BaseSkillCombat.Hostile(player, target)) break;
                    // An already-hit character is passed through rather than ending the cast.
                    if (!targets.Add(target.GetInstanceID())) continue;
                    var final = template.Clone();
                    final.m_point = hit.point;
                    final.m_dir = direction;
                    final.m_ranged = true;
                    target.Damage(final);
                    // A barrage publishes an impact for each damaged target. A single shot
                    // publishes once, after its loop.
                    if (barrage) Skills.SkillCastEvents.PublishImpact(id, player, hit.point);
                }
            }
            if (!barrage) Skills.SkillCastEvents.PublishImpact(id, player, lastPoint);
            player.AddNoise(20);
        }
    }
}
