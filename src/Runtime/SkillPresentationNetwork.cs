/*
 * Carries skill presentation events (windup, release, impact) between clients over an RPC
 * registered on each player's ZNetView, and raises them on this client through the Received event.
 * The constructor patches Player.Awake so players spawned later get the handler, and attaches
 * players already present; Tick re-attaches and drops destroyed players about once a second.
 * Broadcast works only for the local player's owned view: it stamps a sequence number, records the
 * event on the player's ZDO, dispatches it here, then sends the RPC to everybody. Receive checks
 * sender, command, skill id, values, distance and rate before Dispatch, which drops any sequence
 * not newer than the last one seen for that player.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using AlreLio.Skills;
using UnityEngine;

namespace AlreLio.Runtime
{
    internal sealed class SkillPresentationNetwork : IDisposable
    {
        /// <summary>
        /// Every client must register and invoke this same name, or the RPC never matches a
        /// handler.
        /// </summary>
        const string RpcName = "HESS_Presentation_v1";
        const string ZdoSequence = "HESS_PresentationSequence";
        const string ZdoSkill = "HESS_PresentationSkill";
        const string ZdoPhase = "HESS_PresentationPhase";
        /// <summary>
        /// The one active instance, reached by the static Harmony postfix; the constructor throws
        /// if it is already set and Dispose clears it.
        /// </summary>
        static SkillPresentationNetwork _instance;

        readonly ManualLogSource _log;
        readonly HashSet<string> _knownSkills;
        /// <summary>
        /// Players whose view already has the handler; Attach checks it so a handler is never
        /// registered twice.
        /// </summary>
        readonly Dictionary<Player, ZNetView> _registered = new Dictionary<Player, ZNetView>();
        /// <summary>
        /// Highest sequence dispatched per player. If an event arrives again with the same
        /// sequence, for example when the sender also receives its own RPC, Dispatch drops it.
        /// </summary>
        readonly Dictionary<Player, int> _lastReceived = new Dictionary<Player, int>();
        readonly Dictionary<Player, RateWindow> _rateWindows = new Dictionary<Player, RateWindow>();
        readonly Harmony _harmony = new Harmony("com.obvinia.valheim.epicskillsystem.presentation-rpc");
        /// <summary>
        /// Reused by Tick so the sweep does not allocate a new list each second.
        /// </summary>
        readonly List<Player> _stale = new List<Player>(32);
        /// <summary>
        /// When the increment reaches int.MaxValue, that value is still sent and the counter
        /// restarts, so the next sequence is 1.
        /// </summary>
        int _nextSequence;
        /// <summary>
        /// Real time at which Tick next sweeps.
        /// </summary>
        double _nextSweep;

        /// <summary>
        /// Start time and count of RPCs accepted from one player in the current one-second window.
        /// </summary>
        sealed class RateWindow { public double Started; public int Count; }

        /// <summary>
        /// Raised by Dispatch for both local and remote events; a subscriber's exception is logged
        /// and not passed on.
        /// </summary>
        public event Action<SkillPresentationMessage> Received;

        /// <summary>
        /// Skill ids are matched case-sensitively. If Player.Awake cannot be found, construction
        /// fails with MissingMethodException.
        /// </summary>
        public SkillPresentationNetwork(IEnumerable<string> knownSkills, ManualLogSource log)
        {
            if (_instance != null) throw new InvalidOperationException("Only one presentation network may be active.");
            _instance = this;
            _log = log;
            _knownSkills = new HashSet<string>(knownSkills, StringComparer.Ordinal);
            var awake = AccessTools.Method(typeof(Player), "Awake") ?? throw new MissingMethodException(typeof(Player).FullName, "Awake");
            _harmony.Patch(awake, postfix: new HarmonyMethod(typeof(SkillPresentationNetwork), nameof(PlayerAwake)));
            foreach (var player in Player.GetAllPlayers()) Attach(player);
        }

        /// <summary>
        /// A null _instance after Dispose makes this a no-op, even if the patch were still in
        /// place.
        /// </summary>
        static void PlayerAwake(Player __instance) { _instance?.Attach(__instance); }

        /// <summary>
        /// The lambda captures this player and view, so Receive knows which player an RPC arrived
        /// on without looking it up.
        /// </summary>
        void Attach(Player player)
        {
            if (player == null || _registered.ContainsKey(player)) return;
            var view = player.GetComponent<ZNetView>();
            if (view == null) return;
            view.Register<string, int, Vector3, Quaternion>(RpcName, (sender, command, sequence, position, rotation) =>
                Receive(player, view, sender, command, sequence, position, rotation));
            _registered[player] = view;
        }

        public void Broadcast(Player owner, SkillPresentationPhase phase, string skillId, Vector3? impactPoint = null)
        {
            if (owner == null || owner != Player.m_localPlayer || !_knownSkills.Contains(skillId)) return;
            // Covers a local player that was not attached through the Awake patch.
            Attach(owner);
            if (!_registered.TryGetValue(owner, out var view) || !view.IsValid() || !view.IsOwner()) return;
            var sequence = ++_nextSequence;
            if (_nextSequence == int.MaxValue) _nextSequence = 0;
            // Default origin is the head point and look direction; the skills listed below use the
            // eye instead, and Greater Ward uses the player's root position.
            var position = owner.GetHeadPoint();
            var direction = owner.GetLookDir();
            if (skillId == "hunter_marksman.rank2.1" ||
                SecondMageSkillRules.IsSecondAttack(skillId) ||
                MythicMageSkillRules.IsUltimate(skillId) ||
                MythicHunterSkillRules.IsUltimate(skillId) ||
                skillId == "paladin_inquisitor.2" ||
                skillId == "rogue_trickster.2" ||
                MarksmanSkillRules.IsFirstAwakeAttack(skillId) ||
                RangerSkillRules.IsFirstAwakeAttack(skillId) ||
                skillId == "mage_sorcerer.1" ||
                skillId == "mage_warlock.1" ||
                skillId == "mage_elementalist.1" ||
                skillId == "Arcane Bolt" || skillId == "Piercing Shot" || skillId == "Power Shot")
            { position = owner.m_eye.position; direction = owner.m_eye.forward; }
            else if (skillId == "Greater Ward") position = owner.transform.position;
            // LookRotation needs a non-zero direction, so a near-zero look direction falls back to
            // the body's forward.
            if (direction.sqrMagnitude < 0.001f) direction = owner.transform.forward;
            var rotation = Quaternion.LookRotation(direction.normalized);
            if (phase == SkillPresentationPhase.Impact && impactPoint.HasValue) position = impactPoint.Value;
            // Prefix encodes the phase, and Receive parses the same prefixes; for example, Windup
            // of "Arcane Bolt" becomes "W:Arcane Bolt".
            var command = (phase == SkillPresentationPhase.Windup ? "W:" : phase == SkillPresentationPhase.Impact ? "I:" : "R:") + skillId;
            // The latest sequence, skill and phase are also written to the player's ZDO.
            var data = view.GetZDO();
            data.Set(ZdoSequence, sequence);
            data.Set(ZdoSkill, skillId);
            data.Set(ZdoPhase, (int)phase);
            // Local dispatch comes first, so this sequence is already recorded when the RPC goes
            // out.
            Dispatch(owner, phase, skillId, position, rotation, sequence);
            view.InvokeRPC(ZNetView.Everybody, RpcName, command, sequence, position, rotation);
        }

        void Receive(Player player, ZNetView view, long sender, string command, int sequence, Vector3 position, Quaternion rotation)
        {
            // Only the current owner of the player's ZDO may send events for that player.
            if (player == null || view == null || !view.IsValid() || sender != view.GetZDO().GetOwner()) return;
            // Caps the command at 96 characters and requires a positive sequence.
            if (string.IsNullOrEmpty(command) || command.Length > 96 || sequence <= 0) return;
            SkillPresentationPhase phase;
            if (command.StartsWith("W:", StringComparison.Ordinal)) phase = SkillPresentationPhase.Windup;
            else if (command.StartsWith("R:", StringComparison.Ordinal)) phase = SkillPresentationPhase.Release;
            else if (command.StartsWith("I:", StringComparison.Ordinal)) phase = SkillPresentationPhase.Impact;
            else return;
            var skillId = command.Substring(2);
            // The position must lie within 20 m of the player, since 400 is 20 squared. WithinRate
            // is evaluated last, so only messages passing every other check count toward the rate.
            if (!_knownSkills.Contains(skillId) || !Finite(position) || !Finite(rotation) || (position - player.transform.position).sqrMagnitude > 400f || !WithinRate(player)) return;
            Dispatch(player, phase, skillId, position, rotation, sequence);
        }

        void Dispatch(Player player, SkillPresentationPhase phase, string skillId, Vector3 position, Quaternion rotation, int sequence)
        {
            // With a previous sequence of 5, an incoming 5 or 4 is dropped and 6 is dispatched.
            if (_lastReceived.TryGetValue(player, out var previous) && sequence <= previous) return;
            _lastReceived[player] = sequence;
            // Copies the delegate so a handler that unsubscribes during the call does not affect
            // this invocation.
            var handlers = Received;
            if (handlers == null) return;
            var message = new SkillPresentationMessage(player, phase, skillId, position, rotation);
            try { handlers(message); }
            catch (Exception exception) { _log.LogWarning("Network presentation subscriber failed: " + exception.Message); }
        }

        static bool Finite(Vector3 value) { return !float.IsNaN(value.x) && !float.IsInfinity(value.x) && !float.IsNaN(value.y) && !float.IsInfinity(value.y) && !float.IsNaN(value.z) && !float.IsInfinity(value.z); }

        /// <summary>
        /// Requires a squared length between 0.25 and 2.25, that is a length between 0.5 and 1.5; a
        /// unit rotation has 1.
        /// </summary>
        static bool Finite(Quaternion value)
        {
            var magnitude = value.x * value.x + value.y * value.y + value.z * value.z + value.w * value.w;
            return !float.IsNaN(magnitude) && !float.IsInfinity(magnitude) && magnitude > 0.25f && magnitude < 2.25f;
        }

        /// <summary>
        /// Allows at most 16 messages per player per window. The window opens at the first message
        /// and restarts once a full second has passed, so a 17th message inside the same second is
        /// rejected.
        /// </summary>
        bool WithinRate(Player player)
        {
            var now = Time.realtimeSinceStartupAsDouble;
            if (!_rateWindows.TryGetValue(player, out var window))
                _rateWindows[player] = window = new RateWindow { Started = now };
            if (now - window.Started >= 1.0) { window.Started = now; window.Count = 0; }
            return ++window.Count <= 16;
        }

        /// <summary>
        /// Uses Unity's overloaded null check, so destroyed players and views count as null. They
        /// are collected first because the dictionary cannot be changed while it is enumerated.
        /// </summary>
        public void Tick()
        {
            if (Time.realtimeSinceStartupAsDouble < _nextSweep) return;
            _nextSweep = Time.realtimeSinceStartupAsDouble + 1;
            foreach (var player in Player.GetAllPlayers()) Attach(player);
            var stale = _stale; stale.Clear();
            foreach (var entry in _registered) if (entry.Key == null || entry.Value == null) stale.Add(entry.Key);
            foreach (var player in stale) { _registered.Remove(player); _lastReceived.Remove(player); _rateWindows.Remove(player); }
        }

        /// <summary>
        /// Unregisters the RPC on every live view, clears all state and subscribers, removes the
        /// Harmony patch, and then frees the single-instance slot.
        /// </summary>
        public void Dispose()
        {
            foreach (var entry in _registered) if (entry.Value != null) entry.Value.Unregister(RpcName);
            _registered.Clear(); _lastReceived.Clear(); _rateWindows.Clear(); Received = null;
            _harmony.UnpatchSelf();
            if (ReferenceEquals(_instance, this)) _instance = null;
        }
    }
}
