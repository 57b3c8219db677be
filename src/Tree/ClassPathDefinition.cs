/*
 * Builds the identifiers, stats and layout values for one class path in a skill tree from its
 * class id, branch and awakening tier. Gate produces a NodeId string, and the "a"/"b" suffix that
 * AttackId gives is what Gate and Depth read to choose a step or a depth.
 */
using System; 
namespace AlreLio.Tree 
{
 public sealed class ClassPathDefinition
 {
  public readonly string ClassId;
  public readonly string Family, Branch;
  public readonly AlreLio.Skills.AwakeningTier Tier;
  public readonly ClassPathStat[] ColumnStats;
  public ClassPathDefinition(string id,string family,string branch,AlreLio.Skills.AwakeningTier tier,params ClassPathStat[] stats)
  {
   ClassId=id; Family=family; Branch=branch; Tier=tier; ColumnStats=stats;
  }
  /// <summary>
  /// Ids take the form "class.&lt;ClassId&gt;.&lt;lowercased column&gt;.&lt;step&gt;", so a given
  /// column and step always produce the same id.
  /// </summary>
  public string NodeId(TreeBranch column,int step){
   return "class."+ClassId+"."+column.ToString().ToLowerInvariant()+"."+step;
  }
  /// <summary>
  /// The first and second awakening tiers give an "a" id, or a "b" id when second is true (for
  /// example "attack.awake2b"); every other tier returns "attack.ultimate" whatever second is.
  /// </summary>
  public string AttackId(bool second){
   switch(Tier){
    case AlreLio.Skills.AwakeningTier.FirstAwake:return "attack.awake1"+(second?"b":"a");
    case AlreLio.Skills.AwakeningTier.SecondAwake:return "attack.awake2"+(second?"b":"a");
    default:return "attack.ultimate";
   }
  }
  public ClassPathStat StatAt(TreeBranch column,int step){
   // The warrior_protector branch does not read ColumnStats. In its Defense column, only step 2
   // gives BlockCost; every other step gives Thorns.
   if(Branch=="warrior_protector"){
    switch(column){
     case TreeBranch.Intelligence:return ClassPathStat.Efficiency;
     case TreeBranch.Agility:return ClassPathStat.Stamina;
     case TreeBranch.Defense:return step==2?ClassPathStat.BlockCost:ClassPathStat.Thorns;
     default:return ClassPathStat.Physical;
    }
   }
   // Indexes by the column's numeric value minus one, so a column whose value is 1 reads element
   // 0.
   return ColumnStats[(int)column-1];
  }
  public TreeBranch DisplayColumn(TreeBranch column){
   // For each group of class ids, one column trades places with Attack and all other columns pass
   // through, so applying this twice gives back the input.
   if(ClassId=="Elementalist"||ClassId=="Warlock"||ClassId=="Sorcerer"||ClassId=="Inquisitor"||ClassId=="Archmage"||ClassId=="Occultist"||ClassId=="HighSorcerer"||ClassId=="Justicar"||ClassId=="Arcanist"||ClassId=="AbyssLord"||ClassId=="AstralSage"||ClassId=="Arbiter"){
    switch(column){
     case TreeBranch.Intelligence:return TreeBranch.Attack;
     case TreeBranch.Attack:return TreeBranch.Intelligence;
     default:return column;
    }
   }
   if(ClassId=="Ranger"||ClassId=="Beastmaster"||ClassId=="Marksman"||ClassId=="Assassin"||ClassId=="Duelist"||ClassId=="Trickster"||ClassId=="Pathfinder"||ClassId=="BeastLord"||ClassId=="Sharpshooter"||ClassId=="Shadowblade"||ClassId=="Blademaster"||ClassId=="Phantom"||ClassId=="Windrunner"||ClassId=="PrimalKing"||ClassId=="Deadeye"||ClassId=="NightReaper"||ClassId=="SwordSaint"||ClassId=="VoidWalker"){
    switch(column){
     case TreeBranch.Agility:return TreeBranch.Attack;
     case TreeBranch.Attack:return TreeBranch.Agility;
     default:return column;
    }
   }
   if(ClassId=="Protector"||ClassId=="Templar"||ClassId=="ClericKnight"||ClassId=="Guardian"||ClassId=="Crusader"||ClassId=="Saint"||ClassId=="Aegis"||ClassId=="DivineKnight"||ClassId=="Seraph"){
    switch(column){
     case TreeBranch.Defense:return TreeBranch.Attack;
     case TreeBranch.Attack:return TreeBranch.Defense;
     default:return column;
    }
   }
   return column;
  }
  /// <summary>
  /// An id ending in "a" gates on Attack step 2 and any other id on step 3. For ClassId "Ranger",
  /// "attack.awake1a" gives "class.Ranger.attack.2".
  /// </summary>
  public string Gate(string attackId){
   return NodeId(AlreLio.Tree.TreeBranch.Attack,attackId.EndsWith("a")?2:3);
  }
  public float Depth(TreeNode node){
   if(node.Kind==AlreLio.Tree.TreeNodeKind.Active){
    // Active nodes sit at 460 on the mythic tier; on other tiers "a" ids sit at 260 and all other
    // ids at 480.
    return Tier==AlreLio.Skills.AwakeningTier.MythicAwake?460f:node.Id.EndsWith("a")?260f:480f;
   }
   // In the Attack column, positions 1 and 2 map to 70 and 155, and any later position maps to
   // 370. Other columns step by 150 from 100, so position 3 gives 400.
   return node.Branch==AlreLio.Tree.TreeBranch.Attack?(node.Position==1?70f:node.Position==2?155f:370f):100f+(node.Position-1)*150f;
  }
 }
}
