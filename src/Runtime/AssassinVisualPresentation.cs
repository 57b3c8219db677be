/*
 * Gives the assassin strike a short forward lunge of the player's visual model and styles spawned
 * trail and impact effect instances. Strike attaches a temporary component to the player, and its
 * LateUpdate moves the animator's transform each frame until the arc ends, then removes itself.
 * OnDisable restores the stored local position so the model never stays displaced. Trail and
 * Impact only adjust an effect instance handed to them and share no state with the lunge.
 */
using UnityEngine;

namespace AlreLio.Runtime
{
    /// <summary>Subtle assassin presentation; the game's jump remains dominant.</summary>
    internal sealed class AssassinVisualPresentation : MonoBehaviour
    {
        private Transform _visual;
        private Vector3 _position, _direction;
        private float _started;

        /// <summary>
        /// Skips the call if a lunge is already running on this player, and needs an Animator on a
        /// child transform that has a parent so the model can move relative to that parent.
        /// </summary>
        public static void Strike(Player player)
        {
            if (player.GetComponent<AssassinVisualPresentation>() != null) return;
            var animator = player.GetComponentInChildren<Animator>();
            if (animator == null || animator.transform == player.transform || animator.transform.parent == null) return;
            var effect = player.gameObject.AddComponent<AssassinVisualPresentation>();
            effect._visual = animator.transform;
            effect._position = effect._visual.localPosition;
            // Converts the player's world forward into the parent's local space so it can be added
            // directly to localPosition.
            effect._direction = effect._visual.parent.InverseTransformVector(player.transform.forward);
            effect._started = Time.time;
        }

        private void LateUpdate()
        {
            if (_visual == null) { Destroy(this); return; }
            // Normalises the elapsed time over 0.22 seconds. The sine gives an out-and-back arc:
            // at 0.11 s the offset peaks at 0.9 units, and at 0.22 s it is back near zero.
            float progress = Mathf.Clamp01((Time.time - _started) / 0.22f);
            _visual.localPosition = _position + _direction * (Mathf.Sin(progress * Mathf.PI) * 0.9f);
            // Destroying the component also triggers OnDisable, which snaps the model back to its
            // exact starting position.
            if (progress >= 1) Destroy(this);
        }

        private void OnDisable() { if (_visual != null) _visual.localPosition = _position; }

        public static void Trail(GameObject instance)
        {
            // Shrinks the effect to 35 percent and places it 0.4 units behind its parent along
            // local negative z.
            instance.transform.localScale *= 0.35f; instance.transform.localPosition = Vector3.back * 0.4f;
            RogueVisualPresentation.Tint(instance, new Color(0.005f, 0.005f, 0.005f, 0.8f), true);
            // Switching particles to world simulation lets the particles already emitted stay
            // where they spawned while the instance moves with its parent.
            foreach (var particle in instance.GetComponentsInChildren<ParticleSystem>(true)) { var main = particle.main; main.simulationSpace = ParticleSystemSimulationSpace.World; }
        }

        public static void Impact(GameObject instance)
        {
            // Scales the impact effect to 40 percent, tints it dark red, and then hands the
            // instance to the gladiator roar presentation.
            instance.transform.localScale *= 0.4f;
            RogueVisualPresentation.Tint(instance, new Color(0.65f, 0.01f, 0.035f, 1f), false);
            GladiatorRoarPresentation.Begin(instance);
        }
    }
}
