/*
 * Adjusts a spawned warrior effect instance according to its layer key. Present tints the instance
 * through RogueVisualPresentation.Tint, then enlarges it, forces trails on, starts
 * GladiatorRoarPresentation, or positions shield pieces, depending on the key. "champion_focus"
 * takes a separate path through Focus, which attaches this component so that Update pulses
 * particle colours every frame.
 */
using UnityEngine;
namespace AlreLio.Runtime;
/// <summary>
/// Filled once in Focus, including inactive children, so particle systems added later are not
/// pulsed.
/// </summary>
internal sealed class SecondWarriorPresentation:MonoBehaviour{ private ParticleSystem[] _particles;
 public static void Focus(GameObject instance){ RogueVisualPresentation.Tint(instance,new Color(1,.65f,.05f,.8f),true); instance.AddComponent<SecondWarriorPresentation>()._particles=instance.GetComponentsInChildren<ParticleSystem>(true); }
 /// <summary>
 /// |sin| lies in [0,1], so pulse ranges from 0.6 to 1.0 and repeats about every 0.26 s. At a pulse
 /// of 1 the colour is (1, 0.65, 0.05, 0.8) before SkillVfxFamilyTint.ResolveColor applies.
 /// </summary>
 private void Update(){ float pulse=.6f+.4f*Mathf.Abs(Mathf.Sin(Time.time*12f)); foreach(var particle in _particles) if(particle!=null){ var main=particle.main; main.startColor=SkillVfxFamilyTint.ResolveColor(gameObject,new Color(pulse,pulse*.65f,.05f,.8f)); } }
 /// <summary>
 /// Warlord keys get opaque dark red, "guardian_phalanx" a pale colour at 0.25 alpha, and the rest
 /// orange at 0.7. The final Tint flag is true only for the slash and trail keys.
 /// </summary>
 public static void Present(GameObject instance,string key,int shieldIndex){ if(key=="champion_focus"){Focus(instance);return;} bool warlord=key.StartsWith("warlord_"); RogueVisualPresentation.Tint(instance,warlord?new Color(.65f,.005f,.025f,1):key=="guardian_phalanx"?new Color(.8f,.85f,.9f,.25f):new Color(1,.65f,.12f,.7f),key=="warlord_slash"||key=="warlord_trail");
  // Scaling multiplies the existing local scale. Trails are re-enabled even on inactive children
  // so they emit.
  if(key=="warlord_trail"||key=="warlord_slash") { instance.transform.localScale*=1.8f; foreach(var line in instance.GetComponentsInChildren<TrailRenderer>(true)){ line.gameObject.SetActive(true); line.enabled=true; line.emitting=true; } }
  if(key=="warlord_impact"){ instance.transform.localScale*=3f; GladiatorRoarPresentation.Begin(instance); }
  if(key=="champion_stone"||key=="champion_slam"||key=="guardian_runes"||key=="guardian_dome"){ instance.transform.localScale*=2f; GladiatorRoarPresentation.Begin(instance); }
  // This sets the scale outright instead of multiplying it. Shield indices 0, 1 and 2 give x of
  // -0.65, 0 and 0.65 and yaw of -20°, 0° and 20°.
  if(key=="guardian_phalanx"){instance.transform.localPosition=new Vector3((shieldIndex-1)*.65f,.8f,1.1f);instance.transform.localRotation=Quaternion.Euler(0,(shieldIndex-1)*20,0);instance.transform.localScale=new Vector3(.45f,1.1f,.2f);} } }
