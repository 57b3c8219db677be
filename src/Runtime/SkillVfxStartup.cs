// Puts a spawned VFX back into visible play. Prefabs may be saved with their
// root or particle objects inactive; such an effect would stay invisible.
using UnityEngine;

namespace AlreLio.Runtime
{
    internal static class SkillVfxStartup
    {
        public static void Play(GameObject instance)
        {
            if (instance == null) return;
            // Clears hide flags so an effect hidden in its prefab is shown and saved normally.
            instance.hideFlags = HideFlags.None;
            instance.SetActive(true);
            foreach (var particles in instance.GetComponentsInChildren<ParticleSystem>(true))
            {
                // Every parent up to the instance root is activated, since any inactive parent
                // hides its particle children.
                for (var transform = particles.transform;
                     transform != null && transform != instance.transform; transform = transform.parent)
                {
                    transform.gameObject.hideFlags = HideFlags.None;
                    transform.gameObject.SetActive(true);
                }

                var systemRenderer = particles.GetComponent<ParticleSystemRenderer>();
                if (systemRenderer != null) systemRenderer.enabled = true;
                var emission = particles.emission;
                emission.enabled = true;
                // Passing false starts only this system; the loop reaches the children anyway.
                particles.Play(false);
            }
        }
    }
}
