/*
 * Turns skill cast events into vanilla animations and cosmetic effects that are shared between
 * players. Local Started, Cast and Impact events play the local animation and broadcast Windup,
 * Release or Impact messages through SkillPresentationNetwork. Received messages spawn effects in
 * one of three ways: per-skill blueprint layers (ExecuteBaseVisuals), impact layers
 * (SpawnRogueImpact), or generic timed recipes queued in _pending. Tick must run every frame,
 * because it replays repeating animation triggers, runs queued stages when they are due and
 * destroys expired effects. The _live (48) and _pending (24) lists are capped, and _castStarts
 * carries a player's windup position over to the matching release. Dispose unhooks every handler
 * and destroys all tracked effects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using AlreLio.Combat;
using AlreLio.Compatibility;
using AlreLio.Skills;
using UnityEngine;

namespace AlreLio.Runtime
{
    /// <summary>Cast presentation composed from cached vanilla effects and animations.</summary>
    internal sealed class SkillCastVfx : IDisposable
    {
        /// <summary>
        /// One timed layer of a generic recipe. Delay is in seconds after the message arrives.
        /// Forward and Up are offsets along the cast rotation, and Lifetime is the number of
        /// seconds before Tick destroys the effect. Attach parents the effect to the player, but
        /// only for non-projectile casts.
        /// </summary>
        private readonly struct Stage
        {
            public readonly string Effect; public readonly float Delay, Forward, Up, Lifetime; public readonly bool Attach;
            public Stage(string effect,float delay,float forward,float up,float lifetime,bool attach=false)
            {Effect=effect;Delay=delay;Forward=forward;Up=up;Lifetime=lifetime;Attach=attach;}
        }
        /// <summary>
        /// A recipe stage waiting in _pending until Time.time reaches ExecuteAt. Origin and
        /// Rotation come from the network message and are used only when Projectile is set. Speed
        /// and Family are copied when the stage is queued, so later config changes do not affect
        /// it.
        /// </summary>
        private readonly struct PendingStage
        {
            public readonly Player Player; public readonly Stage Stage; public readonly float ExecuteAt;
            public readonly Vector3 Origin; public readonly Quaternion Rotation; public readonly bool Projectile; public readonly float Speed;
            public readonly string Family;
            public PendingStage(Player player,Stage stage,float executeAt,Vector3 origin,Quaternion rotation,bool projectile,float speed,string family)
            {Player=player;Stage=stage;ExecuteAt=executeAt;Origin=origin;Rotation=rotation;Projectile=projectile;Speed=speed;Family=family;}
        }
        /// <summary>
        /// A spawned effect paired with its absolute destruction time. Tick and DestroyOldest test
        /// Instance against null so they never destroy an object twice.
        /// </summary>
        private readonly struct LiveEffect
        {
            public readonly VanillaAssetCache.SpawnedEffect Effect;
            public readonly float DestroyAt;
            public GameObject Instance{get{return Effect.Instance;}}
            public LiveEffect(VanillaAssetCache.SpawnedEffect effect,float destroyAt){Effect=effect;DestroyAt=destroyAt;}
        }

        /// <summary>
        /// When _pending is full, the oldest queued stage is dropped, whichever player it belongs
        /// to.
        /// </summary>
        private const int MaxPendingStages=24;
        /// <summary>
        /// When _live is full, the earliest added effect is destroyed before a new one is recorded.
        /// </summary>
        private const int MaxLiveEffects=48;
        /// <summary>
        /// Generic compositions for skills that have no blueprint, keyed by VisualKind. For Bolt,
        /// "channel" runs at once, attached 1 m above the player for 2 s, and "lightning_burst"
        /// follows 0.16 s later, 2.2 m ahead and 0.35 m up, for 3 s. An intensity below 0.5 keeps
        /// only the first stage of each recipe.
        /// </summary>
        private static readonly IReadOnlyDictionary<BaseSkillKind,Stage[]> Recipes=new Dictionary<BaseSkillKind,Stage[]>
        {
            [BaseSkillKind.Cleave]=new[]{new Stage("lightning_burst",0.08f,1.8f,.2f,3f),new Stage("fire_trail",.14f,1.2f,.9f,2f)},
            [BaseSkillKind.Shield]=new[]{new Stage("lightning_burst",0.08f,1.3f,.15f,3f),new Stage("ward",.12f,0,.9f,2.5f,true)},
            [BaseSkillKind.Bolt]=new[]{new Stage("channel",0,0,1f,2f,true),new Stage("lightning_burst",.16f,2.2f,.35f,3f)},
            [BaseSkillKind.Ward]=new[]{new Stage("channel",0,0,1f,2f,true),new Stage("ward",.12f,0,.85f,3f,true)},
            [BaseSkillKind.Shot]=new[]{new Stage("fire_trail",.04f,.8f,1.2f,2f),new Stage("fire_impact",.18f,2.6f,.3f,3f)},
            [BaseSkillKind.Trail]=new[]{new Stage("root_burst",.08f,-1.2f,0,4f),new Stage("fire_trail",.13f,-.6f,.4f,2f)},
            [BaseSkillKind.Smoke]=new[]{new Stage("smoke",.06f,.8f,.25f,4f),new Stage("poison_cloud",.14f,1.4f,.2f,5f)},
            [BaseSkillKind.Cut]=new[]{new Stage("fire_trail",.06f,1.1f,.85f,2f),new Stage("fire_impact",.13f,1.8f,.3f,3f)},
            [BaseSkillKind.Brace]=new[]{new Stage("ward",.06f,0,.9f,3f,true)},
            [BaseSkillKind.Steadfast]=new[]{new Stage("ward",.06f,0,.9f,3f,true),new Stage("channel",.1f,0,1f,2f,true)},
        };
        private readonly VanillaAssetCache _assets;
        private readonly SkillPresentationNetwork _network;
        private readonly CustomVfxRegistry _customVfx;
        private readonly ManualLogSource _log;
        private readonly ConfigEntry<bool> _effectsEnabled,_animationsEnabled;
        private readonly ConfigEntry<float> _intensity;
        /// <summary>
        /// Every skill passed to the constructor, by id. Each handler ignores ids not found here.
        /// </summary>
        private readonly Dictionary<string,ActiveSkill> _skillsById=new Dictionary<string,ActiveSkill>(StringComparer.Ordinal);
        private readonly Dictionary<string,ConfigEntry<VanillaAssetCache.Animation>> _animationOverrides=new Dictionary<string,ConfigEntry<VanillaAssetCache.Animation>>(StringComparer.Ordinal);
        /// <summary>
        /// Optional Animator trigger per skill. OnStarted reads it only for skills without a
        /// blueprint.
        /// </summary>
        private readonly Dictionary<string,ConfigEntry<string>> _explicitTriggers=new Dictionary<string,ConfigEntry<string>>(StringComparer.Ordinal);
        private readonly List<PendingStage> _pending=new List<PendingStage>(MaxPendingStages);
        private readonly List<LiveEffect> _live=new List<LiveEffect>(MaxLiveEffects);
        /// <summary>
        /// At most one entry per player (OnStarted removes the old one first). next and end are
        /// absolute Time.time values, and interval is the number of seconds between replays.
        /// </summary>
        private readonly List<(Player player,string trigger,float next,float end,float interval)> _repeatingTriggers=new List<(Player,string,float,float,float)>();
        private readonly Dictionary<string,VanillaAssetCache.Animation> _baseAnimations=new Dictionary<string,VanillaAssetCache.Animation>(StringComparer.Ordinal);
        /// <summary>
        /// Skills found here take the blueprint path in OnNetworkPresentation instead of the recipe
        /// path.
        /// </summary>
        private readonly Dictionary<string,BaseVisualBlueprint> _baseBlueprints=new Dictionary<string,BaseVisualBlueprint>(StringComparer.Ordinal);
        /// <summary>
        /// Position recorded at windup for each player and skill pair. It is read and removed when
        /// the non-windup message for the same pair arrives.
        /// </summary>
        private readonly Dictionary<(Player,string),Vector3> _castStarts=new Dictionary<(Player,string),Vector3>();
        /// <summary>
        /// Configured projectile speed per skill, shared by recipe stages, launched layers and
        /// missile presenters.
        /// </summary>
        private readonly Dictionary<string,ConfigEntry<float>> _speeds=new Dictionary<string,ConfigEntry<float>>(StringComparer.Ordinal);

        /// <summary>
        /// Binds the global visual toggles, then for each skill finds a blueprint and binds its
        /// per-skill speed, animation profile and trigger settings. The event hooks are added last,
        /// so Dispose must run to remove them.
        /// </summary>
        public SkillCastVfx(ConfigFile config,IReadOnlyList<ActiveSkill> skills,VanillaAssetCache assets,
                            SkillPresentationNetwork network,CustomVfxRegistry customVfx,ManualLogSource log)
        {
            _assets=assets; _network=network; _customVfx=customVfx; _log=log;
            _effectsEnabled=config.Bind("Visuals","CastEffects",true,"Compose cached vanilla Valheim effects when an active skill commits successfully.");
            _animationsEnabled=config.Bind("Visuals","VanillaAnimations",true,"Play animation triggers harvested from installed vanilla weapon attacks.");
            _intensity=config.Bind("Visuals","CastEffectIntensity",1f,new ConfigDescription("Composition density. Values below 0.5 omit each recipe's secondary layer.",new AcceptableValueRange<float>(0f,1f)));
            foreach(var s in skills)
            {
                _skillsById[s.Id]=s;
                BaseVisualBlueprint blueprint=null;
                if(s is BaseClassSkill skill && BaseClassVisualBlueprints.TryGet(skill.Family,skill.Slot,out blueprint))_baseBlueprints[s.Id]=blueprint;
                else if(s.Tier==AwakeningTier.FirstAwake && s.Definition.Branch=="warrior_berserker"&&BerserkerSkillVisuals.TryGet(s.Id,out blueprint))_baseBlueprints[s.Id]=blueprint;
                else if(s.Tier==AwakeningTier.FirstAwake && s.Definition.Branch=="warrior_gladiator"&&GladiatorSkillVisuals.TryGet(s.Id,out blueprint))_baseBlueprints[s.Id]=blueprint;
                else if(s.Tier==AwakeningTier.FirstAwake && s.Definition.Branch=="warrior_protector"&&ProtectorSkillVisuals.TryGet(s.Id,out blueprint))_baseBlueprints[s.Id]=blueprint;
                else if(s.Tier==AwakeningTier.FirstAwake && s.Definition.Branch=="mage_elementalist"&&ElementalistSkillVisuals.TryGet(s.Id,out blueprint))_baseBlueprints[s.Id]=blueprint;
                else if(s.Tier==AwakeningTier.FirstAwake && s.Definition.Branch=="mage_warlock"&&WarlockSkillVisuals.TryGet(s.Id,out blueprint))_baseBlueprints[s.Id]=blueprint;
                else if(s.Tier==AwakeningTier.FirstAwake && s.Definition.Branch=="mage_sorcerer"&&SorcererSkillVisuals.TryGet(s.Id,out blueprint))_baseBlueprints[s.Id]=blueprint;
                else if(s.Tier==AwakeningTier.FirstAwake && s.Definition.Branch=="hunter_ranger"&&RangerSkillVisuals.TryGet(s.Id,out blueprint))_baseBlueprints[s.Id]=blueprint;
                else if(s.Tier==AwakeningTier.FirstAwake && s.Definition.Branch=="hunter_beastmaster"&&BeastmasterSkillVisuals.TryGet(s.Id,out blueprint))_baseBlueprints[s.Id]=blueprint;
                else if(s.Tier==AwakeningTier.FirstAwake && s.Definition.Branch=="hunter_marksman"&&MarksmanSkillVisuals.TryGet(s.Id,out blueprint))_baseBlueprints[s.Id]=blueprint;
                else if(s.Tier==AwakeningTier.FirstAwake && s.Definition.Branch=="rogue_assassin"&&AssassinSkillVisuals.TryGet(s.Id,out blueprint))_baseBlueprints[s.Id]=blueprint;
                else if(s.Tier==AwakeningTier.FirstAwake && s.Definition.Branch=="rogue_duelist"&&DuelistSkillVisuals.TryGet(s.Id,out blueprint))_baseBlueprints[s.Id]=blueprint;
                else if(s.Tier==AwakeningTier.FirstAwake && s.Definition.Branch=="rogue_trickster"&&TricksterSkillVisuals.TryGet(s.Id,out blueprint))_baseBlueprints[s.Id]=blueprint;
                else if(s.Tier==AwakeningTier.FirstAwake && s.Definition.Branch=="paladin_templar"&&TemplarSkillVisuals.TryGet(s.Id,out blueprint))_baseBlueprints[s.Id]=blueprint;
                else if(s.Tier==AwakeningTier.FirstAwake && s.Definition.Branch=="paladin_inquisitor"&&InquisitorSkillVisuals.TryGet(s.Id,out blueprint))_baseBlueprints[s.Id]=blueprint;
                else if(s.Tier==AwakeningTier.FirstAwake && s.Definition.Branch=="paladin_clericknight"&&ClericKnightSkillVisuals.TryGet(s.Id,out blueprint))_baseBlueprints[s.Id]=blueprint;
                else if(s.Tier==AwakeningTier.SecondAwake && s.Family=="Warrior"&&SecondWarriorSkillVisuals.TryGet(s.Id,out blueprint))_baseBlueprints[s.Id]=blueprint;
                else if(s.Tier==AwakeningTier.SecondAwake && s.Family=="Mage"&&SecondMageSkillVisuals.TryGet(s.Id,out blueprint))_baseBlueprints[s.Id]=blueprint;
                else if(s.Tier==AwakeningTier.SecondAwake && s.Family=="Hunter"&&SecondHunterSkillVisuals.TryGet(s.Id,out blueprint))_baseBlueprints[s.Id]=blueprint;
                else if(s.Tier==AwakeningTier.SecondAwake && s.Family=="Rogue"&&SecondRogueSkillVisuals.TryGet(s.Id,out blueprint))_baseBlueprints[s.Id]=blueprint;
                else if(s.Tier==AwakeningTier.SecondAwake && s.Family=="Paladin"&&SecondPaladinSkillVisuals.TryGet(s.Id,out blueprint))_baseBlueprints[s.Id]=blueprint;
                else if(s.Tier==AwakeningTier.MythicAwake && s.Family=="Warrior"&&MythicWarriorSkillVisuals.TryGet(s.Id,out blueprint))_baseBlueprints[s.Id]=blueprint;
                else if(s.Tier==AwakeningTier.MythicAwake && s.Family=="Mage"&&MythicMageSkillVisuals.TryGet(s.Id,out blueprint))_baseBlueprints[s.Id]=blueprint;
                else if(s.Tier==AwakeningTier.MythicAwake && s.Family=="Hunter"&&MythicHunterSkillVisuals.TryGet(s.Id,out blueprint))_baseBlueprints[s.Id]=blueprint;
                else if(s.Tier==AwakeningTier.MythicAwake && s.Family=="Rogue"&&MythicRogueSkillVisuals.TryGet(s.Id,out blueprint))_baseBlueprints[s.Id]=blueprint;
                else if(s.Tier==AwakeningTier.MythicAwake && s.Family=="Paladin"&&MythicPaladinSkillVisuals.TryGet(s.Id,out blueprint))_baseBlueprints[s.Id]=blueprint;
                // The default animation comes from SkillVisualRules when there is no blueprint,
                // and otherwise from the blueprint's NativeProfile parsed as an enum name. An
                // unknown name throws from Enum.Parse and aborts construction.
                var defaultAnimation=blueprint==null?AnimationFor(s):(VanillaAssetCache.Animation)Enum.Parse(typeof(VanillaAssetCache.Animation),blueprint.NativeProfile);if(blueprint!=null)_baseAnimations[s.Id]=defaultAnimation;
                // Blueprint skills are bound under a different section than the others. The
                // default is the blueprint's ProjectileSpeed when it is positive, otherwise 30,
                // and it is limited to the range 1 to 100.
                _speeds[s.Id]=config.Bind(blueprint==null?"Skill "+s.Id:"Base Skill Visuals "+s.Id,"VisualProjectileSpeed",blueprint!=null&&blueprint.ProjectileSpeed>0?blueprint.ProjectileSpeed:30f,new ConfigDescription("Forward speed of replicated projectile cosmetics (metres/second).",new AcceptableValueRange<float>(1f,100f)));
                // Every known skill gets an entry here, so the TryGetValue in OnStarted always
                // succeeds for skills that pass its id check.
                _animationOverrides[s.Id]=config.Bind("Skill Animation Profiles v2",s.Id,defaultAnimation,"Vanilla attack profile used by "+s.Id+".");
                // An empty or whitespace value makes OnStarted fall back to the configured
                // animation profile.
                _explicitTriggers[s.Id]=config.Bind("Skill Animation Triggers",s.Id,string.Empty,"Optional explicit installed Animator trigger such as attack_greatsword. Empty uses the registry-derived profile.");
            }
            SkillCastEvents.Started+=OnStarted;
            SkillCastEvents.Cast+=OnCast;
            SkillCastEvents.Impact+=OnImpact;
            _network.Received+=OnNetworkPresentation;
        }

        /// <summary>
        /// Runs only for the local player and known skills. It plays the local animation first,
        /// then always broadcasts Windup, even when animations are disabled or playback threw,
        /// because the try block encloses only the animation.
        /// </summary>
        private void OnStarted(string skillId,Player player,ClassState state)
        {
            if(player==null||player!=Player.m_localPlayer||!_skillsById.ContainsKey(skillId))return;
            if(_animationsEnabled.Value&&_animationOverrides.TryGetValue(skillId,out var animation))
            {
                try
                {
                    BaseVisualBlueprint blueprint;
                    bool played;
                    if(_baseBlueprints.TryGetValue(skillId,out blueprint))
                    {
                        // The local copy of the trigger can be replaced below, and the
                        // repeating-trigger entry then replays the replacement.
                        var trigger=blueprint.Trigger;
                        // The checks short-circuit in order. A shoulder_charge blueprint, or a
                        // Mage teleport, counts as played without any trigger. A Run profile tries
                        // PlayRun, and crouch blueprints try PlayCrouch (4 for Hunter, 1
                        // otherwise). rogue_duelist.1 tries "shield_down" before its own trigger,
                        // and every other skill tries the blueprint trigger.
                        played=(blueprint.Trigger=="shoulder_charge"||(blueprint.Trigger=="teleport"&&_skillsById[skillId].Family=="Mage")||(blueprint.NativeProfile=="Run"&&_assets.PlayRun(player,.6f))||(blueprint.Crouch&&_assets.PlayCrouch(player,_skillsById[skillId].Family=="Hunter"?4f:1f))||(skillId=="rogue_duelist.1"?_assets.PlayTrigger(player,"shield_down")||_assets.PlayTrigger(player,blueprint.Trigger):_assets.PlayTrigger(player,blueprint.Trigger)));
                        // If nothing played, warrior_berserker.1 retries with "attack_knives".
                        // After that, only families other than Warrior and Hunter fall back to the
                        // configured profile animation, except Rogue knife blueprints, Paladin
                        // mace-secondary blueprints and Mage staff_cast blueprints.
                        if(!played&&skillId=="warrior_berserker.1"){trigger="attack_knives";played=_assets.PlayTrigger(player,trigger);}if(!played&&_skillsById[skillId].Family!="Warrior"
                            &&_skillsById[skillId].Family!="Hunter"
                            &&!(_skillsById[skillId].Family=="Rogue"&&blueprint.Trigger=="attack_knives")
                            &&!(_skillsById[skillId].Family=="Paladin"&&blueprint.Trigger=="attack_mace_secondary")
                            &&(_skillsById[skillId].Family!="Mage"||blueprint.Trigger!="staff_cast"))played=_assets.PlayAnimation(player,animation.Value);
                        // Repeating replays are set up only after something actually played, for
                        // sword-secondary blueprints, channel skills and the listed skill ids.
                        if(played&&(blueprint.Trigger=="attack_swords_secondary"||skillId=="warrior_berserker.1"||skillId=="mage_warlock.1"||skillId=="mage_sorcerer.1"||skillId=="hunter_ranger.2"||skillId=="rogue_duelist.2"||skillId=="paladin_inquisitor.1"||SecondMageSkillRules.IsChannel(skillId)||skillId== "mage_elementalist.rank3.4"||skillId=="paladin_clericknight.rank2.1"||skillId=="hunter_beastmaster.rank2.2"))
                        {
                            // A new spin replaces any spin already running for this player.
                            _repeatingTriggers.RemoveAll(spin=>spin.player==player);
                            var berserker=skillId=="warrior_berserker.1";var rapidSpin=skillId=="warrior_berserker.rank2.1"||skillId=="hunter_beastmaster.rank2.2"||skillId=="rogue_duelist.rank2.1";
                            // Worked example for warrior_berserker.1: it is not a rapid spin or a
                            // channel, so interval is 0.45, the first replay is at +0.45 s and the
                            // end is at +1.35 s. Tick therefore replays near +0.45 and +0.9, then
                            // drops the entry. Rapid spins repeat every 0.3 s for 2.4 s, and
                            // mage_elementalist.rank3.4 lasts 6 s.
                            var channel=SecondMageSkillRules.IsChannel(skillId)||skillId=="mage_elementalist.rank3.4"||skillId=="paladin_clericknight.rank2.1";float interval=skillId=="mage_sorcerer.rank2.1"?.16f:rapidSpin?.3f:trigger=="attack_swords_secondary"?.6f:.45f,first=channel?interval:rapidSpin?.3f:berserker?.45f:.6f;_repeatingTriggers.Add((player,trigger,Time.time+first,Time.time+(skillId=="mage_elementalist.rank3.4"?6f:rapidSpin||channel?2.4f:berserker?1.35f:1.2f),interval));
                        }
                    }
                    else
                    {
                        // Without a blueprint, a non-blank configured trigger takes priority over
                        // the profile animation.
                        ConfigEntry<string> explicitTrigger;played=_explicitTriggers.TryGetValue(skillId,out explicitTrigger)&&!string.IsNullOrWhiteSpace(explicitTrigger.Value)?_assets.PlayTrigger(player,explicitTrigger.Value):_assets.PlayAnimation(player,animation.Value);
                    }
                    // A skill that plays nothing is only logged at debug level. The broadcast
                    // below still happens.
                    if(!played)_log.LogDebug(string.Format("No cached vanilla animation was available for {0}/{1}.",skillId,animation.Value));
                }catch(Exception error){_log.LogWarning("Vanilla animation failed for "+skillId+": "+error.Message);}
            }
            _network.Broadcast(player,SkillPresentationPhase.Windup,skillId,null);
        }

        /// <summary>
        /// Release is broadcast only for the local player's known skills. All visuals for this
        /// phase are produced where the message is received.
        /// </summary>
        private void OnCast(string skillId,Player player,ClassState state)
        {
            if(player==null||player!=Player.m_localPlayer||!_skillsById.ContainsKey(skillId))return;
            _network.Broadcast(player,SkillPresentationPhase.Release,skillId,null);
        }

        /// <summary>
        /// Dispatches a received presentation by phase and by skill type: Impact goes to impact
        /// layers, blueprint skills go to ExecuteBaseVisuals, Windup without a blueprint goes to
        /// the custom registry, and anything else goes to the generic recipe.
        /// </summary>
        private void OnNetworkPresentation(SkillPresentationMessage message)
        {
            ActiveSkill skill; if(!_skillsById.TryGetValue(message.SkillId,out skill))return;
            BaseVisualBlueprint blueprint;
            if(message.Phase==SkillPresentationPhase.Impact)
            {
                // Concatenation gives "rogue_assassin", which prefixes several of the ids below.
                const string rogueImpactPath="rogue_"+"assassin";
                // This id list must match the one in OnImpact, which decides what is broadcast as
                // Impact. ExecuteBaseVisuals skips the Impact layers of these skills so they spawn
                // only here. Impact messages always return here, whether or not anything spawned.
                if(((skill is BaseClassSkill&&skill.Family=="Rogue"&&skill.Slot<=2)||skill.Id==rogueImpactPath+".2"||skill.Id=="warrior_berserker.rank2.2"||skill.Id=="hunter_ranger.rank2.1"||skill.Id==rogueImpactPath+".rank2.2"||skill.Id=="paladin_inquisitor.rank2.1"||skill.Id=="warrior_berserker.rank3.4"||skill.Id=="hunter_ranger.rank3.4"||skill.Id=="hunter_marksman.rank3.4"||skill.Id==rogueImpactPath+".rank3.4"||skill.Id=="rogue_duelist.rank3.4"||skill.Id=="paladin_inquisitor.rank3.4")&&_effectsEnabled.Value&&_intensity.Value>0&&_baseBlueprints.TryGetValue(message.SkillId,out blueprint))SpawnRogueImpact(message,blueprint);return;
            }
            // Blueprint skills are handled entirely by ExecuteBaseVisuals for both Windup and
            // Release.
            if(_baseBlueprints.TryGetValue(message.SkillId,out blueprint)){ExecuteBaseVisuals(message,blueprint);return;}
            if(message.Phase==SkillPresentationPhase.Windup)
            {
                // A skill without a blueprint shows only the custom right-hand effect at windup.
                // Its recipe waits for Release.
                if(_effectsEnabled.Value)_customVfx.SpawnForSkill(message.SkillId,message.Player,SkillVfxAnchor.RightHand,message.Position,message.Rotation,2f,30f,skill.Family);
                return;
            }
            // Skills whose kind has no recipe, or casts made while effects are off or intensity is
            // 0, produce nothing on release, not even the custom effect on the next line.
            var kind=VisualKind(skill);if(!_effectsEnabled.Value||_intensity.Value<=0||!Recipes.TryGetValue(kind,out var stages))return;
            // Defense skills always use the right hand. Other projectiles launch from the eye
            // anchor.
            bool projectile=IsProjectile(skill);var customAnchor=skill.Role==SkillRole.Defense?SkillVfxAnchor.RightHand:projectile?SkillVfxAnchor.EyeLaunch:SkillVfxAnchor.RightHand;_customVfx.SpawnForSkill(message.SkillId,message.Player,customAnchor,message.Position,message.Rotation,5f,_speeds[skill.Id].Value,skill.Family);
            // For example, at intensity 0.4 a Cleave cast queues only lightning_burst and drops
            // fire_trail.
            int count=_intensity.Value<.5f?Math.Min(1,stages.Length):stages.Length;
            float now=Time.time;
            for(int i=0;i<count;i++)
            {
                if(_pending.Count>=MaxPendingStages)_pending.RemoveAt(0);
                // Each stage is due its Delay seconds after arrival. Tick executes it on the first
                // frame at or after that time.
                _pending.Add(new PendingStage(message.Player,stages[i],now+stages[i].Delay,message.Position,message.Rotation,projectile,_speeds[skill.Id].Value,skill.Family));
            }
        }

        /// <summary>
        /// Runs the blueprint for one Windup or Release message. It starts per-skill presentations,
        /// tracks the cast start position, then places, creates and styles each eligible layer.
        /// Unlike the recipe path, any intensity above 0 spawns every layer.
        /// </summary>
        private void ExecuteBaseVisuals(SkillPresentationMessage message,BaseVisualBlueprint blueprint)
        {
            // casting is true only for Windup. Impact never reaches this method, so every other
            // phase is treated as the release.
            var player=message.Player;if(player==null)return;var castKey=(player,message.SkillId);var casting=message.Phase==SkillPresentationPhase.Windup;
            const string rogueImpactPath="rogue_"+"assassin";
            var rogueFamily=_skillsById[message.SkillId].Family=="Rogue";
            // The one-shot presentations in this block and below depend only on the animation
            // toggle, so they still run when effects are disabled.
            if(casting&&(message.SkillId==rogueImpactPath+".rank3.4"||message.SkillId=="rogue_duelist.rank3.4")&&_animationsEnabled.Value)
                MythicRoguePresentation.Begin(player,message.SkillId);
            if(casting&&rogueFamily&&(blueprint.Trigger=="attack_knife_secondary")&&_animationsEnabled.Value)
                RogueVisualPresentation.BeginLeap(player);
            if(casting&&(message.SkillId==rogueImpactPath+".rank2.1"||message.SkillId=="rogue_duelist.rank2.2")&&_animationsEnabled.Value)
            {
                AssassinVisualPresentation.Strike(player);
                DuelistFlurryPresentation.Begin(player);
            }
            if(casting&&(message.SkillId=="rogue_trickster.rank2.1")&&_animationsEnabled.Value)
                SecondRoguePresentation.SideStep(player);
            if(casting&&message.SkillId=="rogue_assassin.1"&&_animationsEnabled.Value)
                AssassinVisualPresentation.Strike(player);
            if(_animationsEnabled.Value)
            {
                if(casting&&message.SkillId=="rogue_duelist.2")DuelistFlurryPresentation.Begin(player);
                if(!casting&&message.SkillId=="rogue_duelist.1")_assets.PlayTrigger(player,"attack_swords");
            }
            if(casting&&message.SkillId=="warrior_berserker.rank3.4"&&_animationsEnabled.Value)
                RogueVisualPresentation.BeginLeap(player);
            if(casting&&message.SkillId=="warrior_berserker.rank2.2"&&_animationsEnabled.Value)
                RogueVisualPresentation.BeginLeap(player);
            if(!casting&&message.SkillId=="hunter_ranger.rank2.1"&&_animationsEnabled.Value)
                _assets.PlayTrigger(player,"attack_spear");
            // A Mage teleport records its start at the message position and runs all its layers on
            // release.
            bool teleport=_skillsById[message.SkillId].Family=="Mage"&&blueprint.Trigger=="teleport";
            // The Mythic Paladin support call on release runs regardless of either visual toggle.
            if(!casting&&MythicPaladinSkillRules.IsUltimate(message.SkillId))MythicPaladinSupport.Receive(player,message.SkillId);
            // Windup stores the start point: the message position for teleports, otherwise the
            // player's current position.
            Vector3 castStart;if(casting)_castStarts[castKey]=teleport?message.Position:player.transform.position;
            // Release reads the stored point and then removes it. A release with no earlier windup
            // falls back to the player's current position.
            Vector3 pursuitStart=_castStarts.TryGetValue(castKey,out castStart)?castStart:player.transform.position;if(!casting)_castStarts.Remove(castKey);
            // The charge presentation runs before the effects check. Everything after this point
            // spawns effects, so it stops when effects are off or intensity is 0.
            if(!casting&&blueprint.Trigger=="shoulder_charge"&&_animationsEnabled.Value)
                WarriorCharge.Present(player);if(!_effectsEnabled.Value||_intensity.Value<=0)return;
            if(!casting&&message.SkillId=="rogue_duelist.rank3.4")
                HunterCamouflage.Begin(player);
            var skill=_skillsById[message.SkillId]; bool hunter=skill.Family=="Hunter";
            if(!casting&&hunter&&blueprint.Crouch)HunterCamouflage.Begin(player);
            // These counters restart on every call. Each one spreads repeated layers of the same
            // prefab across offsets or angles. Some are shared by more than one prefab, so a
            // layer's slot depends on the order of all the layers that share its counter.
            GameObject createdJavelin=null,createdProjectile=null;int crosshair=0,bounceIndex=0,formationIndex=0,homingIndex=0,spawnIndex=0,supportIndex=0,pairIndex=0,mythicIndex=0,secondIndex=0,chainIndex=0,volleyIndex=0,trailIndex=0;
            // Stays null unless one of the two sorcerer releases below finds a target. Only the
            // missile and orb layers read it.
            Character sorcererTarget=null;
            if(!casting&&message.SkillId=="mage_sorcerer.1")
                sorcererTarget=BaseSkillCombat.MeleeTargets(player,24f,40f).FirstOrDefault();
            if(!casting&&message.SkillId=="mage_sorcerer.rank2.1")
                sorcererTarget=SecondMagePresentation.CrosshairTarget(player,message.Position,message.Rotation);
            // Layer order matters: an Eye layer must come before the ProjectileTrail layers, and a
            // hunter_javelin before its vfx_spear_trail, for those to find the object they attach
            // to.
            foreach(var layer in blueprint.Layers)
            {
                // Skips Impact-anchored layers for the whole Rogue family and for the listed
                // non-Rogue ids, because SpawnRogueImpact spawns those from Impact messages.
                if(!((!rogueFamily&&message.SkillId!="warrior_berserker.rank2.2"&&message.SkillId!="hunter_ranger.rank2.1"&&message.SkillId!="paladin_inquisitor.rank2.1"&&message.SkillId!="warrior_berserker.rank3.4"&&message.SkillId!="hunter_ranger.rank3.4"&&message.SkillId!="hunter_marksman.rank3.4"&&message.SkillId!="paladin_inquisitor.rank3.4")||layer.Anchor!=BaseVisualAnchor.Impact))continue;
                // Selects the phase for each layer. warrior_berserker.1 and the two rogue_assassin
                // ids run all layers at windup, and teleports run all layers at release. Every
                // other skill runs CastStart layers at windup and the rest at release. For
                // example, a Body layer is skipped at windup (true != false) and runs at release.
                if(message.SkillId=="warrior_berserker.1"||message.SkillId=="rogue_assassin.rank2.1"||message.SkillId=="rogue_assassin.1"?!casting:teleport?casting:casting!=(layer.Anchor==BaseVisualAnchor.CastStart))continue;
                // Defaults: placed at the player, unparented and not launched. Each anchor below
                // overrides what it needs.
                Transform parent=null;var position=player.transform.position;var rotation=player.transform.rotation;bool forward=false;
                switch(layer.Anchor)
                {
                    case BaseVisualAnchor.Body:case BaseVisualAnchor.Feet: parent=player.transform;break;
                    case BaseVisualAnchor.Weapon: parent=_customVfx.WeaponAnchor(player);position=parent.position;rotation=parent.rotation;break;
                    case BaseVisualAnchor.LeftWeapon: parent=_customVfx.LeftWeaponAnchor(player);position=parent.position;rotation=parent.rotation;break;
                    // Eye layers start from the message's position and rotation and are launched
                    // forward later.
                    case BaseVisualAnchor.Eye: position=message.Position;rotation=message.Rotation;forward=true;
                        // With the shared counter starting at 0, three windrunner_barrage layers
                        // fan out at -12, 0 and +12 degrees around the vertical axis, and
                        // rogue_trickster.2 layers at 15 degree steps.
                        if(layer.Prefab=="windrunner_barrage")rotation=Quaternion.AngleAxis((volleyIndex++-1)*12f,Vector3.up)*rotation;if(message.SkillId=="rogue_trickster.2")rotation=Quaternion.AngleAxis((volleyIndex++-1)*15f,Vector3.up)*rotation;
                        // Three hunter_marksman.2 Eye layers are shifted sideways by -0.12, 0 and
                        // +0.12 m.
                        if(message.SkillId=="hunter_marksman.2")position+=rotation*Vector3.right*((supportIndex++-1)*.12f);
                        // A hunter spear trail rides on the earlier javelin instead of flying on
                        // its own.
                        if(hunter&&layer.Prefab=="vfx_spear_trail"&&createdJavelin!=null){parent=createdJavelin.transform;forward=false;}break;
                    case BaseVisualAnchor.Impact:
                        // Ground impact: 1.5 m ahead along the horizontal aim, snapped to the
                        // ground hit by a 3 m downward ray cast from 1.5 m above. With no hit, the
                        // effect stays at player height. Paladin mace slams are also launched
                        // along the aim.
                        if(blueprint.Trigger=="attack_polearm_secondary"||blueprint.Trigger=="attack_mace_secondary"||message.SkillId=="warrior_protector.1"||message.SkillId=="warrior_berserker.2")
                        {Vector3 facing=message.Rotation*Vector3.forward;facing.y=0;var impact=player.transform.position+facing.normalized*1.5f;int mask=LayerMask.GetMask("terrain","static_solid","piece","Default");if(Physics.Raycast(impact+Vector3.up*1.5f,Vector3.down,out var ground,3.0f,mask,QueryTriggerInteraction.Ignore))impact=ground.point;position=impact;if(blueprint.Trigger=="attack_mace_secondary"&&_skillsById[message.SkillId].Family=="Paladin"){forward=true;rotation=Quaternion.LookRotation(facing.normalized);}}break;
                    // phantom_mirage layers sit 1.5 m out at 0, 120 and 240 degrees, and a fourth
                    // would wrap to 360. templar_electric layers turn 90 degrees each, sharing
                    // bounceIndex with arcanist_lightning.
                    case BaseVisualAnchor.Center: position=player.transform.position;if(layer.Prefab=="phantom_mirage"){float mirageAngle=mythicIndex++*Mathf.PI*2f/3f;position+=new Vector3(Mathf.Cos(mirageAngle),0,Mathf.Sin(mirageAngle))*1.5f;}if(layer.Prefab=="templar_electric")rotation=Quaternion.Euler(0,bounceIndex++*90f,0);break;
                    case BaseVisualAnchor.MeleeStrike:
                        // Placed 1.5 m in front of the player at 0.7 m height.
                        position=player.transform.position+player.transform.forward*1.5f+Vector3.up*.7f;rotation=player.transform.rotation;break;
                    case BaseVisualAnchor.ForwardRush:
                        // pairIndex % 3 - 1 cycles -1, 0, +1. With the 0.65 m spacing (2 m for
                        // hunter_beastmaster.rank3.4), the fourth layer returns to -0.65 m. The
                        // three named prefabs are re-centred on the player but still use up a
                        // slot.
                        position=player.transform.position+player.transform.right*((pairIndex++%3-1)*(message.SkillId=="hunter_beastmaster.rank3.4"?2f:.65f));rotation=Quaternion.LookRotation(player.transform.forward);forward=true;if(layer.Prefab=="inquisitor_chain"||layer.Prefab=="beastlord_alpha"||layer.Prefab=="crusader_wave")position=player.transform.position;break;
                    case BaseVisualAnchor.ProjectileTrail:
                        // A trail needs an Eye layer earlier in the loop to have set createdProjectile,
                        // which happens only for four skills. Otherwise the layer is skipped.
                        if(createdProjectile==null)continue;
                        parent=createdProjectile.transform;position=parent.position;rotation=parent.rotation;break;
                    case BaseVisualAnchor.CrosshairGround:
                        // arcanist_lightning layers turn in 90 degree steps, and inquisitor_fire
                        // layers stack 1.8 m higher per layer. All other prefabs lose their
                        // rotation.
                        position=RangerVisualPresentation.RainCenter(message.Position,message.Rotation*Vector3.forward,player.transform.position);if(layer.Prefab=="arcanist_lightning")rotation=Quaternion.Euler(0,bounceIndex++*90f,0);if(layer.Prefab=="inquisitor_fire")position+=Vector3.up*(crosshair++*1.8f);
                        if(layer.Prefab!="arcanist_lightning")rotation=Quaternion.identity;break;
                    case BaseVisualAnchor.CrosshairRain:
                        // Rain spawns 6 m above the crosshair ground point and points straight
                        // down.
                        position=RangerVisualPresentation.RainCenter(message.Position,message.Rotation*Vector3.forward,player.transform.position)+Vector3.up*6f;rotation=Quaternion.LookRotation(Vector3.down);break;
                    case BaseVisualAnchor.Fortification:
                        // Up to six posts at 60 degree intervals around the player, 2 m out (7 m
                        // for warrior_gladiator.rank3.4). A seventh reuses the first slot.
                        float angle=(formationIndex++%6)*Mathf.PI/3f;position=player.transform.position+new Vector3(Mathf.Cos(angle),0,Mathf.Sin(angle))*(message.SkillId=="warrior_gladiator.rank3.4"?7f:2f);break;
                    // CastStart uses the point stored at windup. The first trickster_smoke goes
                    // 0.35 m left and later ones 0.35 m right, and the mirage sits 0.4 m behind,
                    // facing backwards.
                    case BaseVisualAnchor.CastStart:position=pursuitStart;
                        if(layer.Prefab=="trickster_smoke")position+=player.transform.right*((spawnIndex++==0?-1:1)*.35f);if(layer.Prefab=="trickster_mirage"){position+=player.transform.forward*-.4f;rotation=player.transform.rotation*Quaternion.Euler(0,180,0);}break;
                    case BaseVisualAnchor.Destination:
                        // Outside teleports, the message position is lowered by the player's
                        // current head-point height above the player transform.
                        position=teleport?message.Position:message.Position-Vector3.up*(player.GetHeadPoint().y-player.transform.position.y);break;
                    case BaseVisualAnchor.ScreenEdges:
                        // Screen overlays exist only for the local player and need a main camera.
                        if(player!=Player.m_localPlayer||Camera.main==null)continue;
                        parent=Camera.main.transform;position=parent.position;rotation=parent.rotation;break;
                }
                VanillaAssetCache.SpawnedEffect effect;
                try
                {
                    // A failed creation skips this layer and keeps the others. An exception is
                    // logged with the skill, prefab and position, and the loop continues.
                    if(!_assets.TryCreateEffect(layer.Prefab,position,rotation,parent,parent!=null||forward||layer.Prefab=="paladin_consecration"||BerserkerSkillRules.IsFirstAwakeAttack(message.SkillId)||GladiatorSkillRules.IsFirstAwakeAttack(message.SkillId)||ProtectorSkillRules.IsFirstAwakeAttack(message.SkillId)||ElementalistSkillRules.IsFirstAwakeAttack(message.SkillId)||WarlockSkillRules.IsFirstAwakeAttack(message.SkillId)||SorcererSkillRules.IsFirstAwakeAttack(message.SkillId)||RangerSkillRules.IsFirstAwakeAttack(message.SkillId)||BeastmasterSkillRules.IsFirstAwakeAttack(message.SkillId)||MarksmanSkillRules.IsFirstAwakeAttack(message.SkillId)||AssassinSkillRules.IsFirstAwakeAttack(message.SkillId)||DuelistSkillRules.IsFirstAwakeAttack(message.SkillId)||TricksterSkillRules.IsFirstAwakeAttack(message.SkillId)||TemplarSkillRules.IsFirstAwakeAttack(message.SkillId)||InquisitorSkillRules.IsFirstAwakeAttack(message.SkillId)||ClericKnightSkillRules.IsFirstAwakeAttack(message.SkillId)||SecondWarriorSkillRules.IsSecondAttack(message.SkillId)||SecondMageSkillRules.IsSecondAttack(message.SkillId)||SecondHunterSkillRules.IsSecondAttack(message.SkillId)||SecondRogueSkillRules.IsSecondAttack(message.SkillId)||SecondPaladinSkillRules.IsSecondAttack(message.SkillId)||MythicWarriorSkillRules.IsUltimate(message.SkillId)||MythicMageSkillRules.IsUltimate(message.SkillId)||MythicHunterSkillRules.IsUltimate(message.SkillId)||MythicRogueSkillRules.IsUltimate(message.SkillId)||MythicPaladinSkillRules.IsUltimate(message.SkillId),player==Player.m_localPlayer,_skillsById[message.SkillId].Family,out effect))continue;
                }catch(Exception error){_log.LogError(string.Format("Skill '{0}' VFX '{1}' failed at {2}: {3}",message.SkillId,layer.Prefab,position,error));continue;}
                // Styles the screen overlay by cast type. Rogue overlays pass 12 only while
                // animations are on, and other overlays except saint_flash are pinned in front of
                // the camera.
                if(layer.Anchor==BaseVisualAnchor.ScreenEdges)
                {
                    if(blueprint.Trigger=="shoulder_charge")WarriorCharge.AttachWind(effect.Instance,player,Camera.main);
                    else if(hunter)HunterBorderTrail.Begin(effect.Instance,player,Camera.main,null,.6f,0f);
                    else if(layer.Prefab!="saint_flash")
                    {
                        if(rogueFamily)HunterBorderTrail.Begin(effect.Instance,player,Camera.main,new Color(.06f,.025f,.09f,.7f),.35f,_animationsEnabled.Value?12f:0);
                        else effect.Instance.transform.localPosition=new Vector3(.65f,-.25f,1.2f);
                    }
                }
                // Only these four skills record their Eye effect for later ProjectileTrail layers.
                // If there are several Eye layers, the last one created is used.
                if(message.SkillId=="mage_elementalist.1"||message.SkillId=="hunter_ranger.1"||message.SkillId=="hunter_marksman.1"||message.SkillId=="hunter_marksman.rank2.1")
                {
                    if(layer.Anchor==BaseVisualAnchor.Eye)
                    {
                        createdProjectile=effect.Instance;
                    }
                }
                if(layer.Anchor==BaseVisualAnchor.ProjectileTrail)
                {
                    if(message.SkillId=="hunter_ranger.1")RangerVisualPresentation.Spiral(effect.Instance);
                    else if(message.SkillId=="hunter_marksman.1")HunterBorderTrail.Prepare(effect.Instance,new Color(.9f,.95f,1f,.9f));
                    else RogueVisualPresentation.Tint(effect.Instance,new Color(.5f,.85f,1f,1f),true);
                }
                if(layer.Anchor==BaseVisualAnchor.CrosshairRain)RangerVisualPresentation.Rain(effect.Instance);
                // Other hunter spear trails get prepared with no colour. The two excluded ids are
                // styled through the ProjectileTrail branch instead.
                if(hunter&&layer.Prefab=="hunter_javelin")createdJavelin=effect.Instance;if(hunter&&layer.Prefab=="vfx_spear_trail"&&message.SkillId!="hunter_ranger.1"&&message.SkillId!="hunter_marksman.1")
                {
                    HunterBorderTrail.Prepare(effect.Instance,null);
                }
                // Hunter crouch effects are detached with their world pose kept and shrunk to 35%.
                if(hunter&&blueprint.Crouch)
                {
                    effect.Instance.transform.SetParent(null,true);effect.Instance.transform.localScale*=.35f;
                }
                if(layer.Prefab=="rogue_vanish")
                {
                    effect.Instance.transform.SetParent(null,true);effect.Instance.transform.localScale*=1.4f;
                    RogueVisualPresentation.Tint(effect.Instance,new Color(.04f,.025f,.06f,.85f),true);
                }
                if(layer.Prefab=="berserker_slash")
                {
                    // Passing true to GetComponentsInChildren includes inactive children, so
                    // trails that start disabled are turned on too.
                    foreach(var trail in effect.Instance.GetComponentsInChildren<TrailRenderer>(true)){trail.gameObject.SetActive(true);trail.enabled=true;trail.emitting=true;}
                    RogueVisualPresentation.Tint(effect.Instance,new Color(.85f,.015f,.04f,1f),true);
                }
                if(message.SkillId=="mage_elementalist.2")
                {
                    if(layer.Prefab=="elementalist_burn"||layer.Prefab=="elementalist_frost")
                    {
                        effect.Instance.transform.localScale*=3.0f;
                        RogueVisualPresentation.Tint(effect.Instance,layer.Prefab=="elementalist_burn"?new Color(1.0f,.35f,.05f,1f):new Color(.45f,.8f,1f,1f),false);
                    }
                }
                if(MythicPaladinSkillRules.IsUltimate(message.SkillId))MythicPaladinPresentation.Present(effect.Instance,layer.Prefab);if(MythicRogueSkillRules.IsUltimate(message.SkillId))MythicRoguePresentation.Present(effect.Instance,layer.Prefab,0);
                // blademaster_flash shares mythicIndex with phantom_mirage, and arrow_iron layers
                // skip the Mythic and Second Hunter presenters.
                if(MythicHunterSkillRules.IsUltimate(message.SkillId)&&layer.Prefab!="arrow_iron")MythicHunterPresentation.Present(effect.Instance,layer.Prefab);if(MythicMageSkillRules.IsUltimate(message.SkillId))MythicMagePresentation.Present(effect.Instance,layer.Prefab);if(MythicWarriorSkillRules.IsUltimate(message.SkillId))MythicWarriorPresentation.Present(effect.Instance,layer.Prefab);if(SecondPaladinSkillRules.IsSecondAttack(message.SkillId))SecondPaladinPresentation.Present(effect.Instance,layer.Prefab);if(SecondRogueSkillRules.IsSecondAttack(message.SkillId))SecondRoguePresentation.Present(effect.Instance,layer.Prefab,layer.Prefab=="blademaster_flash"?mythicIndex++:0);if(SecondHunterSkillRules.IsSecondAttack(message.SkillId)&&layer.Prefab!="arrow_iron")SecondHunterPresentation.Present(effect.Instance,layer.Prefab);
                if(SecondMageSkillRules.IsSecondAttack(message.SkillId)&&layer.Prefab!="highsorcerer_missile")SecondMagePresentation.Present(effect.Instance,layer.Prefab,player);
                if(SecondWarriorSkillRules.IsSecondAttack(message.SkillId))SecondWarriorPresentation.Present(effect.Instance,layer.Prefab,layer.Prefab=="guardian_phalanx"?secondIndex++:0);
                if(layer.Prefab=="cleric_purify"){RogueVisualPresentation.Tint(effect.Instance,new Color(1,1,.9f,1),false);effect.Instance.transform.localScale*=.65f;}
                if(layer.Prefab=="cleric_heal")
                {
                    RogueVisualPresentation.Tint(effect.Instance,new Color(1,.95f,.65f,.85f),true);effect.Instance.transform.localScale*=2.5f;
                }
                if(layer.Prefab=="cleric_stars")ClericKnightVisualPresentation.Stars(effect.Instance);
                if(layer.Prefab=="inquisitor_chain"){HunterBorderTrail.Prepare(effect.Instance,new Color(1,.75f,.1f,1f));SorcererMissilePresentation.Begin(effect.Instance,null,rotation*Vector3.forward,_speeds[message.SkillId].Value,chainIndex++*.15f);}
                if(layer.Prefab=="inquisitor_fire"||layer.Prefab=="inquisitor_flash")
                {
                    RogueVisualPresentation.Tint(effect.Instance,new Color(1,.95f,.65f,1f),false);
                    effect.Instance.transform.localScale=Vector3.Scale(effect.Instance.transform.localScale,layer.Prefab=="inquisitor_fire"?new Vector3(1.2f,3f,1.2f):Vector3.one*2f);
                }
                if(layer.Prefab=="templar_barrier"||layer.Prefab=="templar_heal"||layer.Prefab=="templar_electric")
                {
                    PaladinRushPresentation.TintHoly(effect.Instance);if(layer.Prefab=="templar_heal"){effect.Instance.transform.localScale*=2.5f;GladiatorRoarPresentation.Begin(effect.Instance);}if(layer.Prefab=="templar_electric")effect.Instance.transform.localScale*=.4f;
                }
                if(layer.Prefab=="trickster_smoke"||layer.Prefab=="trickster_mirage")
                {
                    effect.Instance.transform.localScale*=layer.Prefab=="trickster_mirage"?.45f:.65f;RogueVisualPresentation.Tint(effect.Instance,new Color(.45f,.12f,.7f,.65f),false);
                }
                if(layer.Prefab=="trickster_shard")
                {
                    HunterBorderTrail.Prepare(effect.Instance,new Color(1,.35f,.85f,.9f));
                    effect.Instance.transform.localScale*=.45f;
                }
                if(layer.Prefab=="duelist_flash")RogueVisualPresentation.Tint(effect.Instance,new Color(.95f,.97f,1f,1f),false);if(layer.Prefab=="duelist_slash"){HunterBorderTrail.Prepare(effect.Instance,Color.white);effect.Instance.transform.localScale*=.5f;SorcererMissilePresentation.Begin(effect.Instance,null,rotation*Vector3.forward,_speeds[message.SkillId].Value,trailIndex++*.12f);}
                // highsorcerer_missile and sorcerer_orb share homingIndex and home on
                // sorcererTarget, which is null for other skills. Like duelist_slash, they are
                // excluded from the generic launch below.
                if(layer.Prefab=="assassin_phantom")AssassinVisualPresentation.Trail(effect.Instance);if(layer.Prefab=="marksman_line"){HunterBorderTrail.Prepare(effect.Instance,new Color(.85f,.95f,1f,.9f));effect.Instance.transform.localScale=Vector3.Scale(effect.Instance.transform.localScale,new Vector3(.15f,.15f,2f));}if(layer.Prefab=="beastmaster_jaw")BeastmasterVisualPresentation.Jaw(effect.Instance);if(layer.Prefab=="beastmaster_pack")BeastmasterVisualPresentation.Pack(effect.Instance);if(layer.Prefab=="highsorcerer_missile"){effect.Instance.transform.localScale*=.4f;RogueVisualPresentation.Tint(effect.Instance,new Color(.9f,.05f,1f,1f),true);SorcererMissilePresentation.Begin(effect.Instance,sorcererTarget,rotation*Vector3.forward,_speeds[message.SkillId].Value,homingIndex++*.08f);}if(layer.Prefab=="sorcerer_orb"){effect.Instance.transform.localScale*=.4f;RogueVisualPresentation.Tint(effect.Instance,new Color(.8f,.1f,1f,1f),true);SorcererMissilePresentation.Begin(effect.Instance,sorcererTarget,rotation*Vector3.forward,_speeds[message.SkillId].Value,homingIndex++*.12f);}if(layer.Prefab=="sorcerer_overload"){effect.Instance.transform.localScale*=3f;RogueVisualPresentation.Tint(effect.Instance,new Color(1,.15f,.8f,1f),false);}if(layer.Prefab=="warlock_miasma"){effect.Instance.transform.localScale*=.45f;RogueVisualPresentation.Tint(effect.Instance,new Color(.09f,.025f,.13f,.85f),true);}if(layer.Prefab=="warlock_decay"){RogueVisualPresentation.Tint(effect.Instance,new Color(.16f,.025f,.23f,.9f),true);WarlockDecayPresentation.Begin(effect.Instance);}if(layer.Prefab=="protector_barrier"||layer.Prefab=="protector_stones")RogueVisualPresentation.Tint(effect.Instance,new Color(.75f,.85f,1f,1f),false);if(layer.Prefab=="gladiator_retribution")RogueVisualPresentation.Tint(effect.Instance,new Color(1f,.65f,.08f,1f),false);if(layer.Prefab=="gladiator_roar"){RogueVisualPresentation.Tint(effect.Instance,new Color(1,1,1,.65f),false);GladiatorRoarPresentation.Begin(effect.Instance);}if(layer.Prefab=="berserker_stomp"){effect.Instance.transform.localScale*=2;RogueVisualPresentation.Tint(effect.Instance,new Color(.4f,.01f,.025f,1f),false);}
                // The family tint is reapplied on every layer, after the prefab tints above. A
                // crusade rushes from the recorded cast start to the player's current position.
                if(blueprint.Trigger=="shoulder_charge"&&layer.Anchor==BaseVisualAnchor.Feet)WarriorCharge.AttachDust(effect.Instance,player);if(layer.Prefab=="paladin_consecration"||layer.Prefab=="paladin_crusade")PaladinRushPresentation.TintHoly(effect.Instance);SkillVfxFamilyTint.Reapply(effect.Instance);if(layer.Prefab=="paladin_crusade")PaladinRushPresentation.Begin(effect.Instance,player,pursuitStart,player.transform.position,_animationsEnabled.Value);
                if(blueprint.Trigger=="attack_swords_secondary"&&layer.Anchor==BaseVisualAnchor.Weapon)
                {
                    foreach(var trail in effect.Instance.GetComponentsInChildren<TrailRenderer>(true)){trail.gameObject.SetActive(true);trail.enabled=true;trail.emitting=true;}
                    // Particles are cleared, switched to looping and restarted, so sword-secondary
                    // weapon effects keep emitting until destroyed.
                    foreach(var particle in effect.Instance.GetComponentsInChildren<ParticleSystem>(true)){particle.Stop(false,ParticleSystemStopBehavior.StopEmittingAndClear);var module=particle.main;module.loop=true;particle.Play(false);}
                }
                // Lifetime is handed to SkillVfxLifetime, and the same deadline is also tracked in
                // _live below.
                SkillVfxLifetime.Schedule(effect.Instance,layer.Lifetime,effect.Networked);
                // Forward layers fly at the configured speed, except prefabs that are moved by
                // their own presenter or are listed here.
                if(forward&&layer.Prefab!="sorcerer_orb"&&layer.Prefab!="duelist_slash"&&layer.Prefab!="inquisitor_chain"&&layer.Prefab!="archmage_beam"&&layer.Prefab!="highsorcerer_missile")SkillVisualFlight.Launch(effect.Instance,rotation*Vector3.forward,_speeds[message.SkillId].Value);
                if(_live.Count>=MaxLiveEffects)DestroyOldest();
                _live.Add(new LiveEffect(effect,Time.time+layer.Lifetime));
            }
        }

        /// <summary>
        /// Decided by role and mechanic id. The recipe path uses it to pick the anchor and whether
        /// stages fly.
        /// </summary>
        private static bool IsProjectile(ActiveSkill skill) =>
            SkillVisualRules.IsProjectile(skill.Role,skill.Definition.MechanicId);

        /// <summary>
        /// Broadcasts the hit point only for local casts of skills in the impact list. That list
        /// must match the one in OnNetworkPresentation.
        /// </summary>
        private void OnImpact(string skillId,Player player,Vector3 point)
        {
            ActiveSkill skill;if(player!=Player.m_localPlayer||!_skillsById.TryGetValue(skillId,out skill))return;
            const string rogueImpactPath="rogue_"+"assassin";
            if((skill is BaseClassSkill&&skill.Family=="Rogue"&&skill.Slot<=2)||skill.Id==rogueImpactPath+".2"||skill.Id=="warrior_berserker.rank2.2"||skill.Id=="hunter_ranger.rank2.1"||skill.Id==rogueImpactPath+".rank2.2"||skill.Id=="paladin_inquisitor.rank2.1"||skill.Id=="warrior_berserker.rank3.4"||skill.Id=="hunter_ranger.rank3.4"||skill.Id=="hunter_marksman.rank3.4"||skill.Id==rogueImpactPath+".rank3.4"||skill.Id=="rogue_duelist.rank3.4"||skill.Id=="paladin_inquisitor.rank3.4")_network.Broadcast(player,SkillPresentationPhase.Impact,skillId,point);
        }

        /// <summary>
        /// Spawns only the Impact-anchored layers at the message position and rotation, unparented.
        /// Each layer has its own try block, so one failing prefab does not stop the rest.
        /// </summary>
        private void SpawnRogueImpact(SkillPresentationMessage message,BaseVisualBlueprint blueprint)
        {
            int mythicIndex=0;
            foreach(var layer in blueprint.Layers)
            {
                if(layer.Anchor!=BaseVisualAnchor.Impact)continue;
                try
                {
                    VanillaAssetCache.SpawnedEffect effect;
                    if(!_assets.TryCreateEffect(layer.Prefab,message.Position,message.Rotation,null,true,message.Player==Player.m_localPlayer,_skillsById[message.SkillId].Family,out effect))continue;
                    // mythicIndex counts the layers that reach here, giving each Mythic Rogue
                    // layer its own index. The eruption shake happens only on the caster's own
                    // client.
                    if(MythicPaladinSkillRules.IsUltimate(message.SkillId))MythicPaladinPresentation.Present(effect.Instance,layer.Prefab);if(MythicRogueSkillRules.IsUltimate(message.SkillId))MythicRoguePresentation.Present(effect.Instance,layer.Prefab,mythicIndex++);if(MythicHunterSkillRules.IsUltimate(message.SkillId))MythicHunterPresentation.Present(effect.Instance,layer.Prefab);if(message.SkillId=="warrior_berserker.rank3.4"){MythicWarriorPresentation.Present(effect.Instance,layer.Prefab);if(message.Player==Player.m_localPlayer&&layer.Prefab=="immortal_eruption")MythicWarriorPresentation.Shake();}
                    if(message.SkillId=="paladin_inquisitor.rank2.1")SecondPaladinPresentation.Present(effect.Instance,layer.Prefab);
                    if(message.SkillId=="rogue_assassin.rank2.2")SecondRoguePresentation.Present(effect.Instance,layer.Prefab,0);if(message.SkillId=="hunter_ranger.rank2.1")SecondHunterPresentation.Present(effect.Instance,layer.Prefab);if(message.SkillId=="warrior_berserker.rank2.2")SecondWarriorPresentation.Present(effect.Instance,layer.Prefab,0);
                    if(layer.Prefab=="assassin_execution")AssassinVisualPresentation.Impact(effect.Instance);if(layer.Prefab=="rogue_venom")RogueVisualPresentation.Tint(effect.Instance,new Color(.25f,1,.05f,1f),false);SkillVfxFamilyTint.Reapply(effect.Instance);SkillVfxLifetime.Schedule(effect.Instance,layer.Lifetime,effect.Networked);
                    if(_live.Count>=MaxLiveEffects)DestroyOldest();
                    _live.Add(new LiveEffect(effect,Time.time+layer.Lifetime));
                }catch(Exception error){_log.LogWarning("Rogue impact VFX '"+layer.Prefab+"' failed: "+error.Message);}
            }
        }

        /// <summary>
        /// Converts the rule's animation name to the enum. Enum.Parse throws on an unknown name.
        /// </summary>
        private static VanillaAssetCache.Animation AnimationFor(ActiveSkill skill) =>
            (VanillaAssetCache.Animation)Enum.Parse(typeof(VanillaAssetCache.Animation), SkillVisualRules.AnimationName(skill.Role, skill.Definition.MechanicId));

        /// <summary>
        /// Generic recipe choice. Base-class kinds are remapped (e.g. Volley to Shot gives
        /// fire_trail then fire_impact), and other base kinds are returned unchanged. Otherwise
        /// Defense maps to Ward, Utility to Trail, tiered skills by pattern, and the rest by damage
        /// type: Pierce to Shot, elements to Bolt, Blunt to Shield, anything else to Cleave.
        /// </summary>
        private static BaseSkillKind VisualKind(ActiveSkill skill)=>skill is BaseClassSkill baseSkill?(baseSkill.Kind==BaseSkillKind.Shockwave||baseSkill.Kind==BaseSkillKind.FanOfKnives?BaseSkillKind.Cleave:baseSkill.Kind==BaseSkillKind.ElementalNova?BaseSkillKind.Bolt:baseSkill.Kind==BaseSkillKind.Volley?BaseSkillKind.Shot:baseSkill.Kind==BaseSkillKind.RadiantBurst?BaseSkillKind.Shield:baseSkill.Kind==BaseSkillKind.Dash?BaseSkillKind.Trail:baseSkill.Kind==BaseSkillKind.Evasion?BaseSkillKind.Brace:baseSkill.Kind):
            skill.Role==SkillRole.Defense?BaseSkillKind.Ward:skill.Role==SkillRole.Utility?BaseSkillKind.Trail:
            skill is TieredArchetypeSkill tiered?(tiered.Pattern==ArchetypeAttackPattern.Projectile||tiered.Pattern==ArchetypeAttackPattern.TripleVolley?BaseSkillKind.Shot:BaseSkillKind.Cleave):
            skill.Definition.DamageType==SkillDamageType.Pierce?BaseSkillKind.Shot:skill.Definition.DamageType==SkillDamageType.Fire||skill.Definition.DamageType==SkillDamageType.Frost||skill.Definition.DamageType==SkillDamageType.Lightning?BaseSkillKind.Bolt:skill.Definition.DamageType==SkillDamageType.Blunt?BaseSkillKind.Shield:BaseSkillKind.Cleave;

        /// <summary>
        /// Runs three passes every frame: repeating triggers, due recipe stages, then expired
        /// effects. Each pass iterates backwards so RemoveAt does not skip entries.
        /// </summary>
        public void Tick()
        {
            float now=Time.time;
            for(int i=_repeatingTriggers.Count-1;i>=0;i--)
            {
                var spin=_repeatingTriggers[i];
                // An entry ends when animations are turned off, its player is null, dead or
                // teleporting, or its end time is reached.
                if(!_animationsEnabled.Value||spin.player==null||spin.player.IsDead()||spin.player.IsTeleporting()||now>=spin.end){_repeatingTriggers.RemoveAt(i);continue;}
                if(now<spin.next)continue;_assets.PlayTrigger(spin.player,spin.trigger);
                // The next replay is scheduled from now, not from the missed time, so a late frame
                // never causes back-to-back catch-up replays.
                _repeatingTriggers[i]=(spin.player,spin.trigger,now+spin.interval,spin.end,spin.interval);
            }
            for(int i=_pending.Count-1;i>=0;i--)
            {
                // A due stage is removed before it runs, so a stage that fails or is skipped is
                // never retried.
                var pending=_pending[i];if(pending.ExecuteAt>now)continue;_pending.RemoveAt(i);
                var player=pending.Player;if(!_effectsEnabled.Value||player==null||player.IsDead())continue;
                var stage=pending.Stage;
                // Projectile stages use the origin and rotation captured when the message arrived.
                // Other stages follow the player's transform at the moment they run. The stage's
                // Forward and Up offsets are then applied along that rotation.
                var position=pending.Projectile?pending.Origin:player.transform.position;
                var rotation=pending.Projectile?pending.Rotation:player.transform.rotation;
                // Offsets follow the chosen rotation. For example, Cleave's first stage appears
                // 1.8 m ahead and 0.2 m up.
                position+=rotation*new Vector3(0f,stage.Up,stage.Forward);
                try
                {
                    bool attach=stage.Attach&&!pending.Projectile;
                    // Projectile stages are unparented, and all others receive the player
                    // transform. The flag argument is true for projectiles and attached stages.
                    if(_assets.TryCreateEffect(stage.Effect,position,rotation,pending.Projectile?null:player.transform,
                        pending.Projectile||attach,player==Player.m_localPlayer,pending.Family,out var effect))
                    {
                        // Projectiles fly along the captured aim at the speed copied when the
                        // stage was queued.
                        if(pending.Projectile)SkillVisualFlight.Launch(effect.Instance,rotation*Vector3.forward,pending.Speed);
                        // Attaching zeroes the local position, so an attached stage gets its offset here.
                        if(attach)effect.Instance.transform.localPosition=new Vector3(0f,stage.Up,stage.Forward);
                        if(_live.Count>=MaxLiveEffects)DestroyOldest();
                        _live.Add(new LiveEffect(effect,now+stage.Lifetime));
                    }
                }
                catch(Exception error){_log.LogWarning("Vanilla VFX layer '"+stage.Effect+"' failed: "+error.Message);}
            }
            // Drops entries whose instance is already gone without destroying them again, and
            // destroys those whose deadline has passed.
            for(int i=_live.Count-1;i>=0;i--)
            {
                var live=_live[i];
                if(live.Instance!=null&&live.DestroyAt>now)continue;
                if(live.Instance!=null)_assets.DestroyEffect(live.Effect);
                _live.RemoveAt(i);
            }
        }

        /// <summary>
        /// Entries are always appended, so index 0 holds the earliest added live effect.
        /// </summary>
        private void DestroyOldest()
        {
            if(_live.Count==0)return;
            if(_live[0].Instance!=null)_assets.DestroyEffect(_live[0].Effect);
            _live.RemoveAt(0);
        }

        /// <summary>
        /// Removes all four event hooks before clearing state, so no handler can queue work
        /// afterwards. It then destroys every live effect still present.
        /// </summary>
        public void Dispose()
        {
            SkillCastEvents.Started-=OnStarted;SkillCastEvents.Cast-=OnCast;SkillCastEvents.Impact-=OnImpact;_network.Received-=OnNetworkPresentation;_pending.Clear();_castStarts.Clear();_repeatingTriggers.Clear();foreach(var live in _live)if(live.Instance!=null)_assets.DestroyEffect(live.Effect);_live.Clear();
        }
    }
}
