namespace AlreLio.Tree
{
    public sealed class TreeNode
    {
        public string Id { get; } public string Title { get; } public string Description { get; }
        public TreeBranch Branch { get; } public TreeNodeKind Kind { get; }
        public int MaxRank { get; } public int Cost { get; }
        public string Parent { get; private set; }
        public System.Collections.Generic.IReadOnlyList<string> Parents { get; private set; }
        /// <summary>
        /// Adds routes to the existing parents with duplicates removed, and leaves Parent
        /// unchanged.
        /// </summary>
        internal void AddRoutes(System.Collections.Generic.IEnumerable<string> routes) => Parents = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Distinct(System.Linq.Enumerable.Concat(Parents, routes)));
        /// <summary>
        /// Replaces every route. Parent becomes the first remaining route, or empty when none are
        /// left, so the order of routes decides which one is primary.
        /// </summary>
        internal void SetRoutes(System.Collections.Generic.IEnumerable<string> routes) { Parents = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Distinct(routes)); Parent = System.Linq.Enumerable.FirstOrDefault(Parents) ?? ""; }
        public int RequiredInvestment { get; } public int Position { get; }
        public string Path { get; }
        public int RequiredPathInvestment { get; }
        public AlreLio.Skills.AwakeningTier MinimumTier { get; }
        public float RequiredBranchProgress { get; }
        public string ClassId { get; } public ClassPathStat ClassStat { get; }
        public TreeNode(string id, string title, string description, TreeBranch branch, TreeNodeKind kind, int maxRank, int cost, string parent, int investment, int position, string path = "", int pathInvestment = 0, AlreLio.Skills.AwakeningTier minimumTier = AlreLio.Skills.AwakeningTier.Base, float requiredBranchProgress = 0f, string classId = "", ClassPathStat classStat = ClassPathStat.Physical)
        {
            // An empty parent gives an empty Parents list rather than one holding "", so root
            // nodes never depend on a blank id.
            Id = id; Title = title; Description = description; Branch = branch; Kind = kind; MaxRank = maxRank; Cost = cost; Parent = parent; RequiredInvestment = investment; Position = position; Path = path; RequiredPathInvestment = pathInvestment; MinimumTier = minimumTier; RequiredBranchProgress = requiredBranchProgress; ClassId = classId; ClassStat = classStat; Parents = parent.Length == 0 ? System.Array.Empty<string>() : new[] { parent };
        }
    }
    [System.Runtime.Serialization.DataContract]
    public sealed class TreeLedger
    {
        /// <summary>
        /// The DataMember orders set how fields appear when serialized; new fields should take
        /// higher orders so older saved data still maps onto the right fields.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Order = 1)] public int Schema = 4;
        [System.Runtime.Serialization.DataMember(Order = 2)] public long PlayerId;
        [System.Runtime.Serialization.DataMember(Order = 3)] public int HighestLevel = 1;
        [System.Runtime.Serialization.DataMember(Order = 4)] public int EarnedPoints;
        [System.Runtime.Serialization.DataMember(Order = 5)] public string Class = "";
        [System.Runtime.Serialization.DataMember(Order = 6)] public System.Collections.Generic.Dictionary<string, int> Ranks = new();
        [System.Runtime.Serialization.DataMember(Order = 7)] public bool IsUltimateQuestCompleted;
        /// <summary>
        /// Ranks is copied into a new dictionary, so changes made to the copy do not reach the
        /// original ledger.
        /// </summary>
        public TreeLedger Copy() => new TreeLedger { Schema = Schema, PlayerId = PlayerId, HighestLevel = HighestLevel, EarnedPoints = EarnedPoints, Class = Class, Ranks = new(Ranks), IsUltimateQuestCompleted = IsUltimateQuestCompleted };
    }
}
