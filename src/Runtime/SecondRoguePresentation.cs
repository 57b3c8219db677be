/*
 * Drives short-lived motion on rogue visuals. SideStep slides the player's animated model sideways
 * and back. Present styles a spawned effect by key and usually attaches this component, whose
 * LateUpdate runs the orbit, fade or delayed flash and then removes only itself once its duration
 * passes.
 */
using System.Collections.Generic; using AlreLio.Combat; using UnityEngine; namespace AlreLio.Runtime {
 /// <summary>
 /// The duration defaults to 1.5 s, which every non-looping Present branch keeps; SideStep shortens
 /// it to 0.3 s.
 /// </summary>
 internal sealed class SecondRoguePresentation:MonoBehaviour{Transform _visual;Vector3 _origin,_side;float _started,_duration=1.5f;float _delay;bool _orbit,_fade,_flash;float _phase;public static void SideStep(Player player){
  if(player.GetComponent<SecondRoguePresentation>()!=null)return;Animator animator=player.GetComponentInChildren<Animator>();
  // Allows one slide per player at a time. The animator must be a child with a parent because the
  // slide moves its local position.
  if(animator==null||animator.transform==player.transform||animator.transform.parent==null)return;
  SecondRoguePresentation step=player.gameObject.AddComponent<SecondRoguePresentation>();
  step._visual=animator.transform;step._origin=step._visual.localPosition;
  // The player's right is converted into the parent's local space once, when the slide starts.
  step._side=step._visual.parent.InverseTransformVector(player.transform.right);step._duration=.3f;step._started=Time.time;
 }
 public static void Present(GameObject instance,string key,int index=0){
  // Smoke, poison and nightfall return before any component is added, so they get no timed
  // behavior.
  if(key=="shadowblade_smoke"||key=="shadowblade_poison"){AssassinVisualPresentation.Trail(instance);instance.transform.localScale*=2.5f;return;}
  if(key=="shadowblade_nightfall"){RogueVisualPresentation.Tint(instance,new Color(.12f,.015f,.2f,.9f),false);instance.transform.localScale*=.5f;return;}
  bool loop=key=="blademaster_wind"||key=="blademaster_swords";Color color=loop||key=="blademaster_flash"?new Color(.9f,.95f,1,.9f):
   (key=="phantom_mirage"?new Color(.55f,.15f,1,.35f):new Color(1,.15f,.8f,.85f));
  RogueVisualPresentation.Tint(instance,color,loop);SecondRoguePresentation present=instance.AddComponent<SecondRoguePresentation>();present._started=Time.time;
  if(loop){
   // Wind starts at phase 0 and swords at pi, so the two circle on opposite sides.
   present._orbit=true;present._phase=key=="blademaster_wind"?0:Mathf.PI;present._duration=2.4f;
   foreach(TrailRenderer trail in instance.GetComponentsInChildren<TrailRenderer>(true)){
    trail.gameObject.SetActive(true);trail.enabled=true;trail.emitting=true;trail.startColor=color;trail.endColor=color;
   }
   foreach(ParticleSystem particle in instance.GetComponentsInChildren<ParticleSystem>(true)){
    // Local simulation keeps emitted particles moving with the orbiting object.
    ParticleSystem.MainModule main=particle.main;main.simulationSpace=ParticleSystemSimulationSpace.Local;
   }
  }else if(key=="phantom_mirage"){present._fade=true;instance.transform.localScale=new Vector3(.5f,1.5f,.5f);}
  else if(key=="blademaster_flash"){
   // Each index waits 0.08 s longer and rolls 60 degrees further; index 2 waits 0.16 s at 120
   // degrees. The particles are stopped now and replayed once in LateUpdate after the delay.
   present._flash=true;present._delay=index*.08f;
   instance.transform.rotation*=Quaternion.Euler(0,0,index*60);
   foreach(ParticleSystem p in instance.GetComponentsInChildren<ParticleSystem>(true))p.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);
  }else if(key=="phantom_shards"){
   instance.transform.localScale*=2;
   foreach(ParticleSystem p in instance.GetComponentsInChildren<ParticleSystem>(true)){
    p.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);ParticleSystem.ShapeModule s=p.shape;s.enabled=true;s.shapeType=ParticleSystemShapeType.Circle;s.radius=2;
    p.transform.localRotation=Quaternion.Euler(90,0,0);ParticleSystem.MainModule m=p.main;m.startSpeed=15;m.startLifetime=.8f;
    m.loop=false;
    p.Play(true);
   }
  }
 }
 /// <summary>
 /// For the slide, the offset is side × sin(age/0.3 × pi) × 0.7, peaking at 0.7 after 0.15 s. The
 /// orbit runs at 15 radians per second on a 0.8 radius, 0.64 up. Mirage alpha falls linearly from
 /// 0.35 to 0 over 1.5 s.
 /// </summary>
 void LateUpdate(){float age=Time.time-_started;if(_visual!=null)_visual.localPosition=_origin+_side*(Mathf.Sin(Mathf.Clamp01(age/_duration)*Mathf.PI)*.7f);if(_orbit){float angle=age*15+_phase;transform.localPosition=new Vector3(Mathf.Cos(angle),.8f,Mathf.Sin(angle))*.8f;transform.localRotation=Quaternion.Euler(0,-angle*Mathf.Rad2Deg,0);}if(_fade){foreach(ParticleSystem p in GetComponentsInChildren<ParticleSystem>(true)){ParticleSystem.MainModule m=p.main;m.startColor=SkillVfxFamilyTint.ResolveColor(gameObject,new Color(.55f,.15f,1,.35f*Mathf.Clamp01(1-age/_duration)));}}if(_flash&&age>=_delay){foreach(ParticleSystem p in GetComponentsInChildren<ParticleSystem>(true))p.Play(true);_flash=false;}if(age>=_duration)Destroy(this);}
 void OnDisable(){if(_visual!=null)_visual.localPosition=_origin;}
}
}
