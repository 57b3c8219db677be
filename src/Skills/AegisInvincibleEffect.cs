/*
 * Status effect that cancels hits on its bearer: it scales all damage to zero, removes push force
 * and stagger from the hit, and forces any stagger gain to zero.
 */
namespace AlreLio.Skills
{
    public sealed class AegisInvincibleEffect : StatusEffect
    {
        public override void OnDamaged(HitData hit, Character attacker)
        {
            if (hit == null) return;
            hit.m_damage.Modify(0f);
            hit.m_pushForce = 0f;
            hit.m_staggerMultiplier = 0f;
        }

        public override void ModifyStagger(float baseStagger, ref float stagger)
        {
            stagger = 0f;
        }
    }
}
