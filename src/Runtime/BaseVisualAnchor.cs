/*
 * Names the anchor points, from body parts to screen regions, that other code can select.
 */
using UnityEngine;

namespace AlreLio.Runtime
{
    internal enum BaseVisualAnchor
    {
        Body, Feet, Eye, Weapon, Impact, CastStart, Destination, ScreenEdges,
        LeftWeapon, Fortification, ProjectileTrail, CrosshairRain, MeleeStrike,
        ForwardRush, Center, CrosshairGround
    }
}
