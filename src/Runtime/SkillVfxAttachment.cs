// Links a spawned VFX prefab to the caster and re-bases its particle
// simulation, so a moving source can never scatter the sustained effect.
using UnityEngine;

namespace AlreLio.Runtime
{
    internal static class SkillVfxAttachment
    {
        public static void Attach(GameObject instance, Transform playerRoot)
        {
            // Passing false keeps the local transform, which is then zeroed so the effect sits
            // exactly on the root.
            instance.transform.SetParent(playerRoot, false);
            instance.transform.localPosition = Vector3.zero;
            instance.transform.localRotation = Quaternion.identity;
            foreach (var particles in instance.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = particles.main;
                // Local simulation makes live particles follow the caster instead of staying
                // behind in world space.
                main.simulationSpace = ParticleSystemSimulationSpace.Local;
            }
        }
    }
}
