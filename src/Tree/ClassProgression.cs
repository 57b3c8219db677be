/*
 * Describes the class hierarchy as one flat table keyed by class id, where each entry holds a
 * family, a branch and a rank. Lineage questions are answered by comparing those three fields, not
 * by walking parent links. The separate parent maps for second and mythic tiers are checked
 * against the table once, in the static constructor, so a mismatched entry fails on the first use
 * of the class. HasAncestor, IsPromotion, TierName and GetColorHex only read the table and keep no
 * mutable state.
 */
using System;
using System.Collections.Generic;

namespace AlreLio.Tree;

public static class ClassProgression
{
    /// <summary>
    /// Rank 0 marks a base class with an empty branch. Ranks 1 to 3 share one branch string per
    /// line of descent, so a class's ancestors are found by matching family and branch at a lower
    /// rank. Lookups use ordinal comparison, so ids are case-sensitive and "warrior" is unknown.
    /// </summary>
    static readonly Dictionary<string, (string Family, string Branch, int Rank)> Classes =
        new(StringComparer.Ordinal)
        {
            ["Warrior"] = ("Warrior", "", 0),
            ["Mage"] = ("Mage", "", 0),
            ["Hunter"] = ("Hunter", "", 0),
            ["Rogue"] = ("Rogue", "", 0),
            ["Paladin"] = ("Paladin", "", 0),
            ["Berserker"] = ("Warrior", "warrior_berserker", 1),
            ["Warlord"] = ("Warrior", "warrior_berserker", 2),
            ["Immortal"] = ("Warrior", "warrior_berserker", 3),
            ["Gladiator"] = ("Warrior", "warrior_gladiator", 1),
            ["Champion"] = ("Warrior", "warrior_gladiator", 2),
            ["Conqueror"] = ("Warrior", "warrior_gladiator", 3),
            ["Protector"] = ("Warrior", "warrior_protector", 1),
            ["Guardian"] = ("Warrior", "warrior_protector", 2),
            ["Aegis"] = ("Warrior", "warrior_protector", 3),
            ["Elementalist"] = ("Mage", "mage_elementalist", 1),
            ["Archmage"] = ("Mage", "mage_elementalist", 2),
            ["Arcanist"] = ("Mage", "mage_elementalist", 3),
            ["Warlock"] = ("Mage", "mage_warlock", 1),
            ["Occultist"] = ("Mage", "mage_warlock", 2),
            ["AbyssLord"] = ("Mage", "mage_warlock", 3),
            ["Sorcerer"] = ("Mage", "mage_sorcerer", 1),
            ["HighSorcerer"] = ("Mage", "mage_sorcerer", 2),
            ["AstralSage"] = ("Mage", "mage_sorcerer", 3),
            ["Ranger"] = ("Hunter", "hunter_ranger", 1),
            ["Pathfinder"] = ("Hunter", "hunter_ranger", 2),
            ["Windrunner"] = ("Hunter", "hunter_ranger", 3),
            ["Beastmaster"] = ("Hunter", "hunter_beastmaster", 1),
            ["BeastLord"] = ("Hunter", "hunter_beastmaster", 2),
            ["PrimalKing"] = ("Hunter", "hunter_beastmaster", 3),
            ["Marksman"] = ("Hunter", "hunter_marksman", 1),
            ["Sharpshooter"] = ("Hunter", "hunter_marksman", 2),
            ["Deadeye"] = ("Hunter", "hunter_marksman", 3),
            ["Assassin"] = ("Rogue", "rogue_assassin", 1),
            ["Shadowblade"] = ("Rogue", "rogue_assassin", 2),
            ["NightReaper"] = ("Rogue", "rogue_assassin", 3),
            ["Duelist"] = ("Rogue", "rogue_duelist", 1),
            ["Blademaster"] = ("Rogue", "rogue_duelist", 2),
            ["SwordSaint"] = ("Rogue", "rogue_duelist", 3),
            ["Trickster"] = ("Rogue", "rogue_trickster", 1),
            ["Phantom"] = ("Rogue", "rogue_trickster", 2),
            ["VoidWalker"] = ("Rogue", "rogue_trickster", 3),
            ["Templar"] = ("Paladin", "paladin_templar", 1),
            ["Crusader"] = ("Paladin", "paladin_templar", 2),
            ["DivineKnight"] = ("Paladin", "paladin_templar", 3),
            ["Inquisitor"] = ("Paladin", "paladin_inquisitor", 1),
            ["Justicar"] = ("Paladin", "paladin_inquisitor", 2),
            ["Arbiter"] = ("Paladin", "paladin_inquisitor", 3),
            ["ClericKnight"] = ("Paladin", "paladin_clericknight", 1),
            ["Saint"] = ("Paladin", "paladin_clericknight", 2),
            ["Seraph"] = ("Paladin", "paladin_clericknight", 3)
        };

