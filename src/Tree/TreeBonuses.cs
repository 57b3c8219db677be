/*
 * Turns a ledger's bought ranks into summed stat bonuses and supplies the matching tooltip text.
 * Calculate reads every rank through TreeModel.Rank, so nodes missing from the ledger count as
 * zero. It works in three passes: the fixed ten-position branch stars, the ten fixed passive ids,
 * then every node in the model, split into class-path nodes and specialization-path nodes.
 * DamageMultiplier combines the resulting fields for one hit, and the description methods restate
 * the same per-rank numbers as text.
 */
namespace AlreLio.Tree
{
    public sealed class TreeBonuses
    {
        public float Health, Stamina, Eitr, Armor, Carry, Damage, LifeExperience, GatheringDamage, MoveSpeed;
        public float HealthRegen, StaminaRegen, EitrRegen, AttackCostReduction, RunCostReduction, FallReduction;
        public float WoodYield, OreYield, HarvestYield, MagicDamage, EitrCostReduction;
        public float PhysicalDamage, Thorns, BlockCostReduction;
        public static TreeBonuses Calculate(TreeModel tree, TreeLedger data, string family)
        {
            TreeBonuses bonus = new TreeBonuses();
            // Odd and even positions grant different stats, and StarDescription(branch, position,
            // family) repeats this split, so both must change together. Example: 3 ranks in
            // life.star3 add 3 carry, and 3 ranks in life.star4 add 0.015 LifeExperience.
            for (int position = 1; position <= 10; position++)
            {
                int life = tree.Rank(data, $"life.star{position}");
                int defense = tree.Rank(data, $"defense.star{position}");
                int agility = tree.Rank(data, $"agility.star{position}");
                if (position % 2 == 1) bonus.Carry += life; else bonus.LifeExperience += life * 0.005f;
                bonus.Damage += tree.Rank(data, $"attack.star{position}") * 0.004f;
                // Defense odd stars give health per rank: 1 for Mage and Rogue, 2.5 for Paladin
                // and 2 for any other family. Even stars give Mage 1.5 eitr and everyone else 0.3
                // armor.
                if (position % 2 == 1) bonus.Health += defense * (family == "Mage" || family == "Rogue" ? 1f : family == "Paladin" ? 2.5f : 2f); else if (family == "Mage") bonus.Eitr += defense * 1.5f; else bonus.Armor += defense * 0.3f;
                // Agility odd stars give Mage 0.75 eitr per rank instead of 1 stamina; even stars
                // give every family 0.2% move speed.
                if (position % 2 == 1) { if (family == "Mage") bonus.Eitr += agility * 0.75f; else bonus.Stamina += agility; } else bonus.MoveSpeed += agility * 0.002f;
                int intelligence = tree.Rank(data, $"intelligence.star{position}");
                if (position % 2 == 1) bonus.Eitr += intelligence * 0.5f; else bonus.MagicDamage += intelligence * 0.002f;
            }
            // A passive counts once whenever its rank is above zero. Some passives assign and
            // others add. The assignments run here, before the node loop adds to StaminaRegen,
            // EitrRegen, AttackCostReduction and HealthRegen, because running them later would
            // wipe those additions. With both attack.passive1 and intelligence.passive1, EitrRegen
            // is 0.10 + 0.10 = 0.20.
            if (tree.Rank(data, "life.passive1") > 0) bonus.LifeExperience += 0.15f;
            if (tree.Rank(data, "life.passive2") > 0) bonus.GatheringDamage = 0.10f;
            if (tree.Rank(data, "attack.passive1") > 0) bonus.StaminaRegen = bonus.EitrRegen = 0.10f;
            if (tree.Rank(data, "attack.passive2") > 0) bonus.AttackCostReduction = 0.05f;
            if (tree.Rank(data, "defense.passive1") > 0) bonus.HealthRegen = 0.08f;
            if (tree.Rank(data, "defense.passive2") > 0) bonus.Health += 10f;
            if (tree.Rank(data, "agility.passive1") > 0) bonus.RunCostReduction = 0.10f;
            if (tree.Rank(data, "agility.passive2") > 0) bonus.FallReduction = 0.15f;
            if (tree.Rank(data, "intelligence.passive1") > 0) bonus.EitrRegen += 0.10f;
            if (tree.Rank(data, "intelligence.passive2") > 0) bonus.EitrCostReduction += 0.05f;
            foreach (TreeNode node in tree.Nodes)
            {
                // Class-path nodes never reach the path switch. Nodes with neither a class nor a
                // path were already counted by the earlier passes or give no stat here.
                if (node.ClassId.Length > 0) {
                    // Rank is scaled by the integer value of MinimumTier before the stat factor
                    // applies. For instance, rank 2 at a tier value of 3 gives 6, which adds 1.2
                    // as Armor or 0.018 as Physical.
                    float value = tree.Rank(data, node.Id) * (int)node.MinimumTier;
                    switch (node.ClassStat) {
                    case ClassPathStat.Physical: bonus.PhysicalDamage += value * 0.003f; break;
                    case ClassPathStat.Magic: bonus.MagicDamage += value * 0.003f; break;
                    case ClassPathStat.Health: bonus.Health += value; break;
                    case ClassPathStat.Stamina: bonus.Stamina += value; break;
                    case ClassPathStat.Eitr: bonus.Eitr += value; break;
                    case ClassPathStat.Armor: bonus.Armor += value * 0.2f; break;
                    case ClassPathStat.Speed: bonus.MoveSpeed += value * 0.001f; break;
                    case ClassPathStat.Thorns: bonus.Thorns += value * 0.005f; break;
                    case ClassPathStat.BlockCost: bonus.BlockCostReduction += value * 0.005f; break;
                    case ClassPathStat.Regen: bonus.HealthRegen += value * 0.003f; break;
                    case ClassPathStat.Efficiency: bonus.AttackCostReduction += value * 0.002f; break;
                    }
                    continue;
                }
                if (node.Path.Length == 0) continue;
                int rank = tree.Rank(data, node.Id);
                // The mastery uses the large factor and stars use the small one, so five wood
                // stars at rank 5 plus the mastery give 25 × 0.01 + 0.10 = 0.35 WoodYield. Paths
                // not listed add nothing.
                bool passive = node.Kind == TreeNodeKind.Passive;
                switch (node.Path)
                {
                    case "carry": bonus.Carry += rank * (passive ? 10 : 2); break;
                    case "wood": bonus.WoodYield += rank * (passive ? .10f : .01f); break;
                    case "ore": bonus.OreYield += rank * (passive ? .10f : .01f); break;
                    case "harvest": bonus.HarvestYield += rank * (passive ? .10f : .01f); break;
                    case "power": bonus.Damage += rank * (passive ? .02f : .002f); break;
                    case "efficiency": bonus.StaminaRegen += rank * (passive ? .03f : .002f); bonus.EitrRegen += rank * (passive ? .03f : .002f); bonus.AttackCostReduction += rank * (passive ? .02f : .001f); break;
                    case "vitality": bonus.Health += rank * (passive ? 10 : 1); break;
                    case "armor": bonus.Armor += rank * (passive ? 1f : .1f); break;
                    case "speed": bonus.MoveSpeed += rank * (passive ? .01f : .001f); break;
                    case "endurance": if (family == "Mage") bonus.Eitr += rank * (passive ? 4f : .4f); else bonus.Stamina += rank * (passive ? 5f : .5f); break;
                    case "capacity": bonus.Eitr += rank * (passive ? 10 : 1); break;
                    case "arcane": bonus.MagicDamage += rank * (passive ? .02f : .002f); break;
                    case "channeling": bonus.EitrRegen += rank * (passive ? .05f : .004f); break;
                    case "focus": bonus.EitrCostReduction += rank * (passive ? .02f : .002f); break;
                }
            }
            return bonus;
        }
        /// <summary>
        /// Adds fractions on top of 1: PhysicalDamage only on the Physical channel, Damage only
        /// when the channel suits the family, and MagicDamage only on magic hits. Example: a
        /// Paladin on Spirit with Damage 0.04 and MagicDamage 0.02 on a magic hit gets 1.06.
        /// </summary>
        public float DamageMultiplier(string family, TreeDamageChannel channel, bool magicHit)
        {
            // Physical suits every family except Mage; Spirit suits Mage and Paladin; Elemental
            // suits Mage and Hunter; any other channel suits only Hunter.
            bool matchingFamily = channel switch { TreeDamageChannel.Physical => family != "Mage", TreeDamageChannel.Spirit => family == "Mage" || family == "Paladin", TreeDamageChannel.Elemental => family == "Mage" || family == "Hunter", _ => family == "Hunter" };
            return 1f + (channel == TreeDamageChannel.Physical ? PhysicalDamage : 0f) + (matchingFamily ? Damage : 0f) + (magicHit ? MagicDamage : 0f);
        }
        public static string StarDescription(TreeNode node, string family)
        {
            // Class-path and specialization-path nodes carry their own text; only the fixed branch
            // stars get generated text.
            if (node.ClassId.Length > 0 || node.Path.Length > 0) return node.Description;
            return StarDescription(node.Branch, node.Position, family);
        }
        /// <summary>
        /// The texts must match the mastery factors in Calculate. The fallback arm serves endurance
        /// and any path not named.
        /// </summary>
        public static string MasteryDescription(string path) => path switch
        {
            "carry" => "+10 carry weight.", "wood" => "+10% wood yield.", "ore" => "+10% ore yield.", "harvest" => "+10% crop, berry and mushroom yield.",
            "power" => "+2% class-appropriate outgoing damage.", "efficiency" => "+3% stamina/eitr regeneration and -2% attack stamina cost.",
            "vitality" => "+10 maximum health.", "armor" => "+1 armor.", "speed" => "+1% movement speed.", "capacity" => "+10 maximum eitr.",
            "arcane" => "+2% damage on player elemental/blood magic hits.", "channeling" => "+5% eitr regeneration.", "focus" => "2% lower eitr cost for native attacks and active skills.", _ => "+5 maximum stamina; Mage receives +4 maximum eitr instead."
        };
        /// <summary>
        /// Restates the odd/even rules of Calculate's first loop; any branch not matched falls to
        /// the Agility wording.
        /// </summary>
        public static string StarDescription(TreeBranch branch, int position, string family) => branch switch
        {
            TreeBranch.Life => position % 2 == 1 ? "+1 carry weight per rank." : "+0.5% gathering skill experience per rank.",
            TreeBranch.Attack => "+0.4% class-appropriate outgoing damage per rank.",
            TreeBranch.Intelligence => position % 2 == 1 ? "+0.5 maximum eitr per rank." : "+0.2% damage on player elemental/blood magic hits per rank.",
            TreeBranch.Defense => position % 2 == 1 ? $"+{(family == "Mage" || family == "Rogue" ? 1f : family == "Paladin" ? 2.5f : 2f)} maximum health per rank." : family == "Mage" ? "+1.5 maximum eitr per rank." : "+0.3 armor per rank.",
            _ => position % 2 == 0 ? "+0.2% movement speed per rank." : family == "Mage" ? "+0.75 maximum eitr per rank." : "+1 maximum stamina per rank."
        };
    }
}
