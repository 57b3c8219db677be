/*
 * Maps tree nodes to canvas positions, with y growing negative downward. Branches are columns 350
 * apart, and each awakening tier adds a 220-high band below a 720 base. Tiered nodes sit in their
 * band, path nodes spread into lanes, and other nodes use fixed heights by kind and position.
 */
using AlreLio.Skills;
using AlreLio.Tree;
using UnityEngine;

namespace AlreLio.UI
{
    internal static class SkillTreeLayout
    {
        public const float ColumnSpacing = 350f;
        public const float BaseHeight = 720f;
        public const float TierHeight = 220f;

        /// <summary>
        /// Branch value 0 gives x = -700, and value 4 gives 700.
        /// </summary>
        public static float ColumnX(TreeBranch branch) { return ((int)branch - 2) * ColumnSpacing; }
        public static float Height(AwakeningTier tier) { return BaseHeight + (int)tier * TierHeight; }
        /// <summary>
        /// This equals the Height of the previous tier, so tier value 1 starts at 720.
        /// </summary>
        public static float TierTop(AwakeningTier tier) { return BaseHeight + ((int)tier - 1) * TierHeight; }

        public static Vector2 Position(TreeNode node, int pathIndex, int pathCount)
        {
            float x = ColumnX(node.Branch);
            if (node.MinimumTier > AwakeningTier.Base)
            {
                // Ids ending in a or b flank the column by 82. For example, tier value 1 gives y =
                // -818.
                float offset = node.Id.EndsWith("a") ? -82f : node.Id.EndsWith("b") ? 82f : 0f;
                return new Vector2(x + offset, -TierTop(node.MinimumTier) - 98f);
            }
            if (node.Path.Length > 0)
            {
                // With four paths the lanes sit at -108, -36, 36 and 108; otherwise they sit at
                // -66, 66 and onward in steps of 132.
                float lane = (pathCount == 4 ? -108f : -66f) + pathIndex * (pathCount == 4 ? 72f : 132f);
                if (node.Branch == TreeBranch.Life)
                    return new Vector2(x + lane, -(node.Position <= 5 ? 35f + (node.Position - 1) * 90f : 485f));
                float y = node.Position switch { 1 => 35f, 2 => 85f, 3 => 300f, 4 => 345f, 5 => 390f, _ => 450f };
                return new Vector2(x + lane, -y);
            }
            if (node.Kind == TreeNodeKind.Active) return new Vector2(x, node.Position == 2 ? -220f : -610f);
            if (node.Branch == TreeBranch.Life)
                return new Vector2(x + (node.Position == 4 ? -108f : -36f), -590f);
            return new Vector2(x, node.Position == 4 ? -140f : -520f);
        }
    }
}
