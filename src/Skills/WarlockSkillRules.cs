/*
 * Identifies the warlock's two first-awakening attacks by catalog id and defines an attack pool
 * made of those ids plus two named attacks.
 */
namespace AlreLio.Skills
{
    internal static class WarlockSkillRules
    {
        public const string MiasmaId = "mage_warlock.1";
        public const string DecayId = "mage_warlock.2";

        public static bool IsFirstAwakeAttack(string id)
        {
            return id == MiasmaId || id == DecayId;
        }

        /// <summary>
        /// Matches exact strings only, so a name that differs in spacing or case does not count.
        /// </summary>
        public static bool IsAttackPoolMember(string id)
        {
            return id == "Arcane Bolt" || id == "Charged Arcane Bolt" || IsFirstAwakeAttack(id);
        }
    }
}
