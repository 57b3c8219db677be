/*
 * Applies paladin mythic support effects to the local player on the receiving client. For the
 * templar id, Receive grants a timed invincibility status when the local player is within the ally
 * radius and not in PvP with the caster. For the clericknight id, only the caster's own client
 * starts or extends this component. Its Update heals 10 and removes purifiable status effects once
 * per second until the duration ends.
 */
using System.Collections.Generic;
using AlreLio.Skills;
using UnityEngine;

namespace AlreLio.Runtime;

internal sealed class MythicPaladinSupport : MonoBehaviour
{
    private Player _player;
    private float _until;
    private float _nextPulse;

    public static void Receive(Player caster, string id)
    {
        var player = Player.m_localPlayer;
        // Only the local, owned, living player is ever affected; the caster may be another player.
        if (caster == null || player == null || !player.IsOwner() || player.IsDead()) return;
        if (id == "paladin_templar.rank3.4")
        {
            if (Vector3.Distance(caster.transform.position, player.transform.position) > MythicPaladinSkillRules.AllyRadius) return;
            // The caster always qualifies; another caster is ignored when both players have PvP
            // enabled.
            if (caster != player && caster.IsPVPEnabled() && player.IsPVPEnabled()) return;
            var effect = ScriptableObject.CreateInstance<AegisInvincibleEffect>();
            effect.name = "HESS_HeavenlyBastion"; effect.m_name = "HeavenlyBastion"; effect.m_ttl = MythicPaladinSkillRules.Duration;
            try
            {
                // Removing any effect with the same name hash before adding it makes a repeat cast
                // start a fresh timer instead of stacking.
                player.GetSEMan().RemoveStatusEffect(effect.NameHash(), false);
                player.GetSEMan().AddStatusEffect(effect, true);
            }
            finally { Destroy(effect); }
        }
        else if (id == "paladin_clericknight.rank3.4" && caster == player)
        {
            var support = player.GetComponent<MythicPaladinSupport>();
            if (support == null)
            {
                support = player.gameObject.AddComponent<MythicPaladinSupport>();
                // _nextPulse set to now makes the first heal land on the next Update; a repeat
                // cast only moves _until.
                support._player = player; support._nextPulse = Time.time;
            }
            support._until = Time.time + MythicPaladinSkillRules.Duration;
        }
    }

    private void Update()
    {
        if (_player == null || _player.IsDead() || !_player.IsOwner() || Time.time >= _until)
        {
            Destroy(this); return;
        }
        if (Time.time < _nextPulse) return;
        // Pulses are one second apart, so over the duration the player gets one heal per second.
        _nextPulse = Time.time + 1f;
        _player.Heal(10f, true);
        // The effects are copied into a new list first because removing them changes the
        // collection being iterated.
        foreach (var status in new List<StatusEffect>(_player.GetSEMan().GetStatusEffects()))
        {
            // Names have "(Clone)" stripped and are trimmed, so instantiated effects are checked
            // under their base names.
            if (ClericKnightSkillRules.IsPurifiable(status.name.Replace("(Clone)", "").Trim()))
                _player.GetSEMan().RemoveStatusEffect(status, false);
        }
    }
}
