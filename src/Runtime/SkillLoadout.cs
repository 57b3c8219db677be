/*
 * Resolves and stores a per-branch skill loadout, and holds the local player still during casts.
 * The loadout has two attack slots, a defense slot, a utility slot and a dedicated ultimate.
 * SkillLoadoutService filters the registry pool by role, class attack pool and unlock state, keeps
 * valid stored IDs and fills gaps with the first unused skill of each slot's role. Assignment runs
 * through CanEquipSkill, then the swap in SkillLoadoutRules.Assign, then Persist, which writes
 * four config entries and saves once. SkillMotionLock patches Player.SetControls so a static
 * prefix zeroes input for locked players while Tick re-pins their look direction.
 * SkillPresentationMessage carries one skill phase with a pose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using AlreLio.Compatibility;
using AlreLio.Skills;
using AlreLio.Tree;
using UnityEngine;
namespace AlreLio.Runtime;

static class SkillLoadoutRules
{
    // Persisted sentinel for an explicitly unequipped slot. Empty strings are
    // legacy/no-data values and therefore still take deterministic defaults.
    public const string Unassigned = "@unassigned";
    /// <summary>
    /// Maps each slot to the single role it takes; SkillSlot.None and any unlisted value reject
    /// every role.
    /// </summary>
    public static bool Accepts(SkillSlot slot, SkillRole role)
        => slot switch
        {
            SkillSlot.AttackOne or SkillSlot.AttackTwo => role == SkillRole.Attack,
            SkillSlot.Defense => role == SkillRole.Defense,
            SkillSlot.Utility => role == SkillRole.Utility,
            SkillSlot.Ultimate => role == SkillRole.Ultimate,
            _ => false
        };
    /// <summary>
    /// Puts skillId at destination and keeps IDs unique by turning a duplicate into a swap. For
    /// example, with [A,B,C,D], Assign(slots, 0, "B") first sets slot 1 to A and then slot 0 to B,
    /// giving [B,A,C,D]. If the ID is not already present, the destination is simply overwritten.
    /// The array must have exactly four entries.
    /// </summary>
    public static void Assign(string[] slots, int destination, string skillId)
    {
        if (slots.Length != 4 || destination < 0 || destination >= 4)
            throw new ArgumentOutOfRangeException(nameof(destination));
        // The loop stops at the first other slot holding the ID, which is enough while the array
        // holds no duplicates.
        for (var i = 0; i < slots.Length; i++) if (i != destination && slots[i] == skillId) { slots[i] = slots[destination]; break; }
        slots[destination] = skillId;
    }
}
// Reads per-branch assignments. Valid persisted slots always win; absent values
// deterministically fill the first legal unique role-pool skill.
internal sealed class SkillLoadoutService
{
    readonly ConfigFile _config;
    readonly SkillRegistry _registry;
    /// <summary>
    /// Caches the four bound config entries per branch key, so each key is bound once and later
    /// lookups reuse the same entries.
    /// </summary>
    readonly Dictionary<string, ConfigEntry<string>[]> _attackBindings = new(StringComparer.Ordinal);
    readonly SkillTreeService _tree;
    public SkillLoadoutService(ConfigFile config, SkillRegistry registry, SkillTreeService tree)
    { _config = config; _registry = registry; _tree = tree; }
    /// <summary>
    /// The ultimate is resolved apart from the four stored slots: it is the first unlocked Ultimate
    /// in the pool, so nothing is persisted for it. Other slots become an index by their offset
    /// from AttackOne, and each call recomputes the whole standard loadout.
    /// </summary>
    public ActiveSkill? Resolve(SkillSlot slot, ClassState state)
    {
        if (slot == SkillSlot.None) return null;
        if (slot == SkillSlot.Ultimate)
            return _registry.Pool(state, _tree.Level).Where(skill => skill.Role == SkillRole.Ultimate).FirstOrDefault(skill => _tree.IsSkillUnlocked(skill, state));
        var index = (int)slot - (int)SkillSlot.AttackOne;
        return index >= 0 && index < 4 ? ResolveStandard(state)[index] : null;
    }
    /// <summary>
    /// Returns indices 0-3 from the standard loadout and index 4 for the ultimate, picked the same
    /// way as in Resolve.
    /// </summary>
    public ActiveSkill?[] ResolveAll(ClassState state)
    {
        var standard = ResolveStandard(state);
        var result = new ActiveSkill?[5];
        Array.Copy(standard, result, standard.Length);
        result[4] = _registry.Pool(state, _tree.Level).Where(skill => skill.Role == SkillRole.Ultimate).FirstOrDefault(skill => _tree.IsSkillUnlocked(skill, state));
        return result;
    }
    /// <summary>
    /// Rejects unknown IDs and non-attacks before the general checks. A valid attack aimed at the
    /// defense or utility slot is still refused later by the slot-role test.
    /// </summary>
    public bool AssignAttack(ClassState state, SkillSlot slot, string skillId, out string reason)
    {
        if (!_registry.TryGet(skillId, out var skill) || skill.Role != SkillRole.Attack) { reason = "That skill is not an attack."; return false; }
        return AssignSkill(state, slot, skillId, out reason);
    }
    /// <summary>
    /// Checks run in order: edit window, then the skill exists, matches the class state, is
    /// unlocked and is in the level pool, then slot role, then class attack pool. An empty reason
    /// means success.
    /// </summary>
    public bool CanEquipSkill(ClassState state, SkillSlot slot, string skillId, out string reason)
    {
        reason = "";
        if (!_tree.CanEdit) { reason = "Wait 10 seconds out of combat to change your loadout."; return false; }
        if (!_registry.TryGet(skillId, out var skill) || !skill.Definition.Matches(state) || !_tree.IsSkillUnlocked(skill, state) || !_registry.Pool(state, _tree.Level).Contains(skill)) { reason = "That skill is not learned or its awakening/level/quest requirement is not met."; return false; }
        if (!SkillLoadoutRules.Accepts(slot, skill.Role)) { reason = "Slots 1-2 accept attacks; Slot 3 defense; Slot 4 utility; Slot 5 the Mythic ultimate."; return false; }
        // InClassAttackPool passes every non-attack and every class it does not name, so this
        // message is only built for attacks outside a named class's pool. Class names are tested
        // in the same order as there, and the final Berserker text is reached only for Berserker.
        if (!InClassAttackPool(state, skill)) reason = SecondPaladinSkillRules.IsClass(state.Class) ? state.Class + " selects two distinct learned attacks from its six inherited and Second Awake attacks." : SecondRogueSkillRules.IsClass(state.Class) ? state.Class + " selects two distinct learned attacks from its six inherited and Second Awake attacks." : SecondHunterSkillRules.IsClass(state.Class) ? state.Class + " selects two distinct learned attacks from its six inherited and Second Awake attacks." : SecondMageSkillRules.IsClass(state.Class) ? state.Class + " selects two distinct learned attacks from its six inherited and Second Awake attacks." : SecondWarriorSkillRules.IsClass(state.Class) ? state.Class + " selects two distinct learned attacks from its six inherited and Second Awake attacks." : state.Class == "ClericKnight" ? "ClericKnight selects two attacks from Judgment, Consecration, Purify and DivineGrace." : state.Class == "Inquisitor" ? "Inquisitor selects two attacks from Judgment, Consecration, ChainsOfJustice and HolyFire." : state.Class == "Templar" ? "Templar selects two attacks from Judgment, Consecration, HolyShield and DivineRetribution." : state.Class == "Trickster" ? "Trickster selects two attacks from Eviscerate, Assassinate, Fakeout and Phantasm." : state.Class == "Duelist" ? "Duelist selects two attacks from Eviscerate, Assassinate, Riposte and Flurry." : state.Class == "Assassin" ? "Assassin selects two attacks from Eviscerate, Assassinate, PhantomStrike and Execution." : state.Class == "Marksman" ? "Marksman selects two attacks from Volley, Harpoon, SteadyShot and PiercingRound." : state.Class == "Beastmaster" ? "Beastmaster selects two attacks from Volley, Harpoon, FeralBite and PackCall." : state.Class == "Ranger" ? "Ranger selects two attacks from Volley, Harpoon, WindArrow and Hailstorm." : state.Class == "Sorcerer" ? "Sorcerer selects two attacks from Ignis, Cataclysm, ArcaneMissiles and Overload." : state.Class == "Warlock" ? "Warlock selects two attacks from Ignis, Cataclysm, Miasma and Decay." : state.Class == "Elementalist" ? "Elementalist selects two attacks from Ignis, Cataclysm, ElementalBurst and Nova." : state.Class == "Protector" ? "Protector selects two attacks from Shatterstrike, Bladestorm, IronGrip and Bastion." : state.Class == "Gladiator" ? "Gladiator selects two attacks from Shatterstrike, Bladestorm, Retribution and ChallengingRoar." : "Berserker selects two attacks from Shatterstrike, Bladestorm, Bloodlust and Rampage.";
        return reason == "";
    }
    public bool AssignSkill(ClassState state, SkillSlot slot, string skillId, out string reason)
    {
        if (!CanEquipSkill(state, slot, skillId, out reason)) return false;
        // Nothing is stored for the ultimate, because Resolve and ResolveAll always pick the first
        // unlocked ultimate.
        if (slot == SkillSlot.Ultimate) return true;  // dedicated slot; nothing to persist
        var standard = ResolveStandard(state);
        // Builds the IDs from the resolved loadout rather than raw config, so defaults filled in
        // by ResolveStandard get saved. Slots that resolved empty are written as the sentinel and
        // stay empty afterwards instead of taking a later default.
        var ids = new string[4]; for (var i = 0; i < ids.Length; i++) ids[i] = standard[i]?.Id ?? SkillLoadoutRules.Unassigned;
        // Slot None and the ultimate never reach here, so the index is 0-3.
        SkillLoadoutRules.Assign(ids, (int)slot - (int)SkillSlot.AttackOne, skillId);
        return Persist(state, ids, out reason);
    }
    public bool Clear(ClassState state, SkillSlot slot, out string reason)
    {
        // Every slot outside AttackOne..Utility is rejected here, None included, which leaves only
        // defense and utility clearable.
        if (slot < SkillSlot.AttackOne || slot > SkillSlot.Utility) { reason = "The dedicated ultimate cannot be cleared."; return false; }
        if (slot is SkillSlot.AttackOne or SkillSlot.AttackTwo) { reason = "Attack slots cannot be cleared; replace or swap an attack instead."; return false; }
        var standard = ResolveStandard(state);
        var ids = new string[4]; for (var i = 0; i < 4; i++) ids[i] = standard[i]?.Id ?? SkillLoadoutRules.Unassigned;
        // Writing the sentinel is what stops ResolveStandard's second pass from refilling the
        // slot.
        ids[(int)slot - (int)SkillSlot.AttackOne] = SkillLoadoutRules.Unassigned;
        return Persist(state, ids, out reason);
    }
    // Configuration is the SSoT; rolling back both entries preserves atomicity if
    // BepInEx cannot persist the file after the live values have been changed.
    bool Persist(ClassState state, string[] ids, out string reason)
    {
        reason = "";
        // This check is repeated because Clear reaches Persist without going through
        // CanEquipSkill.
        if (!_tree.CanEdit) { reason = "Wait 10 seconds out of combat to change your loadout."; return false; }
        var entries = Entries(state);
        var previous = new string[4];
        // Auto-save is switched off so the four assignments cause one Save instead of four. The
        // finally block puts the caller's setting back.
        var autoSave = _config.SaveOnConfigSet;
        _config.SaveOnConfigSet = false;
        try
        {
            // Old values are captured first so a failed save can be undone in memory.
            for (var i = 0; i < 4; i++) previous[i] = entries[i].Value;
            for (var i = 0; i < 4; i++) entries[i].Value = ids[i];
            _config.Save();
            return true;
        }
        catch (Exception)
        {
            // Auto-save is still off here, so restoring the old values does not attempt another
            // write.
            for (var i = 0; i < 4; i++) entries[i].Value = previous[i];
            reason = "Loadout could not be saved; previous assignments restored.";
            return false;
        }
        finally { _config.SaveOnConfigSet = autoSave; }
    }
    /// <summary>
    /// Lists unlocked attacks from the level pool that the class attack pool allows; ultimates and
    /// other roles are left out.
    /// </summary>
    public IReadOnlyList<ActiveSkill> AvailableAttacks(ClassState state)
        => _registry.Pool(state, _tree.Level)
            .Where(skill => skill.Role == SkillRole.Attack &&
                InClassAttackPool(state, skill))
            .Where(skill => _tree.IsSkillUnlocked(skill, state))
            .ToList();

    /// <summary>
    /// Non-attacks always pass. Second-awake families are checked first through their InPool rules,
    /// then each named branch through its own attack-pool rule. Any class not named, Berserker
    /// aside, passes every attack.
    /// </summary>
    static bool InClassAttackPool(ClassState state, ActiveSkill skill)
        => skill.Role != SkillRole.Attack || (SecondPaladinSkillRules.IsClass(state.Class)
            ? SecondPaladinSkillRules.InPool(state.Class, skill.Id)
            : SecondRogueSkillRules.IsClass(state.Class) ? SecondRogueSkillRules.InPool(state.Class, skill.Id)
            : SecondHunterSkillRules.IsClass(state.Class) ? SecondHunterSkillRules.InPool(state.Class, skill.Id)
            : SecondMageSkillRules.IsClass(state.Class) ? SecondMageSkillRules.InPool(state.Class, skill.Id)
            : SecondWarriorSkillRules.IsClass(state.Class) ? SecondWarriorSkillRules.InPool(state.Class, skill.Id)
            : state.Class == "ClericKnight" ? ClericKnightSkillRules.IsAttackPoolMember(skill.Id)
            : state.Class == "Inquisitor" ? InquisitorSkillRules.IsAttackPoolMember(skill.Id)
            : state.Class == "Templar" ? TemplarSkillRules.IsAttackPoolMember(skill.Id)
            : state.Class == "Trickster" ? TricksterSkillRules.IsAttackPoolMember(skill.Id)
            : state.Class == "Duelist" ? DuelistSkillRules.IsAttackPoolMember(skill.Id)
            : state.Class == "Assassin" ? AssassinSkillRules.IsAttackPoolMember(skill.Id)
            : state.Class == "Marksman" ? MarksmanSkillRules.IsAttackPoolMember(skill.Id)
            : state.Class == "Beastmaster" ? BeastmasterSkillRules.IsAttackPoolMember(skill.Id)
            : state.Class == "Ranger" ? RangerSkillRules.IsAttackPoolMember(skill.Id)
            : state.Class == "Sorcerer" ? SorcererSkillRules.IsAttackPoolMember(skill.Id)
            : state.Class == "Warlock" ? WarlockSkillRules.IsAttackPoolMember(skill.Id)
            : state.Class == "Elementalist" ? ElementalistSkillRules.IsAttackPoolMember(skill.Id)
            : state.Class == "Protector" ? ProtectorSkillRules.IsAttackPoolMember(skill.Id)
            : state.Class == "Gladiator" ? GladiatorSkillRules.IsAttackPoolMember(skill.Id)
            : state.Class != "Berserker" || BerserkerSkillRules.IsAttackPoolMember(skill.Id));
    /// <summary>
    /// Works in two passes over the eligible non-ultimate skills. The first keeps each stored ID
    /// that is eligible, fits the slot role and is not used yet. The second fills remaining gaps
    /// with the first unused skill of the slot's default role. For example, stored [X, X, D1, ""]
    /// gives X in slot 0 and drops the duplicate in slot 1, which then takes the next unused
    /// attack. Slot 3 gets the first utility, since "" is not the sentinel.
    /// </summary>
    ActiveSkill?[] ResolveStandard(ClassState state)
    {
        var choices = _registry.Pool(state, _tree.Level)
            .Where(skill => skill.Role != SkillRole.Ultimate && skill.Definition.Matches(state) &&
                InClassAttackPool(state, skill) && _tree.IsSkillUnlocked(skill, state)).ToList();
        var entries = Entries(state);
        var result = new ActiveSkill?[4];
        var used = new HashSet<string>(StringComparer.Ordinal);
        for (var i = 0; i < result.Length; i++)
        {
            var chosen = choices.FirstOrDefault(skill => skill.Id == entries[i].Value);
            // (SkillSlot)(i + 1) and the AttackOne offset used elsewhere both rely on AttackOne
            // through Utility being consecutive from 1. used.Add fails on a repeat, so a repeated
            // ID keeps only its first slot.
            if (chosen != null && SkillLoadoutRules.Accepts((SkillSlot)(i + 1), chosen.Role) && used.Add(chosen.Id))
                result[i] = chosen;
        }
        // Missing/invalid/removed IDs deterministically resolve too. Attack
        // slots (0-1) always take a default; defense (2) and utility (3) stay
        // empty when the player assigned the sentinel.
        var defaults = new[] { SkillRole.Attack, SkillRole.Attack, SkillRole.Defense, SkillRole.Utility };
        // Attack slots are always refilled; defense and utility are refilled unless they hold the
        // sentinel. A slot stays null when no unused skill of its role exists.
        for (var i = 0; i < result.Length; i++)
            if (result[i] == null && (i < 2 || entries[i].Value != SkillLoadoutRules.Unassigned)) { var chosen = choices.FirstOrDefault(skill => skill.Role == defaults[i] && !used.Contains(skill.Id)); if (chosen != null) { result[i] = chosen; used.Add(chosen.Id); } }
        return result;
    }
    /// <summary>
    /// Binds four keys under one section per branch on first use. The default "" counts as no data,
    /// so ResolveStandard still fills those slots.
    /// </summary>
    ConfigEntry<string>[] Entries(ClassState state) => _attackBindings.TryGetValue(Key(state), out var existing) ? existing : (_attackBindings[Key(state)] = new[] { _config.Bind(Section(state), "AttackSlot1", "", "Role-restricted learned skill ID assigned to Mouse 4."), _config.Bind(Section(state), "AttackSlot2", "", "Role-restricted learned skill ID assigned to Mouse 5."), _config.Bind(Section(state), "SkillSlot3", "", "Role-restricted learned skill ID assigned to Blocking + Mouse 4."), _config.Bind(Section(state), "SkillSlot4", "", "Role-restricted learned skill ID assigned to Blocking + Mouse 5.") });
    /// <summary>
    /// Uses the branch when set, otherwise the lower-cased family; for example an empty branch with
    /// family "Warrior" gives the section "Loadout warrior".
    /// </summary>
    static string Key(ClassState state) => state.Branch.Length > 0 ? state.Branch : state.Family.ToLowerInvariant();
    static string Section(ClassState state) => "Loadout " + Key(state);
}
// Temporarily holds the local player in place for an attack or cast: control
// input is suppressed through a SetControls prefix and the look direction is
// pinned on every Tick until the lock expires.
internal sealed class SkillMotionLock : IDisposable
{
    /// <summary>
    /// Until is an absolute Time.time value. PreviousAttackTowardsLook holds the player's own
    /// setting so release can put it back.
    /// </summary>
    sealed class LockState
    {
        public float Until;
        public Vector3 LookDirection;
        public bool PreviousAttackTowardsLook;
    }
    /// <summary>
    /// Static so the static Harmony prefix can reach the live lock; the constructor allows only one
    /// at a time.
    /// </summary>
    static SkillMotionLock? _instance;
    /// <summary>
    /// Reused buffer so Tick can release entries after enumerating _locks without changing the
    /// dictionary mid-loop or allocating each frame.
    /// </summary>
    readonly List<Player> _expired = new(32);
    readonly Dictionary<Player, LockState> _locks = new();
    readonly HarmonyLib.Harmony _harmony = new("com.obvinia.valheim.epicskillsystem.cast-lock");
    public SkillMotionLock()
    {
        if (_instance != null) throw new InvalidOperationException("Only one skill motion lock may be active.");
        _instance = this;
        // Targets the exact twelve-parameter SetControls overload and throws if it cannot be
        // found, rather than running without the patch.
        var target = HarmonyLib.AccessTools.Method(typeof(Player), "SetControls", new[]
        { typeof(Vector3), typeof(bool), typeof(bool), typeof(bool), typeof(bool), typeof(bool), typeof(bool), typeof(bool), typeof(bool), typeof(bool), typeof(bool), typeof(bool) })
            ?? throw new MissingMethodException(typeof(Player).FullName, "SetControls");
        _harmony.Patch(target, prefix: new HarmonyLib.HarmonyMethod(typeof(SkillMotionLock), nameof(SuppressControls)));
    }
    public void Lock(Player player, float duration)
    {
        // Only the local player is locked, and a non-positive duration does nothing.
        if (player == null || player != Player.m_localPlayer || duration <= 0f) return;
        var direction = player.GetLookDir(); direction.y = 0f;
        // The look direction is flattened to horizontal. If that leaves almost nothing, for
        // example when looking straight up or down, the body's forward vector is used instead.
        if (direction.sqrMagnitude < 0.001f) direction = player.transform.forward;
        direction.Normalize();
        // The original flag is captured only on the first lock, so re-locking an already locked
        // player keeps the true original value.
        if (!_locks.TryGetValue(player, out var state)) _locks[player] = state = new LockState { PreviousAttackTowardsLook = player.AttackTowardsPlayerLookDir };
        // Duration is capped at 2 seconds and the end time only grows. For example, locked until
        // t=10 and locked again at t=9 for 0.5 gives max(10, 9.5) = 10, while 5 seconds gives 9 +
        // 2 = 11.
        state.Until = Mathf.Max(state.Until, Time.time + Mathf.Clamp(duration, 0f, 2f));
        state.LookDirection = direction;
        player.AttackTowardsPlayerLookDir = false;
        player.GetZAnim()?.SetBool("aiming", false);
    }
    /// <summary>
    /// Expected to run every frame. It re-applies the pinned look and clears aiming, and releases
    /// players that are destroyed, dead or past their end time.
    /// </summary>
    public void Tick()
    {
        if (_locks.Count == 0) return;
        var expired = _expired; expired.Clear();
        foreach (var entry in _locks)
        {
            var player = entry.Key; var state = entry.Value;
            if (player == null || player.IsDead() || Time.time >= state.Until) expired.Add(player);
            else { player.SetLookDir(state.LookDirection, 0f); player.GetZAnim()?.SetBool("aiming", false); }
        }
        foreach (var player in expired) Release(player);
    }
    /// <summary>
    /// Restores the saved flag only when the player still exists, but removes the entry either way.
    /// </summary>
    void Release(Player? player)
    {
        if (player != null && _locks.TryGetValue(player, out var state)) player.AttackTowardsPlayerLookDir = state.PreviousAttackTowardsLook;
        _locks.Remove(player!);
    }
    /// <summary>
    /// A void Harmony prefix, so SetControls still runs, just with zeroed arguments. Harmony binds
    /// these ref parameters by name to the original's parameters. The time is checked again because
    /// the prefix can run before Tick has released an expired lock.
    /// </summary>
    static void SuppressControls(Player __instance, ref Vector3 movedir, ref bool attack, ref bool attackHold, ref bool secondaryAttack, ref bool secondaryAttackHold, ref bool block, ref bool blockHold, ref bool jump, ref bool crouch, ref bool run, ref bool autoRun, ref bool dodge)
    {
        var lockInstance = _instance;
        if (lockInstance == null || !lockInstance._locks.TryGetValue(__instance, out var state) || Time.time >= state.Until) return;
        movedir = Vector3.zero;
        attack = attackHold = secondaryAttack = secondaryAttackHold = false;
        block = blockHold = jump = crouch = run = autoRun = dodge = false;
    }
    public void Dispose()
    {
        // Copies the keys first because Release removes entries from _locks.
        foreach (var player in new List<Player>(_locks.Keys)) Release(player);
        _harmony.UnpatchSelf();
        // Clears the static slot only if it still points at this instance.
        if (ReferenceEquals(_instance, this)) _instance = null;
    }
}
// Payload describing one presentation phase of a skill for a player.
internal readonly struct SkillPresentationMessage
{
    public readonly Player? Player;
    public readonly SkillPresentationPhase Phase;
    public readonly string SkillId;
    public readonly Vector3 Position;
    public readonly Quaternion Rotation;
    /// <summary>
    /// Player is nullable, so a message can be built without a player.
    /// </summary>
    public SkillPresentationMessage(Player? player, SkillPresentationPhase phase, string skillId, Vector3 position, Quaternion rotation)
    { Player = player; Phase = phase; SkillId = skillId; Position = position; Rotation = rotation; }
}
