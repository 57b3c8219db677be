using UnityEngine;

namespace AlreLio.Runtime
{
    // On its first frame, applies the replicated family colour to a networked
    // effect and then starts its authored particles once.
    internal sealed class SkillVfxNetworkStartup : MonoBehaviour
    {
        void Start()
        {
            var view = GetComponent<ZNetView>();
            if (view != null && view.IsValid())
                SkillVfxFamilyTint.Apply(
                    gameObject,
                    view.GetZDO().GetString("HESS_VisualFamily", string.Empty));
            // Tinting comes before Play so the first particles already have the tinted colour.
            SkillVfxStartup.Play(gameObject);
            // Removed after the first frame so no component stays behind per effect.
            Destroy(this);
        }
    }
}
