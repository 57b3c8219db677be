/*
 * Declares the tree's five branches, three node kinds and four damage channels.
 */
namespace AlreLio.Tree
{
    public enum TreeBranch { Life, Attack, Defense, Agility, Intelligence }
    public enum TreeNodeKind { Star, Passive, Active }
    public enum TreeDamageChannel { Physical, Spirit, Elemental, Poison }
}
