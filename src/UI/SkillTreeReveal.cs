/*
 * Fades a panel in over 0.4 seconds of unscaled time and keeps input blocked until the fade ends.
 * Reveal either shows the panel at once or starts the fade. Update then restores input and
 * disables the component.
 */
using UnityEngine;

namespace AlreLio.UI
{
    public sealed class SkillTreeReveal : MonoBehaviour
    {
        private CanvasGroup _group;
        private float _elapsed;
        private bool _revealing;

        public void Reveal(bool animate)
        {
            _group = GetComponent<CanvasGroup>();
            _elapsed = 0f;
            _revealing = animate;
            _group.alpha = animate ? 0f : 1f;
            _group.interactable = !animate;
            _group.blocksRaycasts = !animate;
            enabled = animate;
        }

        private void Update()
        {
            if (!_revealing) return;
            _elapsed += Time.unscaledDeltaTime;
            float p = Mathf.Clamp01(_elapsed / 0.4f);
            // Smoothstep easing: p = 0.25 gives alpha ≈ 0.156, and p = 0.5 gives 0.5.
            _group.alpha = p * p * (3f - 2f * p);
            if (p < 1f) return;
            _group.interactable = _group.blocksRaycasts = true;
            _revealing = false;
            enabled = false;
        }
    }
}
