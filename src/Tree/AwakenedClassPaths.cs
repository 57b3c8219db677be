/*
 * Builds skill-tree star nodes from a fixed table of awakened class paths. Each table entry ties a
 * path name to a base class, a shared path id, an awakening tier and four stats, and the three
 * tiers of one path share the same id and stats. AddNodes walks every entry through four branches
 * and three ranks. It links each rank to the rank before it, gives Attack-branch nodes
 * hand-written names and other nodes generated ones, and builds each node's text with Description
 * from the node's stat and the integer value of the entry's tier. The table is filled once during
 * static initialization, and every call reads that same table.
 */
using System;
using System.Collections.Generic;
using AlreLio.Skills;

namespace AlreLio.Tree
{
    /// <summary>
    /// Holds the path table and the node-building helpers, with no instance state, so every caller
    /// shares one copy of the data.
    /// </summary>
    public static class AwakenedClassPaths
    {
        /// <summary>
        /// Keys use an ordinal comparer, so lookups are case-sensitive: "Berserker" matches and
        /// "berserker" does not. There are forty-five entries: five base classes with three paths
        /// each, and each path at FirstAwake, SecondAwake and MythicAwake. The three tiers of a
        /// path reuse the same id string and the same four stats in the same order, for example
        /// warrior_berserker with Physical, Health, Stamina and Speed. Each key equals the first
        /// constructor argument. A new entry needs a unique key, or the collection initializer
        /// throws ArgumentException when the type initializes.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, ClassPathDefinition> All =
            new Dictionary<string, ClassPathDefinition>(StringComparer.Ordinal)
            {
                ["Berserker"] = new ClassPathDefinition("Berserker", "Warrior", "warrior_berserker", AwakeningTier.FirstAwake, ClassPathStat.Physical, ClassPathStat.Health, ClassPathStat.Stamina, ClassPathStat.Speed),
                ["Warlord"] = new ClassPathDefinition("Warlord", "Warrior", "warrior_berserker", AwakeningTier.SecondAwake, ClassPathStat.Physical, ClassPathStat.Health, ClassPathStat.Stamina, ClassPathStat.Speed),
                ["Immortal"] = new ClassPathDefinition("Immortal", "Warrior", "warrior_berserker", AwakeningTier.MythicAwake, ClassPathStat.Physical, ClassPathStat.Health, ClassPathStat.Stamina, ClassPathStat.Speed),
                ["Gladiator"] = new ClassPathDefinition("Gladiator", "Warrior", "warrior_gladiator", AwakeningTier.FirstAwake, ClassPathStat.Physical, ClassPathStat.Armor, ClassPathStat.Stamina, ClassPathStat.Efficiency),
                ["Champion"] = new ClassPathDefinition("Champion", "Warrior", "warrior_gladiator", AwakeningTier.SecondAwake, ClassPathStat.Physical, ClassPathStat.Armor, ClassPathStat.Stamina, ClassPathStat.Efficiency),
                ["Conqueror"] = new ClassPathDefinition("Conqueror", "Warrior", "warrior_gladiator", AwakeningTier.MythicAwake, ClassPathStat.Physical, ClassPathStat.Armor, ClassPathStat.Stamina, ClassPathStat.Efficiency),
                ["Protector"] = new ClassPathDefinition("Protector", "Warrior", "warrior_protector", AwakeningTier.FirstAwake, ClassPathStat.Physical, ClassPathStat.Thorns, ClassPathStat.BlockCost, ClassPathStat.Armor),
                ["Guardian"] = new ClassPathDefinition("Guardian", "Warrior", "warrior_protector", AwakeningTier.SecondAwake, ClassPathStat.Physical, ClassPathStat.Thorns, ClassPathStat.BlockCost, ClassPathStat.Armor),
                ["Aegis"] = new ClassPathDefinition("Aegis", "Warrior", "warrior_protector", AwakeningTier.MythicAwake, ClassPathStat.Physical, ClassPathStat.Thorns, ClassPathStat.BlockCost, ClassPathStat.Armor),
                ["Elementalist"] = new ClassPathDefinition("Elementalist", "Mage", "mage_elementalist", AwakeningTier.FirstAwake, ClassPathStat.Magic, ClassPathStat.Health, ClassPathStat.Eitr, ClassPathStat.Regen),
                ["Archmage"] = new ClassPathDefinition("Archmage", "Mage", "mage_elementalist", AwakeningTier.SecondAwake, ClassPathStat.Magic, ClassPathStat.Health, ClassPathStat.Eitr, ClassPathStat.Regen),
                ["Arcanist"] = new ClassPathDefinition("Arcanist", "Mage", "mage_elementalist", AwakeningTier.MythicAwake, ClassPathStat.Magic, ClassPathStat.Health, ClassPathStat.Eitr, ClassPathStat.Regen),
                ["Warlock"] = new ClassPathDefinition("Warlock", "Mage", "mage_warlock", AwakeningTier.FirstAwake, ClassPathStat.Magic, ClassPathStat.Health, ClassPathStat.Efficiency, ClassPathStat.Eitr),
                ["Occultist"] = new ClassPathDefinition("Occultist", "Mage", "mage_warlock", AwakeningTier.SecondAwake, ClassPathStat.Magic, ClassPathStat.Health, ClassPathStat.Efficiency, ClassPathStat.Eitr),
                ["AbyssLord"] = new ClassPathDefinition("AbyssLord", "Mage", "mage_warlock", AwakeningTier.MythicAwake, ClassPathStat.Magic, ClassPathStat.Health, ClassPathStat.Efficiency, ClassPathStat.Eitr),
                ["Sorcerer"] = new ClassPathDefinition("Sorcerer", "Mage", "mage_sorcerer", AwakeningTier.FirstAwake, ClassPathStat.Magic, ClassPathStat.Armor, ClassPathStat.Speed, ClassPathStat.Efficiency),
                ["HighSorcerer"] = new ClassPathDefinition("HighSorcerer", "Mage", "mage_sorcerer", AwakeningTier.SecondAwake, ClassPathStat.Magic, ClassPathStat.Armor, ClassPathStat.Speed, ClassPathStat.Efficiency),
                ["AstralSage"] = new ClassPathDefinition("AstralSage", "Mage", "mage_sorcerer", AwakeningTier.MythicAwake, ClassPathStat.Magic, ClassPathStat.Armor, ClassPathStat.Speed, ClassPathStat.Efficiency),
                ["Ranger"] = new ClassPathDefinition("Ranger", "Hunter", "hunter_ranger", AwakeningTier.FirstAwake, ClassPathStat.Physical, ClassPathStat.Health, ClassPathStat.Speed, ClassPathStat.Stamina),
                ["Pathfinder"] = new ClassPathDefinition("Pathfinder", "Hunter", "hunter_ranger", AwakeningTier.SecondAwake, ClassPathStat.Physical, ClassPathStat.Health, ClassPathStat.Speed, ClassPathStat.Stamina),
                ["Windrunner"] = new ClassPathDefinition("Windrunner", "Hunter", "hunter_ranger", AwakeningTier.MythicAwake, ClassPathStat.Physical, ClassPathStat.Health, ClassPathStat.Speed, ClassPathStat.Stamina),
                ["Beastmaster"] = new ClassPathDefinition("Beastmaster", "Hunter", "hunter_beastmaster", AwakeningTier.FirstAwake, ClassPathStat.Physical, ClassPathStat.Armor, ClassPathStat.Stamina, ClassPathStat.Regen),
                ["BeastLord"] = new ClassPathDefinition("BeastLord", "Hunter", "hunter_beastmaster", AwakeningTier.SecondAwake, ClassPathStat.Physical, ClassPathStat.Armor, ClassPathStat.Stamina, ClassPathStat.Regen),
                ["PrimalKing"] = new ClassPathDefinition("PrimalKing", "Hunter", "hunter_beastmaster", AwakeningTier.MythicAwake, ClassPathStat.Physical, ClassPathStat.Armor, ClassPathStat.Stamina, ClassPathStat.Regen),
                ["Marksman"] = new ClassPathDefinition("Marksman", "Hunter", "hunter_marksman", AwakeningTier.FirstAwake, ClassPathStat.Physical, ClassPathStat.BlockCost, ClassPathStat.Efficiency, ClassPathStat.Stamina),
                ["Sharpshooter"] = new ClassPathDefinition("Sharpshooter", "Hunter", "hunter_marksman", AwakeningTier.SecondAwake, ClassPathStat.Physical, ClassPathStat.BlockCost, ClassPathStat.Efficiency, ClassPathStat.Stamina),
                ["Deadeye"] = new ClassPathDefinition("Deadeye", "Hunter", "hunter_marksman", AwakeningTier.MythicAwake, ClassPathStat.Physical, ClassPathStat.BlockCost, ClassPathStat.Efficiency, ClassPathStat.Stamina),
                ["Assassin"] = new ClassPathDefinition("Assassin", "Rogue", "rogue_assassin", AwakeningTier.FirstAwake, ClassPathStat.Physical, ClassPathStat.Health, ClassPathStat.Speed, ClassPathStat.Efficiency),
                ["Shadowblade"] = new ClassPathDefinition("Shadowblade", "Rogue", "rogue_assassin", AwakeningTier.SecondAwake, ClassPathStat.Physical, ClassPathStat.Health, ClassPathStat.Speed, ClassPathStat.Efficiency),
                ["NightReaper"] = new ClassPathDefinition("NightReaper", "Rogue", "rogue_assassin", AwakeningTier.MythicAwake, ClassPathStat.Physical, ClassPathStat.Health, ClassPathStat.Speed, ClassPathStat.Efficiency),
                ["Duelist"] = new ClassPathDefinition("Duelist", "Rogue", "rogue_duelist", AwakeningTier.FirstAwake, ClassPathStat.Physical, ClassPathStat.BlockCost, ClassPathStat.Stamina, ClassPathStat.Armor),
                ["Blademaster"] = new ClassPathDefinition("Blademaster", "Rogue", "rogue_duelist", AwakeningTier.SecondAwake, ClassPathStat.Physical, ClassPathStat.BlockCost, ClassPathStat.Stamina, ClassPathStat.Armor),
                ["SwordSaint"] = new ClassPathDefinition("SwordSaint", "Rogue", "rogue_duelist", AwakeningTier.MythicAwake, ClassPathStat.Physical, ClassPathStat.BlockCost, ClassPathStat.Stamina, ClassPathStat.Armor),
                ["Trickster"] = new ClassPathDefinition("Trickster", "Rogue", "rogue_trickster", AwakeningTier.FirstAwake, ClassPathStat.Physical, ClassPathStat.Armor, ClassPathStat.Speed, ClassPathStat.Eitr),
                ["Phantom"] = new ClassPathDefinition("Phantom", "Rogue", "rogue_trickster", AwakeningTier.SecondAwake, ClassPathStat.Physical, ClassPathStat.Armor, ClassPathStat.Speed, ClassPathStat.Eitr),
                ["VoidWalker"] = new ClassPathDefinition("VoidWalker", "Rogue", "rogue_trickster", AwakeningTier.MythicAwake, ClassPathStat.Physical, ClassPathStat.Armor, ClassPathStat.Speed, ClassPathStat.Eitr),
                ["Templar"] = new ClassPathDefinition("Templar", "Paladin", "paladin_templar", AwakeningTier.FirstAwake, ClassPathStat.Physical, ClassPathStat.BlockCost, ClassPathStat.Armor, ClassPathStat.Regen),
                ["Crusader"] = new ClassPathDefinition("Crusader", "Paladin", "paladin_templar", AwakeningTier.SecondAwake, ClassPathStat.Physical, ClassPathStat.BlockCost, ClassPathStat.Armor, ClassPathStat.Regen),
                ["DivineKnight"] = new ClassPathDefinition("DivineKnight", "Paladin", "paladin_templar", AwakeningTier.MythicAwake, ClassPathStat.Physical, ClassPathStat.BlockCost, ClassPathStat.Armor, ClassPathStat.Regen),
                ["Inquisitor"] = new ClassPathDefinition("Inquisitor", "Paladin", "paladin_inquisitor", AwakeningTier.FirstAwake, ClassPathStat.Physical, ClassPathStat.Thorns, ClassPathStat.Stamina, ClassPathStat.Efficiency),
                ["Justicar"] = new ClassPathDefinition("Justicar", "Paladin", "paladin_inquisitor", AwakeningTier.SecondAwake, ClassPathStat.Physical, ClassPathStat.Thorns, ClassPathStat.Stamina, ClassPathStat.Efficiency),
                ["Arbiter"] = new ClassPathDefinition("Arbiter", "Paladin", "paladin_inquisitor", AwakeningTier.MythicAwake, ClassPathStat.Physical, ClassPathStat.Thorns, ClassPathStat.Stamina, ClassPathStat.Efficiency),
                ["ClericKnight"] = new ClassPathDefinition("ClericKnight", "Paladin", "paladin_clericknight", AwakeningTier.FirstAwake, ClassPathStat.Magic, ClassPathStat.Health, ClassPathStat.Eitr, ClassPathStat.Regen),
                ["Saint"] = new ClassPathDefinition("Saint", "Paladin", "paladin_clericknight", AwakeningTier.SecondAwake, ClassPathStat.Magic, ClassPathStat.Health, ClassPathStat.Eitr, ClassPathStat.Regen),
                ["Seraph"] = new ClassPathDefinition("Seraph", "Paladin", "paladin_clericknight", AwakeningTier.MythicAwake, ClassPathStat.Magic, ClassPathStat.Health, ClassPathStat.Eitr, ClassPathStat.Regen)
            };

