/*
 * Enlarges a skill node with a gentle pulse while it is hovered and learnable, and mirrors the
 * hover state onto its frame. Pointer events set a flag, and Update eases the scale toward a
 * target using unscaled time.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace AlreLio.UI
{
    public sealed class SkillNodeHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        public SkillNodeFrameGraphic Frame;
        public bool Learnable;
        private bool _hovered;

        public void OnPointerEnter(PointerEventData eventData) { _hovered = true; Frame?.SetHovered(Learnable); }
        public void OnPointerExit(PointerEventData eventData) { _hovered = false; Frame?.SetHovered(false); }
        public void SetLearnable(bool value) { Learnable = value; if (!value) Frame?.SetHovered(false); }

        private void Update()
        {
            // The pulse swings the scale between 1.04 and 1.10. When the node is not hovered or
            // not learnable, the target is 1.
            float target = _hovered && Learnable ? 1.07f + Mathf.Sin(Time.unscaledTime * 5.5f) * 0.03f : 1f;
            // This easing does not depend on frame rate. At 60 fps, about 18% of the remaining gap
            // closes each frame.
            transform.localScale = Vector3.one * Mathf.Lerp(transform.localScale.x, target,
                1f - Mathf.Exp(-12f * Time.unscaledDeltaTime));
        }

        private void OnDisable() { _hovered = false; transform.localScale = Vector3.one; Frame?.SetHovered(false); }
    }
}
