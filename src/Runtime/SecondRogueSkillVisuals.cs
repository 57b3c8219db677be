/*
 * Maps rank-two rogue skill ids to visual blueprints. Each recognised id builds a new
 * BaseVisualBlueprint with two name strings, a zero, false, and an array of BaseVisualLayer
 * entries, each a key, an anchor and a float. Any other id yields null and false.
 */
namespace AlreLio.Runtime;
/// <summary>
/// Ids match exactly and case-sensitively, and a null id falls to the discard arm. Repeated layers
/// stay as separate array entries, so "rogue_trickster.rank2.1" carries three "phantom_mirage"
/// layers on Center with 1.5f.
/// </summary>
internal static class SecondRogueSkillVisuals { public static bool TryGet(string id,out BaseVisualBlueprint blueprint){ blueprint = id switch {
 "rogue_assassin.rank2.1"=>new BaseVisualBlueprint("attack_knives","DaggerStab",0,false,new[]{new BaseVisualLayer("shadowblade_smoke",BaseVisualAnchor.Body,1.2f),new BaseVisualLayer("shadowblade_poison",BaseVisualAnchor.Body,1.2f)}),
 "rogue_assassin.rank2.2"=>new BaseVisualBlueprint("attack_knife_secondary","DaggerLeap",0,false,new[]{new BaseVisualLayer("shadowblade_nightfall",BaseVisualAnchor.Impact,1.2f)}),
 "rogue_duelist.rank2.1"=>new BaseVisualBlueprint("attack_swords_secondary","Greatsword",0,false,new[]{new BaseVisualLayer("blademaster_wind",BaseVisualAnchor.Body,2.4f),new BaseVisualLayer("blademaster_swords",BaseVisualAnchor.Body,2.4f)}),
 "rogue_duelist.rank2.2"=>new BaseVisualBlueprint("attack_swords","Greatsword",0,false,new[]{new BaseVisualLayer("blademaster_flash",BaseVisualAnchor.MeleeStrike,1),new BaseVisualLayer("blademaster_flash",BaseVisualAnchor.MeleeStrike,1),new BaseVisualLayer("blademaster_flash",BaseVisualAnchor.MeleeStrike,1)}),
 "rogue_trickster.rank2.1"=>new BaseVisualBlueprint("dodge","Dodge",0,false,new[]{new BaseVisualLayer("phantom_mirage",BaseVisualAnchor.Center,1.5f),new BaseVisualLayer("phantom_mirage",BaseVisualAnchor.Center,1.5f),new BaseVisualLayer("phantom_mirage",BaseVisualAnchor.Center,1.5f)}),
 "rogue_trickster.rank2.2"=>new BaseVisualBlueprint("staff_cast","StaffCast",0,false,new[]{new BaseVisualLayer("phantom_shards",BaseVisualAnchor.Center,1.5f)}),
 _=>null}; return blueprint!=null; } }
