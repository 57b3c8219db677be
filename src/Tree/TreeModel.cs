/*
 * Defines tree nodes, the per-player ledger of bought ranks, and the model that builds the node
 * graph and enforces purchases. The constructor's two flags choose the layout: legacy (schema 1),
 * legacy columns (schema 3) or current (schema 4). It wires each node's Parents so that owning any
 * one parent unlocks the node. CanBuy and Buy check a single purchase, Validate rechecks a whole
 * loaded ledger, and the Migrate methods validate older schemas against an older-layout model
 * before pruning or clearing ranks. No spent total is stored; spending is recomputed from Ranks
 * times Cost and compared with EarnedPoints.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlreLio.Skills;

namespace AlreLio.Tree
{
    /// <summary>
    /// Fixed node data apart from its routes. Parents holds the ids of which any one owned node
    /// unlocks this node, and Parent is the first of them, or empty for a root.
    /// </summary>
    public sealed class TreeNode
    {
        public string Id { get; } public string Title { get; } public string Description { get; }
        public TreeBranch Branch { get; } public TreeNodeKind Kind { get; }
        public int MaxRank { get; } public int Cost { get; }
        public string Parent { get; private set; }
        public System.Collections.Generic.IReadOnlyList<string> Parents { get; private set; }
        /// <summary>
        /// Appends routes without duplicates and leaves Parent unchanged.
        /// </summary>
        internal void AddRoutes(System.Collections.Generic.IEnumerable<string> routes) => Parents = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Distinct(System.Linq.Enumerable.Concat(Parents, routes)));
        /// <summary>
        /// Replaces all routes; called with no arguments it makes the node a root with no parents.
        /// </summary>
        internal void SetRoutes(System.Collections.Generic.IEnumerable<string> routes) { Parents = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Distinct(routes)); Parent = System.Linq.Enumerable.FirstOrDefault(Parents) ?? ""; }
        /// <summary>
        /// The cast selects the IEnumerable overload; without it, the string[] argument would bind
        /// to this params overload again and recurse forever.
        /// </summary>
        internal void AddRoutes(params string[] routes) => AddRoutes((System.Collections.Generic.IEnumerable<string>)routes);
        internal void SetRoutes(params string[] routes) => SetRoutes((System.Collections.Generic.IEnumerable<string>)routes);
        public int RequiredInvestment { get; } public int Position { get; }
        public string Path { get; }
        public int RequiredPathInvestment { get; }
        /// <summary>
        /// Visible admits the node only when the player's tier is at least this, and Calculate
        /// multiplies class-path ranks by its integer value.
        /// </summary>
        public AlreLio.Skills.AwakeningTier MinimumTier { get; }
        public float RequiredBranchProgress { get; }
        public string ClassId { get; } public ClassPathStat ClassStat { get; }
        public TreeNode(string id, string title, string description, TreeBranch branch, TreeNodeKind kind, int maxRank, int cost, string parent, int investment, int position, string path = "", int pathInvestment = 0, AlreLio.Skills.AwakeningTier minimumTier = AlreLio.Skills.AwakeningTier.Base, float requiredBranchProgress = 0f, string classId = "", ClassPathStat classStat = ClassPathStat.Physical)
        {
            // Parents starts as the single constructor parent, or empty when parent is the empty
            // string.
            Id = id; Title = title; Description = description; Branch = branch; Kind = kind; MaxRank = maxRank; Cost = cost; Parent = parent; RequiredInvestment = investment; Position = position; Path = path; RequiredPathInvestment = pathInvestment; MinimumTier = minimumTier; RequiredBranchProgress = requiredBranchProgress; ClassId = classId; ClassStat = classStat; Parents = parent.Length == 0 ? System.Array.Empty<string>() : new[] { parent };
        }
    }
    /// <summary>
    /// DataMember orders fix the serialized field order. Schema names the layout that Ranks belong
    /// to, as Validate and the Migrate methods check it.
    /// </summary>
    [System.Runtime.Serialization.DataContract]
    public sealed class TreeLedger
    {
        [System.Runtime.Serialization.DataMember(Order = 1)] public int Schema = 4;
        [System.Runtime.Serialization.DataMember(Order = 2)] public long PlayerId;
        [System.Runtime.Serialization.DataMember(Order = 3)] public int HighestLevel = 1;
        [System.Runtime.Serialization.DataMember(Order = 4)] public int EarnedPoints;
        [System.Runtime.Serialization.DataMember(Order = 5)] public string Class = "";
        /// <summary>
        /// Maps node id to owned rank. Absent ids mean rank 0, and Validate rejects stored ranks
        /// below 1.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Order = 6)] public System.Collections.Generic.Dictionary<string, int> Ranks = new();
        [System.Runtime.Serialization.DataMember(Order = 7)] public bool IsUltimateQuestCompleted;
        /// <summary>
        /// Ranks gets a new dictionary, so MigrateColumns can prune a copy without touching the
        /// original.
        /// </summary>
        public TreeLedger Copy() => new TreeLedger { Schema = Schema, PlayerId = PlayerId, HighestLevel = HighestLevel, EarnedPoints = EarnedPoints, Class = Class, Ranks = new(Ranks), IsUltimateQuestCompleted = IsUltimateQuestCompleted };
    }
}

namespace AlreLio.Tree
{
    public sealed class TreeModel
    {
        public readonly IReadOnlyList<TreeNode> Nodes;
        private readonly Dictionary<string, TreeNode> _nodes;
        /// <summary>
        /// _legacy selects the schema 1 layout and keeps the plain branch stars. _legacyColumns,
        /// also set by legacy, keeps the old active columns in Defense and Agility and skips
        /// AwakenedClassPaths.AddNodes.
        /// </summary>
        private readonly bool _legacy;
        private readonly bool _legacyColumns;
        public TreeModel(bool legacy = false, bool legacyColumns = false)
        {
            _legacy = legacy;
            _legacyColumns = legacy || legacyColumns;
            var nodes = new List<TreeNode>();
            // Branch skeleton: ten plain stars, each chained to the one before. Specialization
            // follows star4 and needs 10 branch points; Mastery follows star9 and needs 25.
            // Outside the legacy layout the plain stars are later deleted and the passives
            // rerouted.
            foreach (TreeBranch branch in Enum.GetValues(typeof(TreeBranch)))
            {
                string key = branch.ToString().ToLowerInvariant();
                for (int i = 1; i <= 10; i++)
                {
                    nodes.Add(new TreeNode(string.Format("{0}.star{1}", key, i), string.Format("{0} Star {1}", branch, i),
                        "Small class-appropriate stat increase per rank.", branch, TreeNodeKind.Star, 5, 1,
                        i == 1 ? "" : string.Format("{0}.star{1}", key, i - 1), 0, i));
                }
                nodes.Add(new TreeNode(key + ".passive1", branch + " Specialization", PassiveText(branch, false), branch,
                    TreeNodeKind.Passive, 1, 3, key + ".star4", 10, 4));
                nodes.Add(new TreeNode(key + ".passive2", branch + " Mastery", PassiveText(branch, true), branch,
                    TreeNodeKind.Passive, 1, 3, key + ".star9", 25, 9));
            }
            // Branch points needed for the base actives: 4 and 22 in the legacy layout, 12 and 36
            // otherwise. Outside legacy, the Attack actives also need 20% and 60% of base passive
            // branch spending.
            int baseRequirement = legacy ? 4 : 12;
            int upperRequirement = legacy ? 22 : 36;
            nodes.Add(new TreeNode("attack.active1", "Base Attack I", "Unlock the first distinct base attack at 20% Attack progression.",
                TreeBranch.Attack, TreeNodeKind.Active, 1, 4, "attack.star2", baseRequirement, 2, "", 0,
                AwakeningTier.Base, legacy ? 0f : 0.2f));
            nodes.Add(new TreeNode("attack.active3", "Base Attack II", "Unlock the second distinct base attack at 60% Attack progression.",
                TreeBranch.Attack, TreeNodeKind.Active, 1, 4, "attack.star8", upperRequirement, 8, "", 0,
                AwakeningTier.Base, legacy ? 0f : 0.6f));
            nodes.Add(new TreeNode("defense.active2", "Base Defense",
                "Unlock the class defensive skill for Blocking + Mouse 4.", TreeBranch.Defense,
                TreeNodeKind.Active, 1, 4, "defense.star2", baseRequirement, 2));
            // Blocking + Mouse 5 utility under Defense exists only in the legacy column layout.
            // The current layout places utility under Agility.
            if (_legacyColumns)
            {
                nodes.Add(new TreeNode("defense.active4", "Base Utility", "Unlock the class utility skill for Blocking + Mouse 5.",
                    TreeBranch.Defense, TreeNodeKind.Active, 1, 4, "defense.star8", upperRequirement, 8));
            }
            if (_legacyColumns)
            {
                nodes.Add(new TreeNode("agility.active2", "Base Defense", "Hunter/Rogue defensive skill for Blocking + Mouse 4.",
                    TreeBranch.Agility, TreeNodeKind.Active, 1, 4,
                    "agility.star2", baseRequirement, 2));
            }
            nodes.Add(new TreeNode("agility.active4", "Base Utility", "Unlock the class movement/utility skill for Blocking + Mouse 5.",
                TreeBranch.Agility, TreeNodeKind.Active, 1, 4, "agility.star8", upperRequirement, 8));
            // Awakened attacks chain from active3 to awake1a or awake1b, then to awake2a or
            // awake2b. The ultimate accepts either second awake attack as its parent.
            nodes.Add(new TreeNode("attack.awake1a", "First Awake Attack I", "Unlock the first class-branch attack at MMO level 20+.", TreeBranch.Attack, TreeNodeKind.Active, 1, 4, "attack.active3", 30, 11, "", 0, AwakeningTier.FirstAwake));
            nodes.Add(new TreeNode("attack.awake1b", "First Awake Attack II", "Unlock the second class-branch attack at MMO level 20+.", TreeBranch.Attack, TreeNodeKind.Active, 1, 4, "attack.active3", 30, 12, "", 0, AwakeningTier.FirstAwake));
            nodes.Add(new TreeNode("attack.awake2a", "Second Awake Attack I", "Unlock the first advanced class-branch attack at MMO level 60+.", TreeBranch.Attack, TreeNodeKind.Active, 1, 5, "attack.awake1a", 40, 13, "", 0, AwakeningTier.SecondAwake));
            nodes.Add(new TreeNode("attack.awake2b", "Second Awake Attack II", "Unlock the second advanced class-branch attack at MMO level 60+.", TreeBranch.Attack, TreeNodeKind.Active, 1, 5, "attack.awake1b", 40, 14, "", 0, AwakeningTier.SecondAwake));
            var ultimate = new TreeNode("attack.ultimate", "Mythic Ultimate", "Quest-gated permanent fifth-slot ultimate at MMO level 90+.", TreeBranch.Attack, TreeNodeKind.Active, 1, 8, "attack.awake2a", 50, 15, "", 0, AwakeningTier.MythicAwake);
            ultimate.AddRoutes("attack.awake2b");
            nodes.Add(ultimate);
            // Each call appends five path stars and a mastery; Add describes their wiring.
            Add(TreeBranch.Life, "carry", "Carry Weight", "+2 carry weight per rank.", ref nodes);
            Add(TreeBranch.Life, "wood", "Wood Yield", "+1% wood yield per rank.", ref nodes);
            Add(TreeBranch.Life, "ore", "Ore Yield", "+1% ore yield per rank.", ref nodes);
            Add(TreeBranch.Life, "harvest", "Harvest Yield", "+1% crop, berry and mushroom yield per rank.", ref nodes);
            Add(TreeBranch.Attack, "power", "Weapon Power", "+0.2% class-appropriate outgoing damage per rank.", ref nodes);
            Add(TreeBranch.Attack, "efficiency", "Combat Efficiency", "+0.2% stamina/eitr regeneration and -0.1% attack stamina cost per rank.", ref nodes);
            Add(TreeBranch.Defense, "vitality", "Vitality", "+1 maximum health per rank.", ref nodes);
            Add(TreeBranch.Defense, "armor", "Armor", "+0.1 armor per rank.", ref nodes);
            Add(TreeBranch.Agility, "speed", "Movement Speed", "+0.1% movement speed per rank.", ref nodes);
            Add(TreeBranch.Agility, "endurance", "Endurance", "+0.5 maximum stamina per rank; Mage receives +0.4 maximum eitr instead.", ref nodes);
            Add(TreeBranch.Intelligence, "capacity", "Eitr Capacity", "+1 maximum eitr per rank.", ref nodes);
            Add(TreeBranch.Intelligence, "arcane", "Arcane Power", "+0.2% damage on player elemental/blood magic hits per rank.", ref nodes);
            Add(TreeBranch.Intelligence, "channeling", "Eitr Regeneration", "+0.4% eitr regeneration per rank.", ref nodes);
            Add(TreeBranch.Intelligence, "focus", "Eitr Efficiency", "-0.2% eitr cost for native attacks and active skills per rank.", ref nodes);
            // Outside Life, a branch's Mastery can be reached from any of its path masteries, and
            // star10 from that Mastery. The rewiring below replaces this outside the legacy
            // layout.
            foreach (TreeBranch branch in Enum.GetValues(typeof(TreeBranch)))
            {
                if (branch == TreeBranch.Life) continue;
                string key = branch.ToString().ToLowerInvariant();
                nodes.First(n => n.Id == key + ".passive2").AddRoutes(nodes.Where(n => n.Branch == branch && n.Path.Length > 0 && n.Kind == TreeNodeKind.Passive).Select(n => n.Id));
                nodes.First(n => n.Id == key + ".star10").AddRoutes(key + ".passive2");
            }
            // Drops the plain branch stars and reattaches the remaining nodes to specialization
            // paths.
            if (!_legacy)
            {
                nodes.RemoveAll(n => n.Path.Length == 0 && n.Kind == TreeNodeKind.Star);
                foreach (TreeNode node in nodes)
                {
                    // In the current layout awakened nodes keep the chain built above; with legacy
                    // columns they are rerouted like any other node.
                    if (!_legacyColumns && node.MinimumTier > AwakeningTier.Base) continue;
                    // First path stars become roots, so a path can be started with no
                    // prerequisite; later path stars keep their chain.
                    if (node.Path.Length > 0) { if (node.Position == 1) node.SetRoutes(); continue; }
                    // Non-path nodes at position 8 or above hang off any of the branch's path
                    // masteries, and lower ones off any path's second star. Example:
                    // attack.active1 is reached from attack.power.star2 or
                    // attack.efficiency.star2, and attack.active3 from either Attack mastery. Life
                    // uses fixed ids instead.
                    var group = nodes.Where(n => n.Branch == node.Branch && n.Path.Length > 0);
                    bool advanced = node.Position >= 8;
                    if (node.Branch == TreeBranch.Life)
                        node.SetRoutes(advanced ? "life.wood.mastery" : "life.carry.star4");
                    else node.SetRoutes(group.Where(n => advanced ? n.Kind == TreeNodeKind.Passive : n.Position == 2).Select(n => n.Id));
                }
            }
            // Class-path nodes are appended after the rewiring, so that loop leaves their routes
            // as given.
            if (!_legacyColumns) AwakenedClassPaths.AddNodes(nodes);
            Nodes = nodes;
            // Ordinal id lookup; ToDictionary throws if two nodes share an id.
            _nodes = nodes.ToDictionary(n => n.Id, StringComparer.Ordinal);
        }

        private static string PassiveText(TreeBranch branch, bool mastery)
        {
            switch (branch)
            {
                case TreeBranch.Life: return mastery ? "+10% woodcutting/mining damage." : "+15% woodcutting/mining/fishing skill experience.";
                case TreeBranch.Attack: return mastery ? "5% lower stamina cost for normal attacks and active skills." : "+10% stamina/eitr regeneration.";
                case TreeBranch.Defense: return mastery ? "+10 maximum health." : "+8% health regeneration.";
                case TreeBranch.Intelligence: return mastery ? "5% lower eitr cost for native attacks and active skills." : "+10% eitr regeneration.";
                default: return mastery ? "15% lower fall damage." : "10% lower running stamina drain.";
            }
        }

        public int Rank(TreeLedger data, string id)
        {
            // Unbought or unknown ids give 0, which the cost and bonus sums rely on.
            int r; return data.Ranks.TryGetValue(id, out r) ? r : 0;
        }

        /// <summary>
        /// A class-path node is visible when ClassProgression.HasAncestor holds for the given
        /// family and the node's class. With legacy columns, Hunter and Rogue see only the Agility
        /// actives and other families only the Defense actives. Every other node is visible.
        /// </summary>
        public bool Visible(TreeNode node, string family)
        {
            if (node.ClassId.Length > 0) return ClassProgression.HasAncestor(family, node.ClassId);
            if (_legacyColumns && node.Kind == TreeNodeKind.Active &&
                (node.Branch == TreeBranch.Defense || node.Branch == TreeBranch.Agility))
                return family == "Hunter" || family == "Rogue"
                    ? node.Branch == TreeBranch.Agility : node.Branch == TreeBranch.Defense;
            return true;
        }
        public bool Visible(TreeNode node, string family, AwakeningTier tier)
        {
            // Also hides nodes whose tier is above the player's.
            return Visible(node, family) && node.MinimumTier <= tier;
        }
        public int Spent(TreeLedger data)
        {
            // Recomputed from ranks times cost on each call; ids unknown to this layout cost
            // nothing.
            return data.Ranks.Sum(p => { TreeNode n; return _nodes.TryGetValue(p.Key, out n) ? p.Value * n.Cost : 0; });
        }
        /// <summary>
        /// Clamped at zero, so an overspent ledger reports no points rather than a negative count.
        /// </summary>
        public int Available(TreeLedger data) { return Math.Max(0, data.EarnedPoints - Spent(data)); }
        public int BranchSpent(TreeLedger data, TreeBranch branch)
        {
            return data.Ranks.Sum(p => { TreeNode n; return _nodes.TryGetValue(p.Key, out n) && n.Branch == branch ? p.Value * n.Cost : 0; });
        }
        public int PathSpent(TreeLedger data, string path)
        {
            // Path requirements are met only through this sum; for example, a mastery needing 15
            // becomes buyable once 15 star ranks in its path are owned.
            return data.Ranks.Sum(p => { TreeNode n; return _nodes.TryGetValue(p.Key, out n) && n.Path == path ? p.Value * n.Cost : 0; });
        }

        public bool ObserveLevel(TreeLedger data, int level, int pointsPerLevel)
        {
            // Awards points only when the level rises above HighestLevel, for levels 1 to 999 and
            // 1 to 10 points per level, so repeated or lower reports add nothing. Example:
            // HighestLevel 5, level 8 and 2 points per level add 6.
            if (level < 1 || level > 999 || pointsPerLevel < 1 ||
                pointsPerLevel > 10 || level <= data.HighestLevel) return false;
            // checked makes an overflowing total throw instead of wrapping to a negative budget.
            checked { data.EarnedPoints += (level - data.HighestLevel) * pointsPerLevel; }
            data.HighestLevel = level;
            return true;
        }

        public bool SetClass(TreeLedger data, string @class)
        {
            if (data.Class == @class) return false;
            // A promotion keeps all ranks. Any other change clears them, and because EarnedPoints
            // is kept, every spent point becomes available again.
            bool promotion = ClassProgression.IsPromotion(data.Class, @class);
            data.Class = @class;
            if (!promotion) data.Ranks.Clear(); // cumulative budget remains in EarnedPoints
            return true;
        }

        public int BasePassiveBudget(TreeBranch branch)
        {
            // The largest base-tier, non-active spend a branch allows; for example, a five-rank
            // star costing 1 adds 5 and a one-rank passive costing 3 adds 3. CanBuy uses it as the
            // base for RequiredBranchProgress.
            return Nodes.Where(node => node.Branch == branch && node.MinimumTier == AwakeningTier.Base &&
                node.Kind != TreeNodeKind.Active).Sum(node => node.MaxRank * node.Cost);
        }

        public int BasePassiveSpent(TreeLedger data, TreeBranch branch)
        {
            return Nodes.Where(node => node.Branch == branch && node.MinimumTier == AwakeningTier.Base &&
                node.Kind != TreeNodeKind.Active).Sum(node => Rank(data, node.Id) * node.Cost);
        }

        public bool CanBuy(TreeLedger data, string id, string family, out string reason)
        {
            // Checks run in a fixed order, and the first failure sets reason. Class-path nodes are
            // checked against the ledger's class instead of the family argument.
            reason = ""; TreeNode n;
            if (!_nodes.TryGetValue(id, out n) || !Visible(n, n.ClassId.Length > 0 ? data.Class : family)) { reason = "Node unavailable for this class."; return false; }
            if (n.Id == "attack.ultimate" && !data.IsUltimateQuestCompleted) { reason = "Complete the Mythic Ultimate quest first."; return false; }
            if (Rank(data, id) >= n.MaxRank) { reason = "Maximum rank reached."; return false; }
            // A rank in any one parent is enough.
            if (n.Parents.Count > 0 && !n.Parents.Any(p => Rank(data, p) > 0)) { reason = n.Parents.Count > 1 ? "Learn any one connected previous node first." : "Learn the connected previous node first."; return false; }
            // The fraction is rounded to two places because the float widens to a double slightly
            // above its decimal value. With a budget of 50, an unrounded 0.2f would demand 11
            // points instead of 10. The product is rounded up, so a budget of 62 at 0.2 needs 13.
            if (n.RequiredBranchProgress > 0f && BasePassiveSpent(data, n.Branch) <
                (int)Math.Ceiling(BasePassiveBudget(n.Branch) * Math.Round(n.RequiredBranchProgress, 2)))
            { reason = $"Requires {n.RequiredBranchProgress:P0} base passive branch progression."; return false; }
            // Only points already spent count here, so this node's own cost cannot meet its own
            // requirement.
            if (BranchSpent(data, n.Branch) < n.RequiredInvestment) { reason = $"Invest {n.RequiredInvestment} points in {n.Branch} first."; return false; }
            if (PathSpent(data, n.Path) < n.RequiredPathInvestment) { reason = $"Invest {n.RequiredPathInvestment} points in this specialization path first."; return false; }
            if (Available(data) < n.Cost) { reason = "Not enough skill points."; return false; }
            return true;
        }
        public bool Buy(TreeLedger data, string id, string family, out string reason)
        {
            if (!CanBuy(data, id, family, out reason)) return false;
            // Adds exactly one rank per call; a failed check leaves the ledger untouched.
            data.Ranks[id] = Rank(data, id) + 1; return true;
        }
        public bool Validate(TreeLedger data, long playerId)
        {
            // The expected schema follows this model's layout: 1 for legacy, 3 for legacy columns,
            // 4 for current.
            if (data.Schema != (_legacy ? 1 : _legacyColumns ? 3 : 4) || data.PlayerId != playerId || data.HighestLevel < 1 || data.HighestLevel > 999 ||
                data.EarnedPoints < 0 || data.EarnedPoints > 100000 || data.Ranks == null || data.Class == null) return false;
            // Each node's requirement is measured after removing its own spending. Example: a rank
            // 1 entry costing 4 in a branch with 14 points spent counts as 10.
            foreach (var entry in data.Ranks)
            {
                TreeNode n;
                if (!_nodes.TryGetValue(entry.Key, out n) || entry.Value < 1 || entry.Value > n.MaxRank) return false;
                if (n.ClassId.Length > 0 && !ClassProgression.HasAncestor(data.Class, n.ClassId)) return false;
                if (n.Parents.Count > 0 && !n.Parents.Any(parent => Rank(data, parent) > 0)) return false;
                if (BranchSpent(data, n.Branch) - entry.Value * n.Cost < n.RequiredInvestment) return false;
                if (n.RequiredPathInvestment > 0 && PathSpent(data, n.Path) - entry.Value * n.Cost < n.RequiredPathInvestment) return false;
            }
            // Total spend is checked last, once every entry is known to be a node of this layout.
            return Spent(data) <= data.EarnedPoints;
        }

        /// <summary>
        /// Slots 1 and 2 map to the Attack actives. In the current layout slot 3 maps to
        /// defense.active2 and any other slot to agility.active4. With legacy columns, Hunter and
        /// Rogue use Agility and other families Defense, with slot 3 giving .active2 and other
        /// slots .active4.
        /// </summary>
        public string UnlockForSlot(string family, int slot)
        {
            if (slot == 2) return "attack.active3";
            if (slot == 1) return "attack.active1";
            string branch = _legacyColumns ? (family == "Hunter" || family == "Rogue" ? "agility" : "defense") :
                (slot == 3 ? "defense" : "agility");
            return branch + (slot == 3 ? ".active2" : ".active4");
        }

        public bool MigrateColumns(TreeLedger data, long playerId)
        {
            // Only schema 3 ledgers that pass a legacy-columns model are moved. The work happens
            // on a copy, so data changes only if the final Validate succeeds.
            if (data.Schema != 3 || !new TreeModel(false, true).Validate(data, playerId)) return false;
            var candidate = data.Copy();
            // These two ids exist only in the legacy column layout.
            candidate.Ranks.Remove("defense.active4");
            candidate.Ranks.Remove("agility.active2");
            candidate.Schema = 4;
            bool changed;
            // Removing a node can strip the parent or branch/path points another node relied on,
            // so passes repeat until one removes nothing. Example: dropping a path star orphans
            // the next star, which this pass or a later one removes.
            do
            {
                changed = false;
                foreach (var node in Nodes)
                {
                    int rank = Rank(candidate, node.Id);
                    if (rank == 0) continue;
                    bool branchValid = BranchSpent(candidate, node.Branch) - rank * node.Cost >= node.RequiredInvestment;
                    bool pathValid = node.RequiredPathInvestment <= 0 ||
                        PathSpent(candidate, node.Path) - rank * node.Cost >= node.RequiredPathInvestment;
                    bool parentValid = node.Parents.Count == 0 || node.Parents.Any(parent => Rank(candidate, parent) > 0);
                    if (branchValid && pathValid && parentValid) continue;
                    candidate.Ranks.Remove(node.Id);
                    changed = true;
                }
            } while (changed);
            if (!Validate(candidate, playerId)) return false;
            // Only Ranks and Schema come from the copy; player, level, points and class stay as
            // stored.
            data.Ranks = candidate.Ranks;
            data.Schema = candidate.Schema;
            return true;
        }

        public bool MigrateLegacy(TreeLedger data, long playerId)
        {
            // A schema 1 ledger is checked against a legacy model. All its ranks are then cleared,
            // so the kept EarnedPoints become fully available under schema 4.
            if (data.Schema != 1 || !new TreeModel(true).Validate(data, playerId)) return false;
            data.Ranks.Clear(); data.Schema = 4;
            return Validate(data, playerId);
        }

        public bool MigratePrevious(TreeLedger data, long playerId)
        {
            // The header is checked by hand because Validate accepts only this model's schema. Ids
            // and total spend are checked against the legacy-columns layout before the ranks are
            // cleared.
            if (data.Schema != 2 || data.PlayerId != playerId || data.HighestLevel < 1 || data.HighestLevel > 999 ||
                data.EarnedPoints < 0 || data.EarnedPoints > 100000 || data.Ranks == null || data.Class == null) return false;
            var previousNodes = new TreeModel(false, true)._nodes;
            foreach (var entry in data.Ranks)
            {
                TreeNode n;
                if (!previousNodes.TryGetValue(entry.Key, out n) || entry.Value < 1 || entry.Value > n.MaxRank) return false;
            }
            if (new TreeModel(false, true).Spent(data) > data.EarnedPoints) return false;
            data.Ranks.Clear(); data.Schema = 4;
            return Validate(data, playerId);
        }

        private static void Add(TreeBranch branch, string path, string title, string description, ref List<TreeNode> nodes)
        {
            // Builds one path: five stars of up to rank 5 at cost 1, the first hanging off the
            // branch's star2 and each later one off the previous star. A one-rank mastery costing
            // 3 follows star5 and needs 15 points in the path. Outside legacy, star2 is removed
            // and the first path star becomes a root.
            string key = branch.ToString().ToLowerInvariant();
            for (int i = 1; i <= 5; i++)
                nodes.Add(new TreeNode(string.Format("{0}.{1}.star{2}", key, path, i), title + " " + i.ToString(), description,
                    branch, TreeNodeKind.Star, 5, 1, i == 1 ? key + ".star2" : string.Format("{0}.{1}.star{2}", key, path, i - 1), 0, i, path));
            nodes.Add(new TreeNode(key + "." + path + ".mastery", title + " Mastery", TreeBonuses.MasteryDescription(path), branch,
                TreeNodeKind.Passive, 1, 3, key + "." + path + ".star5", 0, 6, path, 15));
        }
    }
}
