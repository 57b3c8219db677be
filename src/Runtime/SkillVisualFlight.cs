// Moves a spawned cast projectile along the caster's facing direction.
//
// A prefab with a non-kinematic Rigidbody is velocity-driven, so its velocity
// is set instead of its transform; a kinematic body is moved with MovePosition.
using UnityEngine;

namespace AlreLio.Runtime
{
    internal sealed class SkillVisualFlight : MonoBehaviour
    {
        Vector3 _velocity;
        Rigidbody _body;

        public static void Launch(GameObject instance, Vector3 direction, float speed)
        {
            // A near-zero direction has no facing to follow, so nothing is launched.
            if (instance == null || direction.sqrMagnitude < 0.001f) return;
            var flight = instance.GetComponent<SkillVisualFlight>() ?? instance.AddComponent<SkillVisualFlight>();
            // Speed is clamped to 1 to 100, and NaN or infinity becomes 30.
            flight._velocity = direction.normalized * SkillVisualRules.ProjectileSpeed(speed);
            flight._body = instance.GetComponent<Rigidbody>();
            if (flight._body == null) return;
            // Gravity is turned off so the projectile flies straight.
            flight._body.useGravity = false;
            if (!flight._body.isKinematic) flight._body.linearVelocity = flight._velocity;
        }

        /// <summary>
        /// Without a body it moves by transform every frame; with a body, FixedUpdate does the
        /// moving.
        /// </summary>
        void Update() { if (_body == null) transform.position += _velocity * Time.deltaTime; }
        void FixedUpdate()
        {
            if (_body == null) return;
            if (_body.isKinematic) _body.MovePosition(_body.position + _velocity * Time.fixedDeltaTime);
            else _body.linearVelocity = _velocity;
        }
    }
}
