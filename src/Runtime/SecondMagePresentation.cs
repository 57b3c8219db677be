/*
 * Finds hostile characters under the crosshair and styles the second-rank mage effects.
 * SecondMageSkillVisuals maps skill ids to blueprints whose layer names are the keys Present
 * branches on. Present recolors every key and reshapes the rain and vortex emitters. For the beam
 * and vortex keys it also attaches this component, whose LateUpdate keeps the beam at the caster's
 * eye or spins the vortex.
 */
using AlreLio.Combat; using UnityEngine; namespace AlreLio.Runtime {
 /// <summary>
 /// The ray also hits terrain and building layers, so a wall blocks any character behind it. A hit
 /// counts only if a Character sits on the collider or one of its parents and
 /// BaseSkillCombat.Hostile approves it; nothing within 60 returns null.
 /// </summary>
 internal sealed class SecondMagePresentation:MonoBehaviour{Player _beamOwner;bool _vortex;public static Character CrosshairTarget(Player player,Vector3 eye,Quaternion aim){int mask=LayerMask.GetMask("character","character_net","character_ghost","character_noenv","terrain","static_solid","piece");if(!Physics.Raycast(eye,aim*Vector3.forward,out RaycastHit hit,60f,mask,QueryTriggerInteraction.Ignore))return null;Character target=hit.collider.GetComponentInParent<Character>();return BaseSkillCombat.Hostile(player,target)?target:null;}
 /// <summary>
 /// Meteor is orange, blizzard pale blue, and occultist_shadow near-black; every other key,
 /// including missile, malady, lines and singularity, is purple. Rain runs before Tint, so Tint
 /// replaces Rain's own color while keeping its emitter reshaping.
 /// </summary>
 public static void Present(GameObject instance,string key,Player player){bool rain=key=="archmage_meteor"||key=="archmage_blizzard";Color color=key=="archmage_meteor"?new Color(1,.25f,.04f,1):key=="archmage_blizzard"?new Color(.65f,.9f,1,.9f):(key=="occultist_shadow"?new Color(.005f,.005f,.01f,.9f):new Color(.55f,.04f,.85f,.9f));if(rain)RangerVisualPresentation.Rain(instance);RogueVisualPresentation.Tint(instance,color,rain||key=="archmage_beam"||key=="occultist_shadow"||key=="occultist_void");if(key=="archmage_beam"){instance.transform.localScale=Vector3.Scale(instance.transform.localScale,new Vector3(.4f,.4f,16f));instance.AddComponent<SecondMagePresentation>()._beamOwner=player;}
  // A negative start speed on a sphere shape of radius 2 sends particles inward toward the center
  // rather than outward.
  if(key=="occultist_shadow"||key=="occultist_void"){instance.transform.localScale*=key=="occultist_shadow"?2.5f:1.5f;foreach(ParticleSystem p in instance.GetComponentsInChildren<ParticleSystem>(true)){p.Stop(false,ParticleSystemStopBehavior.StopEmittingAndClear);ParticleSystem.MainModule m=p.main;m.startSpeed=-2;m.startLifetime=1.5f;ParticleSystem.ShapeModule s=p.shape;s.enabled=true;s.shapeType=ParticleSystemShapeType.Sphere;s.radius=2;p.Play(false);}instance.AddComponent<SecondMagePresentation>()._vortex=true;}
  if(key=="occultist_malady"||key=="highsorcerer_singularity"){instance.transform.localScale*=3;GladiatorRoarPresentation.Begin(instance);}
  if(key=="occultist_lines"){HunterBorderTrail.Prepare(instance,color);instance.transform.localScale*=2;GladiatorRoarPresentation.Begin(instance);} }
 /// <summary>
 /// Each frame the beam is moved to the owner's eye and turned to face the eye's forward. The
 /// vortex turns about world up at 140 degrees per second, scaled by deltaTime.
 /// </summary>
 void LateUpdate(){if(_beamOwner!=null){transform.position=_beamOwner.m_eye.position;transform.rotation=Quaternion.LookRotation(_beamOwner.m_eye.forward);}if(_vortex)transform.Rotate(Vector3.up,140*Time.deltaTime,Space.World);} }
 /// <summary>
 /// Sorcerer rank 2.1 lists the same missile layer six times. Meteor and blizzard share one
 /// blueprint as two crosshair-rain layers.
 /// </summary>
 internal static class SecondMageSkillVisuals{public static bool TryGet(string id,out BaseVisualBlueprint blueprint){switch(id){case "mage_elementalist.rank2.1":blueprint=new BaseVisualBlueprint("staff_cast","StaffCast",0,false,new BaseVisualLayer("archmage_meteor",BaseVisualAnchor.CrosshairRain,3),new BaseVisualLayer("archmage_blizzard",BaseVisualAnchor.CrosshairRain,3));break;case "mage_elementalist.rank2.2":blueprint=new BaseVisualBlueprint("staff_cast","StaffCast",0,false,new BaseVisualLayer("archmage_beam",BaseVisualAnchor.Eye,2.5f));break;case "mage_warlock.rank2.1":blueprint=new BaseVisualBlueprint("staff_summon","StaffCast",0,false,new BaseVisualLayer("occultist_shadow",BaseVisualAnchor.CrosshairGround,3),new BaseVisualLayer("occultist_void",BaseVisualAnchor.CrosshairGround,3));break;case "mage_warlock.rank2.2":blueprint=new BaseVisualBlueprint("staff_cast","StaffCast",0,false,new BaseVisualLayer("occultist_malady",BaseVisualAnchor.Center,2.5f),new BaseVisualLayer("occultist_lines",BaseVisualAnchor.Center,2.5f));break;case "mage_sorcerer.rank2.1":blueprint=new BaseVisualBlueprint("staff_cast","StaffCast",48,false,new BaseVisualLayer("highsorcerer_missile",BaseVisualAnchor.Eye,1.8f),new BaseVisualLayer("highsorcerer_missile",BaseVisualAnchor.Eye,1.8f),new BaseVisualLayer("highsorcerer_missile",BaseVisualAnchor.Eye,1.8f),new BaseVisualLayer("highsorcerer_missile",BaseVisualAnchor.Eye,1.8f),new BaseVisualLayer("highsorcerer_missile",BaseVisualAnchor.Eye,1.8f),new BaseVisualLayer("highsorcerer_missile",BaseVisualAnchor.Eye,1.8f));break;case "mage_sorcerer.rank2.2":blueprint=new BaseVisualBlueprint("staff_summon","StaffCast",0,false,new BaseVisualLayer("highsorcerer_singularity",BaseVisualAnchor.Center,2.5f));break;default:blueprint=null;return false;}return true;}}
}
