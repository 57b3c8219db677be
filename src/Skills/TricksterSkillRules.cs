/*
 * Identifies the trickster's two first-awakening attacks by catalog id and defines an attack pool
 * made of those ids plus two named attacks.
 */
namespace AlreLio.Skills
{
    internal static class TricksterSkillRules
    {
        public const string FakeoutId = "rogue_trickster.1";
        public const string PhantasmId = "rogue_trickster.2";

        public static bool IsFirstAwakeAttack(string id)
        {
            return id == FakeoutId || id == PhantasmId;
        }

        /// <summary>
        /// Matches exact strings only, so a name that differs in spacing or case does not count.
        /// </summary>
        public static bool IsAttackPoolMember(string id)
        {
            return id == "Quick Cut" || id == "Shadow Cut" || IsFirstAwakeAttack(id);
        }
    }
}
