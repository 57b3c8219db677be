/*
 * Base class for castable class skills. Each skill binds its own enabled flag, cooldown, stamina
 * cost and eitr cost under a config section named from its id. TryCast runs a fixed sequence of
 * gates: enabled, caster able to act, class data readable, subclass requirement, optional unlock
 * hook, per-player cooldown, valid costs, enough resources, then the subclass's TryPrepare and
 * ConsumePreparedItems. Stamina and eitr are spent and the cooldown is stamped only after every
 * gate passes. The prepared action and OnCommitted then run, either directly or through
 * CommitSequence.
 */
using BepInEx.Configuration;
using AlreLio.Compatibility;
using AlreLio.Runtime;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace AlreLio.Skills
{
    public abstract class ActiveSkill
    {
        /// <summary>
        /// Holds, for each player id, the Time.realtimeSinceStartupAsDouble value at which that
        /// player may cast again. A player with no entry is ready.
        /// </summary>
        private readonly Dictionary<long, double> _readyAt = new Dictionary<long, double>();
        public string Id { get; }
        public virtual string DisplayName => Id;
        public ConfigEntry<bool> Enabled { get; }
        public ConfigEntry<float> Cooldown { get; }
        public ConfigEntry<float> StaminaCost { get; }
        public ConfigEntry<float> EitrCost { get; }
        public virtual string Family => string.Empty;
        public virtual int Slot => 0;
        public abstract SkillDefinition Definition { get; }
        public virtual string Description => "";
        public SkillRole Role => Definition.Role;
        public AwakeningTier Tier => Definition.Tier;
        public Func<bool> UnlockCheck { get; set; }
        public Func<float> StaminaCostScale { get; set; }
        public Func<float> EitrCostScale { get; set; }
        /// <summary>
        /// When set, this receives the player, the state, the prepared execute action and the
        /// commit action, and decides when they run. When it is null, TryCast runs execute and then
        /// commit at once.
        /// </summary>
        internal Action<Player, ClassState, Action, Action> CommitSequence { get; set; }

        protected ActiveSkill(ConfigFile config, string id, float cooldown, float stamina, float eitr)
        {
            Id = id;
            string section = "Skill " + id;
            Enabled = config.Bind(section, "Enabled", true, "Enable this skill.");
            Cooldown = BindNumber(config, section, "CooldownSeconds", cooldown, "Cooldown in seconds.");
            StaminaCost = BindNumber(config, section, "StaminaCost", stamina, "Stamina consumed per cast.");
            EitrCost = BindNumber(config, section, "EitrCost", eitr, "Eitr consumed per cast.");
        }

        /// <summary>
        /// The range keeps every cooldown and cost setting between 0 and 3600.
        /// </summary>
        private static ConfigEntry<float> BindNumber(ConfigFile config, string section, string key, float value, string description)
        {
            return config.Bind(section, key, value, new ConfigDescription(description,
                new AcceptableValueRange<float>(0f, 3600f)));
        }

        public bool IsEligible(ClassState state) => MeetsRequirement(state);

        /// <summary>
        /// Returns 0 for a player who has never cast. Otherwise the remaining time comes from
        /// SkillRules.Remaining and the current realtime clock.
        /// </summary>
        public double RemainingCooldown(long playerId)
        {
            if (!_readyAt.TryGetValue(playerId, out double readyAt)) return 0d;
            return SkillRules.Remaining(Time.realtimeSinceStartupAsDouble, readyAt);
        }

        public bool TryCast(Player player, IClassStateProvider classes, out string reason)
        {
            reason = string.Empty;
            if (!Enabled.Value) { reason = "Skill disabled."; return false; }
            // Only the local player's own character can cast. Remote Player objects and busy
            // states are refused before any class data is read.
            if (player != Player.m_localPlayer || !player.IsOwner() || player.IsDead() || player.InAttack() ||
                player.InDodge() || player.IsStaggering() || player.InCutscene() || player.IsTeleporting())
            {
                reason = "Cannot cast in the current state."; return false;
            }
            if (!classes.TryRead(player, out ClassState state)) { reason = "Class data unavailable."; return false; }
            if (!MeetsRequirement(state)) { reason = "Class, branch or awakening requirement not met."; return false; }
            if (UnlockCheck != null && !UnlockCheck()) { reason = "Unlock this active skill in the skill tree first."; return false; }

            long playerId = player.GetPlayerID();
            double now = Time.realtimeSinceStartupAsDouble;
            // Example: a cast at now=100 with a 12 s cooldown stores 112. A try at now=105 is then
            // refused with "7.0s cooldown".
            if (_readyAt.TryGetValue(playerId, out double readyAt) && now < readyAt)
            { reason = $"{Id}: {readyAt - now:0.0}s cooldown."; return false; }

            // A scale hook multiplies the configured cost, and a null hook counts as 1. Example: a
            // cost of 20 with a scale returning 0.75 charges 15.
            float stamina = StaminaCost.Value * (StaminaCostScale?.Invoke() ?? 1f);
            float eitr = EitrCost.Value * (EitrCostScale?.Invoke() ?? 1f);
            float cooldown = Cooldown.Value;
            // The scaled values are checked here because the scale hooks can return any float.
            if (!SkillRules.ValidNumber(stamina) || !SkillRules.ValidNumber(eitr) || !SkillRules.ValidNumber(cooldown))
            { reason = "Invalid skill configuration."; return false; }
            if (player.GetStamina() < stamina || player.GetEitr() < eitr)
            { reason = "Insufficient stamina or eitr."; return false; }
            // Both subclass steps run before any resource is spent, so a refusal at either step
            // leaves stamina, eitr and the cooldown untouched.
            if (!TryPrepare(player, state, out Action execute, out reason)) return false;
            if (!ConsumePreparedItems(player, out reason)) return false;
            if (stamina > 0f) player.UseStamina(stamina);
            if (eitr > 0f) player.UseEitr(eitr);
            // The cooldown is stamped before execute runs, so it is already in force when
            // CommitSequence defers execute or commit.
            _readyAt[playerId] = now + cooldown;
            Action commit = () => OnCommitted(player, state);
            if (CommitSequence != null) CommitSequence(player, state, execute, commit);
            else
            {
                execute();
                commit();
            }
            return true;
        }

        protected abstract bool MeetsRequirement(ClassState state);
        /// <summary>
        /// The default has nothing to check and returns a no-op execute action. Overrides can
        /// refuse with a reason or capture work to run at execute time.
        /// </summary>
        protected virtual bool TryPrepare(Player player, ClassState state, out Action execute, out string reason)
        {
            execute = () => { };
            reason = "";
            return true;
        }

        protected virtual bool ConsumePreparedItems(Player player, out string reason)
        {
            reason = "";
            return true;
        }

        /// <summary>
        /// Runs through the commit action after the costs have been paid.
        /// </summary>
        protected abstract void OnCommitted(Player player, ClassState state);
    }
}
