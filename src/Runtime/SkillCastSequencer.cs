/*
 * Delays each skill's release by a configurable windup. The constructor binds one windup entry per
 * skill and redirects every skill's CommitSequence to Begin. Begin locks movement, publishes a
 * start event, then runs execute and committed either at once or from a host coroutine once the
 * windup has passed. Tracked coroutines let Dispose stop pending releases.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using AlreLio.Compatibility;
using AlreLio.Skills;
using UnityEngine;
namespace AlreLio.Runtime;
internal sealed class SkillCastSequencer:IDisposable
{
    /// <summary>
    /// The wrapper exists before StartCoroutine returns, so the coroutine's finally can remove it
    /// even if the iterator ends on its first step.
    /// </summary>
    private sealed class RunningCast{public Coroutine Coroutine;}
    private readonly AlreLioPlugin _host;
    private readonly SkillMotionLock _motion;
    private readonly ManualLogSource _log;
    private readonly Dictionary<string,ConfigEntry<float>> _windups=new(StringComparer.Ordinal);
    private readonly HashSet<RunningCast> _running=new();
    private bool _disposed;
    public SkillCastSequencer(ConfigFile config,AlreLioPlugin host,SkillMotionLock motion,IReadOnlyList<ActiveSkill> skills,ManualLogSource log)
    {
        _host=host;_motion=motion;_log=log;
        foreach(var skill in skills)
        {
            // For a base skill, Cleave or Shield gives 0.35, Bolt or Ward 0.28, Shot 0.18, Trail
            // or Smoke 0.12, and any other kind 0.22. For other skills the Ultimate role is
            // checked before tier, so an ultimate gets 0.65 even when it is SecondAwake.
            float defaultWindup=skill is BaseClassSkill baseSkill?(baseSkill.Kind==BaseSkillKind.Cleave||baseSkill.Kind==BaseSkillKind.Shield?.35f:baseSkill.Kind==BaseSkillKind.Bolt||baseSkill.Kind==BaseSkillKind.Ward?.28f:baseSkill.Kind==BaseSkillKind.Shot?.18f:baseSkill.Kind==BaseSkillKind.Trail||baseSkill.Kind==BaseSkillKind.Smoke?.12f:.22f):skill.Role==SkillRole.Ultimate?.65f:skill.Tier==AwakeningTier.SecondAwake?.42f:.30f;
            // These overrides change only the default, so a stored config value still wins.
            if(skill.Id=="hunter_marksman.1")
            {
                defaultWindup=.55f;
            }
            if(skill.Id=="hunter_marksman.rank3.4")
            {
                defaultWindup=1.20f;
            }
            if(skill.Id=="hunter_marksman.rank2.1")
            {
                defaultWindup=.85f;
            }
            _windups[skill.Id]=config.Bind("Skill Cast Timing",skill.Id+"WindupSeconds",defaultWindup,new ConfigDescription("Movement-lock and animation windup before gameplay/VFX release.",new AcceptableValueRange<float>(0,2)));
            // Any CommitSequence already set on the skill is replaced.
            var captured=skill; skill.CommitSequence=(player,state,execute,committed)=>Begin(captured.Id,player,state,execute,committed);
        }
    }
    private void Begin(string skillId,Player player,ClassState state,Action execute,Action committed)
    {
        // Remote or missing players, and any call after Dispose, skip the lock, the event and the
        // windup.
        if(_disposed||player==null||!ReferenceEquals(player,Player.m_localPlayer)){execute();committed();return;}
        // An unknown id means zero windup. Clamping again keeps hand-edited values within 0–2.
        float windup=_windups.TryGetValue(skillId,out var entry)?Mathf.Clamp(entry.Value,0,2):0;
        _motion.Lock(player,windup); SkillCastEvents.PublishStarted(skillId,player,state);
        if(windup<=0){execute();committed();return;}
        var running=new RunningCast();_running.Add(running);running.Coroutine=_host.StartCoroutine(ReleaseAfterWindup(running,player,windup,execute,committed));
    }
    private IEnumerator ReleaseAfterWindup(RunningCast running,Player player,float windup,Action execute,Action committed)
    {
        try
        {
            float end=Time.time+windup;
            while(!_disposed&&Time.time<end)
            {
                // Aborting here runs neither execute nor committed.
                if(player==null||player.IsDead()||player.IsTeleporting()){yield break;}
                yield return null;
            }
            // The loop can also end through disposal, so every condition is checked again before
            // release.
            if(!_disposed&&player!=null&&!player.IsDead()&&!player.IsTeleporting())
            {
                // If execute throws, committed is skipped and the error is only logged.
                try{execute();committed();}catch(Exception exception){_log.LogError("Prepared skill release failed: "+exception);}
            }
        }
        finally{_running.Remove(running);}
    }
    /// <summary>
    /// Iterates a copy, then clears the set directly instead of relying on each coroutine's
    /// finally. Later Begin calls release immediately.
    /// </summary>
    public void Dispose(){_disposed=true;foreach(var running in new List<RunningCast>(_running)){if(running.Coroutine!=null)_host.StopCoroutine(running.Coroutine);}_running.Clear();}
}
