/*
 * Maps a skill's role and mechanic to an animation name, tells whether it is a projectile, and
 * clamps projectile speed.
 */
using AlreLio.Skills;

namespace AlreLio.Runtime
{
    internal static class SkillVisualRules
    {
        /// <summary>
        /// Defense and Utility roles ignore the mechanic; an unlisted or null mechanic falls to
        /// PolearmSpin.
        /// </summary>
        public static string AnimationName(SkillRole role, string mechanic)
        {
            if (role == SkillRole.Defense) return "Guardian";
            if (role == SkillRole.Utility) return "Dodge";
            switch (mechanic)
            {
                case "Bolt": return "StaffCast";
                case "Shot":
                case "Projectile": return "BowFire";
                case "Volley":
                case "TripleVolley": return "SpearThrow";
                case "Nova":
                case "RadiantBurst":
                case "Shockwave":
                case "ElementalNova":
                case "FanOfKnives": return "Greatsword";
                default: return "PolearmSpin";
            }
        }

        /// <summary>
        /// Only the Attack role with one of five mechanics counts as a projectile.
        /// </summary>
        public static bool IsProjectile(SkillRole role, string mechanic)
        {
            return role == SkillRole.Attack &&
                (mechanic == "Bolt" || mechanic == "Shot" || mechanic == "Volley" ||
                 mechanic == "Projectile" || mechanic == "TripleVolley");
        }

        /// <summary>
        /// Clamps to 1–100 and maps NaN or infinity to 30; for example, 250 gives 100 and 0.2 gives
        /// 1.
        /// </summary>
        public static float ProjectileSpeed(float speed)
        {
            return float.IsNaN(speed) || float.IsInfinity(speed) ? 30f
                : System.Math.Max(1f, System.Math.Min(100f, speed));
        }
    }
}
