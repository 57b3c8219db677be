/*
 * Lists the eleven stat categories that a class path refers to.
 */
namespace AlreLio.Tree
{
    public enum ClassPathStat
    {
        Physical, Magic, Health, Stamina, Speed, Armor, Thorns, BlockCost, Eitr, Regen, Efficiency
    }
}