        /// <summary>
        /// Appends to the caller's list and never clears it, so calling this twice adds every node
        /// twice. With the current table it adds 45 × 4 × 3 = 540 nodes. A null list throws
        /// NullReferenceException at the first Add.
        /// </summary>
        public static void AddNodes(List<TreeNode> nodes)
        {
            // Entries follow the dictionary's enumeration order. Anything that needs a stable
            // ordering of nodes should sort by id rather than rely on the order of the listing
            // above.
            foreach (ClassPathDefinition classDefinition in All.Values)
            {
                // The integers 1 through 4 are cast straight to TreeBranch, so the value 0 is
                // never visited. A cast succeeds even if an integer has no named enum member, so
                // changing the TreeBranch numbering changes which branches get nodes here.
                for (int branchIndex = 1; branchIndex <= 4; branchIndex++)
                {
                    // Ranks ascend, so within one branch the rank 1 node is added before rank 2,
                    // and rank 2 before rank 3. The normal parent link therefore always points at
                    // a node that is already in the list.
                    for (int rank = 1; rank <= 3; rank++)
                    {
                        // The same cast is repeated on every rank pass. It gives the same branch
                        // for all three ranks of one outer iteration.
                        TreeBranch branch = (TreeBranch)branchIndex;
                        // An empty parent string marks rank 1 as the start of its chain. Higher
                        // ranks point at the previous rank's id from NodeId. For example, rank 3
                        // of a branch gets NodeId(branch, 2) as its parent, which is the node
                        // added on the previous pass.
                        string parent = rank == 1 ? "" : classDefinition.NodeId(branch, rank - 1);
                        // This condition holds only for the third Attack rank of FirstAwake and
                        // SecondAwake entries. MythicAwake entries keep the ordinary rank-2 parent
                        // chosen just above.
                        if (branch == TreeBranch.Attack && rank == 3 &&
                            classDefinition.Tier != AwakeningTier.MythicAwake)
                        {
                            // Replaces the rank-2 link with the id that AttackId(false) returns.
                            // For those tiers, the third Attack node hangs from that node instead
                            // of from its own rank-2 Attack node. This parent is not produced by
                            // the rank loop here, so it is not guaranteed to be added before this
                            // node.
                            parent = classDefinition.AttackId(false);
                        }
                        // The switch is on branch, but every arm is a discard with a when guard,
                        // so the arms are tried top to bottom and the first true guard wins. Every
                        // named arm also requires TreeBranch.Attack, and every key in the table
                        // has an arm, so each Attack node gets a hand-written name. Inside an arm,
                        // rank 1 takes the first name, rank 2 the second, and any other rank the
                        // third. Every other branch falls to the default, which joins ClassId, the
                        // enum name of StatAt(branch, rank) and the rank with spaces. If StatAt
                        // returned ClassPathStat.Speed for rank 2 of Ranger, the name would be
                        // "Ranger Speed 2". Names are not unique: "Blood Oath" appears for three
                        // paths, "Condemnation" for two, and "Challenge" for two at different
                        // ranks. Only the id from NodeId tells nodes apart.
                        string name = branch switch
                        {
                            _ when classDefinition.ClassId == "Berserker" && branch == TreeBranch.Attack =>
                                rank == 1 ? "Blood Oath" : rank == 2 ? "Frenzy" : "Execution",
                            _ when classDefinition.ClassId == "Gladiator" && branch == TreeBranch.Attack =>
                                rank == 1 ? "Shield Oath" : rank == 2 ? "Reprisal" : "Challenge",
                            _ when classDefinition.ClassId == "Protector" && branch == TreeBranch.Attack =>
                                rank == 1 ? "Iron Oath" : rank == 2 ? "Bulwark" : "Fortress",
                            _ when classDefinition.ClassId == "Elementalist" && branch == TreeBranch.Attack =>
                                rank == 1 ? "Ember Oath" : rank == 2 ? "Kindling" : "Conflagration",
                            _ when classDefinition.ClassId == "Warlock" && branch == TreeBranch.Attack =>
                                rank == 1 ? "Dark Covenant" : rank == 2 ? "Blight" : "Withering",
                            _ when classDefinition.ClassId == "Sorcerer" && branch == TreeBranch.Attack =>
                                rank == 1 ? "Aether Oath" : rank == 2 ? "Resonance" : "Surge",
                            _ when classDefinition.ClassId == "Ranger" && branch == TreeBranch.Attack =>
                                rank == 1 ? "Windward" : rank == 2 ? "Trueflight" : "Skywatch",
                            _ when classDefinition.ClassId == "Beastmaster" && branch == TreeBranch.Attack =>
                                rank == 1 ? "Wild Bond" : rank == 2 ? "Fang Oath" : "Packwarden",
                            _ when classDefinition.ClassId == "Marksman" && branch == TreeBranch.Attack =>
                                rank == 1 ? "Deadeye" : rank == 2 ? "Stillhand" : "Truepierce",
                            _ when classDefinition.ClassId == "Assassin" && branch == TreeBranch.Attack =>
                                rank == 1 ? "Silent Oath" : rank == 2 ? "Deathmark" : "Final Cut",
                            _ when classDefinition.ClassId == "Duelist" && branch == TreeBranch.Attack =>
                                rank == 1 ? "Steel Oath" : rank == 2 ? "Counterpoint" : "Blade Rhythm",
                            _ when classDefinition.ClassId == "Trickster" && branch == TreeBranch.Attack =>
                                rank == 1 ? "Veiled Oath" : rank == 2 ? "Feint" : "Mirrorplay",
                            _ when classDefinition.ClassId == "Templar" && branch == TreeBranch.Attack =>
                                rank == 1 ? "Sacred Oath" : rank == 2 ? "Aegis Vow" : "Retribution",
                            _ when classDefinition.ClassId == "Inquisitor" && branch == TreeBranch.Attack =>
                                rank == 1 ? "Judicial Oath" : rank == 2 ? "Condemnation" : "Purification",
                            _ when classDefinition.ClassId == "ClericKnight" && branch == TreeBranch.Attack =>
                                rank == 1 ? "Mercy Oath" : rank == 2 ? "Absolution" : "Benediction",
                            _ when classDefinition.ClassId == "Warlord" && branch == TreeBranch.Attack =>
                                rank == 1 ? "Blood Oath" : rank == 2 ? "Bloodtide" : "Headsman",
                            _ when classDefinition.ClassId == "Champion" && branch == TreeBranch.Attack =>
                                rank == 1 ? "Arena Oath" : rank == 2 ? "Challenge" : "Conquest",
                            _ when classDefinition.ClassId == "Guardian" && branch == TreeBranch.Attack =>
                                rank == 1 ? "Stone Oath" : rank == 2 ? "Shieldlock" : "Runewall",
                            _ when classDefinition.ClassId == "Archmage" && branch == TreeBranch.Attack =>
                                rank == 1 ? "Elemental Oath" : rank == 2 ? "Convergence" : "Aetherheart",
                            _ when classDefinition.ClassId == "Occultist" && branch == TreeBranch.Attack =>
                                rank == 1 ? "Void Oath" : rank == 2 ? "Eventide" : "Pestilence",
                            _ when classDefinition.ClassId == "HighSorcerer" && branch == TreeBranch.Attack =>
                                rank == 1 ? "Arcane Oath" : rank == 2 ? "Overcharge" : "Compression",
                            _ when classDefinition.ClassId == "Pathfinder" && branch == TreeBranch.Attack =>
                                rank == 1 ? "Trail Oath" : rank == 2 ? "Hidden Fang" : "Watchkeeper",
                            _ when classDefinition.ClassId == "BeastLord" && branch == TreeBranch.Attack =>
                                rank == 1 ? "Alpha Oath" : rank == 2 ? "Dominion" : "Wildrage",
                            _ when classDefinition.ClassId == "Sharpshooter" && branch == TreeBranch.Attack =>
                                rank == 1 ? "Hawkeye" : rank == 2 ? "Longdraw" : "Killshot",
                            _ when classDefinition.ClassId == "Shadowblade" && branch == TreeBranch.Attack =>
                                rank == 1 ? "Shadow Oath" : rank == 2 ? "Umbral Edge" : "Night Mantle",
                            _ when classDefinition.ClassId == "Blademaster" && branch == TreeBranch.Attack =>
                                rank == 1 ? "Blade Oath" : rank == 2 ? "Silver Rhythm" : "Flicker Edge",
                            _ when classDefinition.ClassId == "Phantom" && branch == TreeBranch.Attack =>
                                rank == 1 ? "Mirror Oath" : rank == 2 ? "Veil Dance" : "Shattered Light",
                            _ when classDefinition.ClassId == "Crusader" && branch == TreeBranch.Attack =>
                                rank == 1 ? "Citadel Oath" : rank == 2 ? "Golden Bulwark" : "Radiant Shield",
                            _ when classDefinition.ClassId == "Justicar" && branch == TreeBranch.Attack =>
                                rank == 1 ? "Verdict Oath" : rank == 2 ? "Condemnation" : "Binding Light",
                            _ when classDefinition.ClassId == "Saint" && branch == TreeBranch.Attack =>
                                rank == 1 ? "Restoration Oath" : rank == 2 ? "Starlight Prayer" : "Celestial Grace",
                            _ when classDefinition.ClassId == "Immortal" && branch == TreeBranch.Attack =>
                                rank == 1 ? "Blood Oath" : rank == 2 ? "Deathless Edge" : "Godslayer Rite",
                            _ when classDefinition.ClassId == "Conqueror" && branch == TreeBranch.Attack =>
                                rank == 1 ? "Conquest Oath" : rank == 2 ? "Arena Dominion" : "Warlord Rite",
                            _ when classDefinition.ClassId == "Aegis" && branch == TreeBranch.Attack =>
                                rank == 1 ? "Fortress Oath" : rank == 2 ? "Stone Eternal" : "Invincible Rite",
                            _ when classDefinition.ClassId == "Arcanist" && branch == TreeBranch.Attack =>
                                rank == 1 ? "Elemental Oath" : rank == 2 ? "Storm Conduit" : "Cataclysm Rite",
                            _ when classDefinition.ClassId == "AbyssLord" && branch == TreeBranch.Attack =>
                                rank == 1 ? "Void Oath" : rank == 2 ? "Gravity Well" : "Collapse Rite",
                            _ when classDefinition.ClassId == "AstralSage" && branch == TreeBranch.Attack =>
                                rank == 1 ? "Astral Oath" : rank == 2 ? "Star Compression" : "Nova Rite",
                            _ when classDefinition.ClassId == "Windrunner" && branch == TreeBranch.Attack =>
                                rank == 1 ? "Gale Oath" : rank == 2 ? "Storm Arrow" : "Tempest Rite",
                            _ when classDefinition.ClassId == "PrimalKing" && branch == TreeBranch.Attack =>
                                rank == 1 ? "Primal Oath" : rank == 2 ? "Alpha Dominion" : "Stampede Rite",
                            _ when classDefinition.ClassId == "Deadeye" && branch == TreeBranch.Attack =>
                                rank == 1 ? "Sniper Oath" : rank == 2 ? "Vacuum Edge" : "Terminal Rite",
                            _ when classDefinition.ClassId == "NightReaper" && branch == TreeBranch.Attack =>
                                rank == 1 ? "Reaper Oath" : rank == 2 ? "Crimson Eclipse" : "Harvest Rite",
                            _ when classDefinition.ClassId == "SwordSaint" && branch == TreeBranch.Attack =>
                                rank == 1 ? "Sword Oath" : rank == 2 ? "Silver Ascension" : "Omnislash Rite",
                            _ when classDefinition.ClassId == "VoidWalker" && branch == TreeBranch.Attack =>
                                rank == 1 ? "Rift Oath" : rank == 2 ? "Fractured Veil" : "Void Rite",
                            _ when classDefinition.ClassId == "DivineKnight" && branch == TreeBranch.Attack =>
                                rank == 1 ? "Heavenly Oath" : rank == 2 ? "Sacred Citadel" : "Bastion Rite",
                            _ when classDefinition.ClassId == "Arbiter" && branch == TreeBranch.Attack =>
                                rank == 1 ? "Judgment Oath" : rank == 2 ? "Sacred Sentence" : "Final Verdict",
                            _ when classDefinition.ClassId == "Seraph" && branch == TreeBranch.Attack =>
                                rank == 1 ? "Celestial Oath" : rank == 2 ? "Starlight Wings" : "Grace Rite",
                            _ => classDefinition.ClassId + " " + classDefinition.StatAt(branch, rank) + " " + rank
                        };
                        // Each node's id comes from NodeId(branch, rank) and its description from
                        // Description with the rank's stat and the tier cast to int. The node also
                        // carries branch, rank, the computed parent, the tier, ClassId and that
                        // same stat. The other arguments are the same constants for all 540 nodes.
                        // If more than one node could end up with the same id, NodeId is the place
                        // to look, because nothing here checks for duplicates.
                        nodes.Add(new TreeNode(classDefinition.NodeId(branch, rank), name, Description(classDefinition.StatAt(branch, rank), (int)classDefinition.Tier), branch, TreeNodeKind.Star, 3, 1, parent, 0, rank, "", 0, classDefinition.Tier, 0f, classDefinition.ClassId, classDefinition.StatAt(branch, rank)));
                    }
                }
            }
        }

