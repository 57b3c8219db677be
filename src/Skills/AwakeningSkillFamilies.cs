/*
 * Six static rule classes, one per awakened specialization, each naming its two first-awakening
 * attack ids and testing skill ids against them. Every test is an exact, case-sensitive string
 * comparison, so a null or differently cased id matches nothing. IsAttackPoolMember accepts the
 * specialization's two awakening ids plus the two base attack ids of its parent family, which are
 * the slot 1 and slot 2 ids registered by the base catalog.
 */
namespace AlreLio.Skills
{
    internal static class BerserkerSkillRules
    { public const string BloodlustId = "warrior_berserker.1", RampageId = "warrior_berserker.2";
      public static bool IsFirstAwakeAttack(string id) { return id == BloodlustId || id == RampageId; }
      /// <summary>
      /// For example, "Greater Cleave" and "warrior_berserker.2" both return true, while "Brace"
      /// returns false because it is a slot 3 skill.
      /// </summary>
      public static bool IsAttackPoolMember(string id) { return id == "Cleaving Strike" || id == "Greater Cleave" || IsFirstAwakeAttack(id); } }
    internal static class GladiatorSkillRules
    { public const string RetributionId = "warrior_gladiator.1", ChallengingRoarId = "warrior_gladiator.2";
      public static bool IsFirstAwakeAttack(string id) { return id == RetributionId || id == ChallengingRoarId; }
      public static bool IsAttackPoolMember(string id) { return id == "Cleaving Strike" || id == "Greater Cleave" || IsFirstAwakeAttack(id); } }
    internal static class ElementalistSkillRules
    { public const string ElementalBurstId = "mage_elementalist.1", NovaId = "mage_elementalist.2";
      public static bool IsFirstAwakeAttack(string id) { return id == ElementalBurstId || id == NovaId; }
      public static bool IsAttackPoolMember(string id) { return id == "Arcane Bolt" || id == "Charged Arcane Bolt" || IsFirstAwakeAttack(id); } }
    internal static class BeastmasterSkillRules
    { public const string FeralBiteId = "hunter_beastmaster.1", PackCallId = "hunter_beastmaster.2";
      public static bool IsFirstAwakeAttack(string id) { return id == FeralBiteId || id == PackCallId; }
      public static bool IsAttackPoolMember(string id) { return id == "Piercing Shot" || id == "Power Shot" || IsFirstAwakeAttack(id); } }
    internal static class DuelistSkillRules
    { public const string RiposteId = "rogue_duelist.1", FlurryId = "rogue_duelist.2";
      public static bool IsFirstAwakeAttack(string id) { return id == RiposteId || id == FlurryId; }
      public static bool IsAttackPoolMember(string id) { return id == "Quick Cut" || id == "Shadow Cut" || IsFirstAwakeAttack(id); } }
    internal static class ClericKnightSkillRules
    { public const string PurifyId = "paladin_clericknight.1", DivineGraceId = "paladin_clericknight.2";
      /// <summary>
      /// Tests status-effect names rather than skill ids, and only these five names count; any
      /// other name, or null, is not purifiable.
      /// </summary>
      public static bool IsPurifiable(string name) { return name == "Burning" || name == "Poison" || name == "Frost" || name == "Freezing" || name == "Tarred"; }
      public static bool IsFirstAwakeAttack(string id) { return id == PurifyId || id == DivineGraceId; }
      public static bool IsAttackPoolMember(string id) { return id == "Shield Strike" || id == "Judgment Strike" || IsFirstAwakeAttack(id); } }
}
