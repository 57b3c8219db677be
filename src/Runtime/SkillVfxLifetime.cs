// Bounds the lifetime of spawned effect prefabs.
using UnityEngine;

namespace AlreLio.Runtime
{
    internal sealed class SkillVfxLifetime : MonoBehaviour
    {
        float _expiresAt;
        ZNetView _view;

        public static void Schedule(GameObject instance, float seconds, bool networked)
        {
            if (instance == null) return;
            // Lifetimes are kept between 0.1 and 30 seconds; NaN is not handled by this clamp.
            seconds = Mathf.Clamp(seconds, 0.1f, 30f);
            // Local effects just use Unity's timed Destroy; networked ones need the owner check
            // done in Update.
            if (!networked) { Destroy(instance, seconds); return; }
            var lifetime = instance.GetComponent<SkillVfxLifetime>()
                ?? instance.AddComponent<SkillVfxLifetime>();
            lifetime._expiresAt = Time.time + seconds;
            lifetime._view = instance.GetComponent<ZNetView>();
        }

        void Update()
        {
            if (Time.time < _expiresAt) return;
            // Only the ZDO owner removes a networked effect through ZNetScene;
            // other clients stop their countdown and leave removal to the owner.
            if (_view != null && _view.IsValid())
            {
                // Non-owners only stop ticking, since destroying the object locally would leave
                // its ZDO behind.
                if (_view.IsOwner() && ZNetScene.instance != null)
                    ZNetScene.instance.Destroy(gameObject);
                else
                    enabled = false;
                return;
            }
            // If the view is missing or invalid, the object is removed locally.
            Destroy(gameObject);
        }
    }
}