    /// <summary>
    /// Maps each rank-2 class to its rank-1 parent for three families. Keys and values must both be
    /// ids in Classes, or the static constructor's indexer lookup throws.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> SecondHunterParents =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["Pathfinder"] = "Ranger",
            ["BeastLord"] = "Beastmaster",
            ["Sharpshooter"] = "Marksman"
        };
    public static readonly IReadOnlyDictionary<string, string> SecondRogueParents =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["Shadowblade"] = "Assassin",
            ["Blademaster"] = "Duelist",
            ["Phantom"] = "Trickster"
        };
    public static readonly IReadOnlyDictionary<string, string> SecondPaladinParents =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["Crusader"] = "Templar",
            ["Justicar"] = "Inquisitor",
            ["Saint"] = "ClericKnight"
        };
    /// <summary>
    /// Maps each rank-3 class to its rank-2 parent, one map per family, and these maps are checked
    /// the same way as the second-tier ones.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> MythicWarriorParents =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["Immortal"] = "Warlord",
            ["Conqueror"] = "Champion",
            ["Aegis"] = "Guardian"
        };
    public static readonly IReadOnlyDictionary<string, string> MythicMageParents =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["Arcanist"] = "Archmage",
            ["AbyssLord"] = "Occultist",
            ["AstralSage"] = "HighSorcerer"
        };
    public static readonly IReadOnlyDictionary<string, string> MythicHunterParents =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["Windrunner"] = "Pathfinder",
            ["PrimalKing"] = "BeastLord",
            ["Deadeye"] = "Sharpshooter"
        };
    public static readonly IReadOnlyDictionary<string, string> MythicRogueParents =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["NightReaper"] = "Shadowblade",
            ["SwordSaint"] = "Blademaster",
            ["VoidWalker"] = "Phantom"
        };
    public static readonly IReadOnlyDictionary<string, string> MythicPaladinParents =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["DivineKnight"] = "Crusader",
            ["Arbiter"] = "Justicar",
            ["Seraph"] = "Saint"
        };

    /// <summary>
    /// Every check uses the Classes indexer, so an id missing from the table throws
    /// KeyNotFoundException, and a bad pairing throws InvalidOperationException. Both escape a
    /// static constructor, so the runtime wraps them in TypeInitializationException and the class
    /// becomes unusable. Example: Immortal (Warrior, warrior_berserker, 3) against Warlord
    /// (Warrior, warrior_berserker, 2) passes, since 3 == 2 + 1.
    /// </summary>
    static ClassProgression()
    {
        foreach (var mythic in MythicPaladinParents)
        {
            var child = Classes[mythic.Key];
            var parent = Classes[mythic.Value];
            // Parent and child must share family and branch and differ by exactly one rank. Each
            // loop below repeats this rule, and only the message changes.
            if (child.Family != parent.Family || child.Branch != parent.Branch ||
                child.Rank != parent.Rank + 1)
                throw new InvalidOperationException("Invalid Mythic Paladin lineage: " + mythic.Key);
        }
        foreach (var mythic in MythicRogueParents)
        {
            var child = Classes[mythic.Key];
            var parent = Classes[mythic.Value];
            if (child.Family != parent.Family || child.Branch != parent.Branch ||
                child.Rank != parent.Rank + 1)
                throw new InvalidOperationException("Invalid Mythic Rogue lineage: " + mythic.Key);
        }
        foreach (var mythic in MythicHunterParents)
        {
            var child = Classes[mythic.Key];
            var parent = Classes[mythic.Value];
            if (child.Family != parent.Family || child.Branch != parent.Branch ||
                child.Rank != parent.Rank + 1)
                throw new InvalidOperationException("Invalid Mythic Hunter lineage: " + mythic.Key);
        }
        foreach (var mythic in MythicMageParents)
        {
            var child = Classes[mythic.Key];
            var parent = Classes[mythic.Value];
            if (child.Family != parent.Family || child.Branch != parent.Branch ||
                child.Rank != parent.Rank + 1)
                throw new InvalidOperationException("Invalid Mythic Mage lineage: " + mythic.Key);
        }
        foreach (var mythic in MythicWarriorParents)
        {
            var child = Classes[mythic.Key];
            var parent = Classes[mythic.Value];
            if (child.Family != parent.Family || child.Branch != parent.Branch ||
                child.Rank != parent.Rank + 1)
                throw new InvalidOperationException("Invalid Mythic Warrior lineage: " + mythic.Key);
        }
        foreach (var awakening in SecondPaladinParents)
        {
            var child = Classes[awakening.Key];
            var parent = Classes[awakening.Value];
            if (child.Family != parent.Family || child.Branch != parent.Branch ||
                child.Rank != parent.Rank + 1)
                throw new InvalidOperationException("Invalid Paladin awakening lineage: " + awakening.Key);
        }
        foreach (var awakening in SecondRogueParents)
        {
            var child = Classes[awakening.Key];
            var parent = Classes[awakening.Value];
            if (child.Family != parent.Family || child.Branch != parent.Branch ||
                child.Rank != parent.Rank + 1)
                throw new InvalidOperationException("Invalid Rogue awakening lineage: " + awakening.Key);
        }
        foreach (var awakening in SecondHunterParents)
        {
            var child = Classes[awakening.Key];
            var parent = Classes[awakening.Value];
            if (child.Family != parent.Family || child.Branch != parent.Branch ||
                child.Rank != parent.Rank + 1)
                throw new InvalidOperationException("Invalid Hunter awakening lineage: " + awakening.Key);
        }
    }

    /// <summary>
    /// Equal ranks pass, so a class counts as its own ancestor. A base ancestor matches any class
    /// of its family whatever the branch; otherwise the branches must agree. Example: Warlord
    /// against Warrior is true (rank 0), Warlord against Gladiator is false (branches differ), and
    /// an unknown id on either side is false.
    /// </summary>
    public static bool HasAncestor(string currentClass, string ancestorClass)
    {
        if (!Classes.TryGetValue(currentClass, out var current) ||
            !Classes.TryGetValue(ancestorClass, out var ancestor)) return false;
        return current.Family == ancestor.Family && current.Rank >= ancestor.Rank &&
               (ancestor.Rank == 0 || current.Branch == ancestor.Branch);
    }

    /// <summary>
    /// The result depends only on family, so every rank and branch of a family shares one value. An
    /// unknown id returns an empty string rather than throwing.
    /// </summary>
    public static string GetColorHex(string classId)
    {
        if (!Classes.TryGetValue(classId, out var value)) return string.Empty;
        return value.Family switch
        {
            "Warrior" => "#C82020",
            "Mage" => "#2060C8",
            "Hunter" => "#20C840",
            "Rogue" => "#8020C8",
            "Paladin" => "#E5B823",
            _ => string.Empty
        };
    }

    /// <summary>
    /// Scans the table for an id with the given family and rank, ignoring branch at rank 0 because
    /// base classes have none. The table holds one class per family at rank 0 and one per branch at
    /// each higher rank, so at most one entry matches. Example: ("Mage", "mage_warlock", 2) gives
    /// "Occultist". With no match, rank 0 falls back to the family name and any other rank returns
    /// "?".
    /// </summary>
    public static string TierName(string family, string branch, int rank)
    {
        foreach (var entry in Classes)
            if (entry.Value.Family == family && entry.Value.Rank == rank &&
                (rank == 0 || entry.Value.Branch == branch)) return entry.Key;
        return rank == 0 ? family : "?";
    }

    /// <summary>
    /// Unlike HasAncestor, the target rank must be strictly higher, so keeping the same class is
    /// not a promotion. Ranks may be skipped: Warrior to Immortal and Berserker to Immortal are
    /// both true. Berserker to Champion is false because the branch changes.
    /// </summary>
    public static bool IsPromotion(string before, string after)
    {
        if (!Classes.TryGetValue(before, out var current) ||
            !Classes.TryGetValue(after, out var target)) return false;
        return current.Family == target.Family && target.Rank > current.Rank &&
               (current.Rank == 0 || current.Branch == target.Branch);
    }
}
