/*
 * Maps rank-two warrior skill ids to visual blueprints in the same shape as the rogue table.
 * Unknown ids return null and false.
 */
namespace AlreLio.Runtime;
/// <summary>
/// Layer keys here are the ones SecondWarriorPresentation.Present branches on.
/// "warrior_berserker.rank2.1" puts "warlord_trail" on both Weapon and LeftWeapon, and
/// "warrior_protector.rank2.1" lists three identical "guardian_phalanx" layers.
/// </summary>
internal static class SecondWarriorSkillVisuals { public static bool TryGet(string id,out BaseVisualBlueprint blueprint){ blueprint = id switch {
 "warrior_berserker.rank2.1"=>new BaseVisualBlueprint("attack_swords_secondary","Greatsword",0,false,new[]{new BaseVisualLayer("warlord_slash",BaseVisualAnchor.Body,2.4f),new BaseVisualLayer("warlord_trail",BaseVisualAnchor.Weapon,2.4f),new BaseVisualLayer("warlord_trail",BaseVisualAnchor.LeftWeapon,2.4f)}),
 "warrior_berserker.rank2.2"=>new BaseVisualBlueprint("attack_sledge","HammerSlam",0,false,new[]{new BaseVisualLayer("warlord_impact",BaseVisualAnchor.Impact,2f)}),
 "warrior_gladiator.rank2.1"=>new BaseVisualBlueprint("shield_down","ShieldCast",0,false,new[]{new BaseVisualLayer("champion_focus",BaseVisualAnchor.Body,2.5f)}),
 "warrior_gladiator.rank2.2"=>new BaseVisualBlueprint("attack_mace_secondary","MaceSmash",0,false,new[]{new BaseVisualLayer("champion_stone",BaseVisualAnchor.Center,2f),new BaseVisualLayer("champion_slam",BaseVisualAnchor.Center,2f)}),
 "warrior_protector.rank2.1"=>new BaseVisualBlueprint("shield_fortify","ShieldCast",0,false,new[]{new BaseVisualLayer("guardian_phalanx",BaseVisualAnchor.Body,3f),new BaseVisualLayer("guardian_phalanx",BaseVisualAnchor.Body,3f),new BaseVisualLayer("guardian_phalanx",BaseVisualAnchor.Body,3f)}),
 "warrior_protector.rank2.2"=>new BaseVisualBlueprint("inquire","Guardian",0,false,new[]{new BaseVisualLayer("guardian_runes",BaseVisualAnchor.Center,3f),new BaseVisualLayer("guardian_dome",BaseVisualAnchor.Center,3f)}),
 _=>null}; return blueprint!=null; } }