        /// <summary>
        /// Turns a stat and the integer value of a tier into one line of rank text, scaling a fixed
        /// per-stat step by that integer. For a tier whose value is 3, Physical gives 0.3 × 3 =
        /// 0.9, which prints as "+0.9% physical damage per rank." Armor gives 0.2 × 3 = 0.6, which
        /// prints as "+0.6 armor per rank." Health, Stamina and Eitr print the integer itself, such
        /// as "+3 maximum health per rank." The "0.0" format always shows one decimal, so a value
        /// of 0 prints "+0.0%". string.Format uses the current culture, so the decimal separator
        /// can be a comma on some systems. The default arm covers Efficiency and any stat not
        /// listed above, and it always describes the attack stamina cost line.
        /// </summary>
        public static string Description(ClassPathStat stat, int tier) => stat switch
        {
            ClassPathStat.Physical => string.Format("+{0:0.0}% physical damage per rank.", 0.3f * tier),
            ClassPathStat.Magic => string.Format("+{0:0.0}% magic damage per rank.", 0.3f * tier),
            ClassPathStat.Health => string.Format("+{0} maximum health per rank.", tier),
            ClassPathStat.Stamina => string.Format("+{0} maximum stamina per rank.", tier),
            ClassPathStat.Eitr => string.Format("+{0} maximum eitr per rank.", tier),
            ClassPathStat.Armor => string.Format("+{0:0.0} armor per rank.", 0.2f * tier),
            ClassPathStat.Speed => string.Format("+{0:0.0}% movement speed per rank.", 0.1f * tier),
            ClassPathStat.Thorns => string.Format("Reflect {0:0.0}% incoming hostile hit damage per rank.", 0.5f * tier),
            ClassPathStat.BlockCost => string.Format("-{0:0.0}% block stamina cost per rank.", 0.5f * tier),
            ClassPathStat.Regen => string.Format("+{0:0.0}% health regeneration per rank.", 0.3f * tier),
            _ => string.Format("-{0:0.0}% attack stamina cost per rank.", 0.2f * tier)
        };
    }
}
