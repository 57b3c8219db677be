/*
 * Declares the three presentation phases of a skill and the points where effects attach.
 */
using System.Security.Cryptography;
using AlreLio.Skills;
using UnityEngine;

namespace AlreLio.Runtime
{
    internal enum SkillPresentationPhase { Windup, Release, Impact }

    internal enum SkillVfxAnchor { PlayerRoot, RightHand, LeftHand, WeaponTip, ForwardGround, EyeLaunch }
}
