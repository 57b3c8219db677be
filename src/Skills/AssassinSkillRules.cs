/*
 * Recognises the assassin branch's two first-awakening attack ids. The wider attack pool also
 * admits two skills that are matched by plain name strings rather than by ids.
 */
namespace AlreLio.Skills
{
    internal static class AssassinSkillRules
    {
        public const string PhantomStrikeId = "rogue_assassin.1";
        public const string ExecutionId = "rogue_assassin.2";

        public static bool IsFirstAwakeAttack(string id)
        {
            return id == PhantomStrikeId || id == ExecutionId;
        }

        public static bool IsAttackPoolMember(string id)
        {
            return id == "Quick Cut" || id == "Shadow Cut" || IsFirstAwakeAttack(id);
        }
    }
}
