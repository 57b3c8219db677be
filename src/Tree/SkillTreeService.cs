/*
 * Keeps the local player's skill-tree ledger in memory and in one JSON file per player id, and
 * derives bonuses and awakening tier from class data and an MMO level read by reflection. Tick
 * does the syncing: it loads the ledger when the owner changes, applies class changes and
 * level-based point grants to a copy, and commits only after saving. Buy, Reset and
 * SetUltimateQuestCompleted call Tick first and then follow the same copy, save, assign order, so
 * a failed write leaves Data as it was.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using AlreLio.Compatibility;
using AlreLio.Skills;
using UnityEngine;

namespace AlreLio.Tree;

internal sealed class SkillTreeService
{
    /// <summary>
    /// Writes no byte-order mark, and invalid byte sequences throw instead of being replaced, so a
    /// damaged file fails to load rather than decoding into altered text.
    /// </summary>
    static readonly UTF8Encoding LedgerUtf8 = new(false, true);
    readonly IClassStateProvider _classes;
    readonly ManualLogSource _log;
    readonly ConfigEntry<int> _pointsPerLevel;
    readonly MethodInfo _getInstance;
    readonly MethodInfo _getLevel;
    readonly string _directory;
    /// <summary>
    /// _lastCombat starts at -100 so that, with the realtime clock starting near zero, the
    /// ten-second gap in CanEdit is already met before any combat is noted. _nextPoll limits Tick
    /// to one full pass every 0.5 seconds.
    /// </summary>
    double _nextPoll, _lastCombat = -100;
    /// <summary>
    /// Holds the id whose load or save last failed. Tick returns early for that id, so the tree
    /// stays disabled for that character instead of retrying on every call.
    /// </summary>
    long _blockedPlayer;

    public readonly TreeModel Model = new(false, false);
    public TreeLedger? Data { get; private set; }
    public TreeBonuses Bonuses { get; private set; } = new();
    public Player? Owner { get; private set; }
    public int Revision { get; private set; }
    public AwakeningTier CurrentTier { get; private set; }
    public string Family { get; private set; } = "";
    public string Branch { get; private set; } = "";
    public int Level { get; private set; } = 1;
    public string Status { get; private set; } = "Waiting for character/class data.";

    /// <summary>
    /// The config range limits points per level to 1–10. The reflection lookups fail here, at
    /// construction, if the level type, its static parameterless instance getter or its
    /// int-returning getLevel is missing or returns another type.
    /// </summary>
    public SkillTreeService(
        ConfigFile config, Assembly mmo, IClassStateProvider classes, ManualLogSource log)
    {
        _classes = classes; _log = log;
        _pointsPerLevel = config.Bind(
            "Skill Tree", "PointsPerMmoLevel", 3,
            new ConfigDescription(
                "Points for each new highest MMO level; initial character catch-up starts above level 1.",
                new AcceptableValueRange<int>(1, 10)));
        var type = mmo.GetType("EpicMMOSystem.LevelSystem", true);
        _getInstance = type.GetMethod("get_Instance", BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null) ??
                    throw new MissingMethodException(type.FullName, "get_Instance");
        _getLevel = type.GetMethod("getLevel", BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null) ??
                 throw new MissingMethodException(type.FullName, "getLevel");
        if (_getInstance.ReturnType != type || _getLevel.ReturnType != typeof(int))
            throw new InvalidOperationException("Unsupported MMO level API.");
        _directory = Path.Combine(Paths.ConfigPath, "AlreLio", "characters");
    }

    /// <summary>
    /// The level is assigned before the range check, so a false result can still carry an
    /// out-of-range value, while 0 means no level source was read.
    /// </summary>
    public bool TryReadCurrentLevel(Player? player, out int level)
    {
        level = 0;
        if (player == null || player != Player.m_localPlayer) return false;
        var instance = _getInstance.Invoke(null, null);
        if (instance == null) return false;
        level = (int)_getLevel.Invoke(instance, null);
        return level >= 1 && level <= 999;
    }

    /// <summary>
    /// True only when the ledger belongs to this exact player and the class provider still reports
    /// the ledger's class and the cached family. A class change makes it false until Tick records
    /// the new class.
    /// </summary>
    public bool Matches(Player? player)
    {
        return Data != null && player == Owner &&
               _classes.TryRead(player, out var state) && state.Class == Data.Class &&
               state.Family == Family;
    }

    public bool TryGetClassState(out ClassState state)
    {
        state = default;
        return Owner != null && _classes.TryRead(Owner, out state);
    }

    public bool IsUnlocked(int slot) =>
        Data != null && Model.Rank(Data, Model.UnlockForSlot(Family, slot)) > 0;

    public bool IsSkillUnlocked(ActiveSkill skill)
    {
        if (Data == null || Owner == null || !_classes.TryRead(Owner, out var state)) return false;
        return IsSkillUnlocked(skill, state);
    }

    /// <summary>
    /// Four checks must all hold: the skill's tier is no higher than CurrentTier, the cached level
    /// meets its required level, the ultimate quest flag is set when the skill needs it, and its
    /// unlock node has a rank.
    /// </summary>
    public bool IsSkillUnlocked(ActiveSkill skill, ClassState state)
    {
        if (Data == null || !skill.Definition.Matches(state)) return false;
        var definition = skill.Definition;
        return definition.Tier <= CurrentTier && Level >= definition.RequiredLevel &&
               (!definition.RequiresUltimateQuest || Data.IsUltimateQuestCompleted) &&
               Model.Rank(Data, definition.UnlockNodeId) > 0;
    }

    public bool Ready => Data != null && Owner != null && Matches(Owner);
    public void NoteCombat() => _lastCombat = Time.realtimeSinceStartupAsDouble;

    public bool CanEdit => Ready && Owner is { } player &&
        !player.IsDead() && !player.InDodge() && !player.InAttack() &&
        !player.IsStaggering() && !player.IsTeleporting() &&
        Time.realtimeSinceStartupAsDouble - _lastCombat >= 10;

    /// <summary>
    /// Zeroing _nextPoll defeats the half-second throttle, so this Tick does a full pass even when
    /// the class looks unchanged.
    /// </summary>
    public void RefreshClassState()
    {
        _nextPoll = 0;
        Tick();
    }

    public void Tick()
    {
        var now = Time.realtimeSinceStartupAsDouble;
        var player = Player.m_localPlayer;
        // Losing the player or the class data clears all cached state, and Revision is bumped only
        // on the call that still had something set.
        if (player == null || !_classes.TryRead(player, out var current))
        {
            if (Owner != null || Data != null)
            {
                Owner = null; Data = null; Family = ""; Branch = "";
                CurrentTier = AwakeningTier.Base;
                Bonuses = new(); Revision++;
            }
            Status = "Select a class at the Obvinia Class Altar.";
            return;
        }
        bool changed = Owner != player;
        // The throttle applies only to the same player with an unchanged class. A class change is
        // picked up on the next call whatever the timing.
        if (!changed && now < _nextPoll && Data?.Class == current.Class) return;
        _nextPoll = now + 0.5;
        var id = player.GetPlayerID();
        if (id == 0) { Status = "Waiting for character identity."; return; }
        if (id == _blockedPlayer) return;
        try
        {
            TreeLedger ledger;
            // A new owner, or a missing ledger, is reloaded from disk and the old Data is dropped
            // at once. Otherwise the work goes on a copy, so Data changes only after Save
            // succeeds.
            if (changed || Data == null)
            {
                ledger = Load(id);
                Data = null; Bonuses = new();
                Owner = player; Family = current.Family; Branch = current.Branch;
            }
            else ledger = Data.Copy();
            var mmo = _getInstance.Invoke(null, null);
            var level = (int)_getLevel.Invoke(mmo, null);
            // After a reload, Owner is already set while Data is still null, so the next Tick
            // skips the throttle and tries the load again.
            if (level is < 1 or > 999) { Status = "Waiting for valid MMO level."; return; }
            // Worked out before SetClass receives the new class, so it compares the ledger's
            // stored class with the current one. It only chooses the log message below.
            var promoted = ClassProgression.IsPromotion(ledger.Class, current.Class);
            var respec = Model.SetClass(ledger, current.Class);
            // Earned points are noted before ObserveLevel so that the difference can be announced.
            // Example: 12 before and 15 after shows "+3 skill points!".
            var points = ledger.EarnedPoints;
            bool grant = Model.ObserveLevel(ledger, level, _pointsPerLevel.Value);
            int earned = ledger.EarnedPoints - points;
            Level = level;
            var availableTier = AwakeningRules.AvailableTier(current, level);
            bool tierChanged = availableTier != CurrentTier;
            CurrentTier = availableTier;
            // Because | binds tighter than ||, this reads as changed or any of the three flags. A
            // tier change alone is not saved and only bumps Revision below.
            if (changed || Data == null | respec | grant)
            {
                Save(ledger); Data = ledger; Family = current.Family; Branch = current.Branch;
                Bonuses = TreeBonuses.Calculate(Model, ledger, Family); Revision++;
                if (earned > 0) player.Message(MessageHud.MessageType.Center,
                    $"+{earned} skill points!");
                if (respec && ledger.HighestLevel > 1)
                    _log.LogInfo(promoted
                        ? "Class advanced: existing skill tree investments retained."
                        : "Class respec: tree investments refunded.");
            }
            else if (tierChanged) Revision++;
            Status = "";
        }
        catch (Exception ex)
        {
            // Any failure while loading, reading the level or saving disables the tree for this
            // player id and leaves the files on disk untouched.
            Data = null; Bonuses = new(); Revision++;
            _blockedPlayer = id;
            Status = "Skill tree disabled: progression could not be loaded/saved. Check the log.";
            _log.LogError($"Skill tree persistence failed for {id}; existing files retained: {ex}");
        }
    }

    /// <summary>
    /// The purchase is applied to a copy and committed only after Save succeeds, so a failed write
    /// leaves Data and Bonuses unchanged and the points unspent.
    /// </summary>
    public bool Buy(string nodeId, out string reason)
    {
        Tick();
        if (!CanEdit) { reason = Ready ? "Wait 10 seconds out of combat before spending points." : "Character tree unavailable."; return false; }
        if (!CanBuyNode(nodeId, out reason)) return false;
        var updated = Data!.Copy();
        if (!Model.Buy(updated, nodeId, Family, out reason)) return false;
        try { Save(updated); Data = updated; Bonuses = TreeBonuses.Calculate(Model, updated, Family); Revision++; return true; }
        catch (Exception ex) { _log.LogError($"Tree purchase not committed: {ex}"); reason = "Could not save; points were not spent."; return false; }
    }

    /// <summary>
    /// Checks run in order and the first failure sets the reason. Active nodes above the base tier
    /// also need the class-path gate node for the class at that tier. For Warrior,
    /// warrior_berserker and a MinimumTier that casts to 2, TierName gives "Warlord", and that
    /// class's path supplies the gate. A "?" name, or a class with no path entry, skips this check.
    /// </summary>
    public bool CanBuyNode(string nodeId, out string reason)
    {
        reason = "";
        TreeNode? node = null;
        foreach (var candidate in Model.Nodes)
            if (candidate.Id == nodeId) { node = candidate; break; }
        if (node == null) { reason = "Unknown skill node."; return false; }
        if (node.Kind == TreeNodeKind.Active && node.MinimumTier > AwakeningTier.Base &&
            AwakenedClassPaths.All.TryGetValue(
                ClassProgression.TierName(Family, Branch, (int)node.MinimumTier),
                out var classPath) &&
            (Data == null || Model.Rank(Data, classPath.Gate(node.Id)) == 0))
        {
            reason = "Learn the preceding class-path passive first.";
            return false;
        }
        if (node.MinimumTier > CurrentTier)
        {
            reason = $"Requires {node.MinimumTier} and MMO level {AwakeningRules.RequiredLevel(node.MinimumTier)}.";
            return false;
        }
        if (node.Id == "attack.ultimate" && Data?.IsUltimateQuestCompleted != true)
        {
            reason = "Complete the Mythic Ultimate quest first.";
            return false;
        }
        return Data != null && Model.CanBuy(Data, nodeId, Family, out reason);
    }

    /// <summary>
    /// Needs only Ready, not CanEdit, so combat does not block it. Bonuses are not recalculated,
    /// since only the quest flag changes.
    /// </summary>
    public bool SetUltimateQuestCompleted(bool completed, out string reason)
    {
        reason = "";
        Tick();
        if (!Ready) { reason = "Character tree unavailable."; return false; }
        var updated = Data!.Copy();
        updated.IsUltimateQuestCompleted = completed;
        try { Save(updated); Data = updated; Revision++; return true; }
        catch (Exception ex)
        {
            _log.LogError($"Ultimate quest flag not saved: {ex}");
            reason = "Could not save ultimate quest state.";
            return false;
        }
    }

    /// <summary>
    /// Clears every rank on a copy, so earned points and the highest level stay in the ledger.
    /// Bonuses are reset to empty rather than recalculated.
    /// </summary>
    public bool Reset(out string reason)
    {
        reason = "";
        Tick();
        if (!CanEdit) { reason = Ready ? "Wait 10 seconds out of combat before refunding points." : "Character tree unavailable."; return false; }
        var updated = Data!.Copy(); updated.Ranks.Clear();
        try { Save(updated); Data = updated; Bonuses = new(); Revision++; return true; }
        catch (Exception ex) { _log.LogError($"Tree reset not committed: {ex}"); reason = "Could not save reset."; return false; }
    }

    /// <summary>
    /// The reader does not detect byte-order marks, so a leading mark decodes as U+FEFF and is
    /// trimmed by hand. leaveOpen is true, so the caller still owns the stream.
    /// </summary>
    static TreeLedger ReadUtf8Ledger(Stream stream)
    {
        using var reader = new StreamReader(stream, LedgerUtf8, false, 1024, true);
        var text = reader.ReadToEnd().TrimStart('\uFEFF');
        using var buffer = new MemoryStream(LedgerUtf8.GetBytes(text));
        return (TreeLedger)new DataContractJsonSerializer(typeof(TreeLedger)).ReadObject(buffer)!;
    }

    /// <summary>
    /// Tries the main file and then its .bak copy, keeping only the first error. If the main file
    /// is missing, opening it throws and the loop falls through to the backup. Schemas 1 to 3 are
    /// migrated before validation, and a failure at either step moves on to the next candidate.
    /// </summary>
    TreeLedger Load(long id)
    {
        var path = Path.Combine(_directory, id + ".json");
        if (!File.Exists(path) && !File.Exists(path + ".bak"))
            return new TreeLedger { PlayerId = id };
        Exception? first = null;
        foreach (var candidate in new[] { path, path + ".bak" })
        {
            try
            {
                using var stream = File.OpenRead(candidate);
                var ledger = ReadUtf8Ledger(stream);
                if (ledger.Schema == 1)
                {
                    if (!Model.MigrateLegacy(ledger, id))
                        throw new InvalidDataException("Invalid legacy tree ledger.");
                    _log.LogInfo("Skill graph updated: previous investments refunded; earned points and highest level retained.");
                }
                else if (ledger.Schema == 2)
                {
                    if (!Model.MigratePrevious(ledger, id))
                        throw new InvalidDataException("Invalid previous tree ledger.");
                    _log.LogInfo("Awakening tree updated: previous investments refunded for the new tier gates and loadout graph.");
                }
                else if (ledger.Schema == 3)
                {
                    if (!Model.MigrateColumns(ledger, id))
                        throw new InvalidDataException("Invalid pre-column-fix tree ledger.");
                    _log.LogInfo("Skill columns corrected: misplaced or orphaned nodes refunded; valid investments retained.");
                }
                if (!Model.Validate(ledger, id))
                    throw new InvalidDataException("Invalid tree ledger.");
                if (candidate != path)
                    _log.LogWarning("Recovered tree ledger from its last-good backup.");
                return ledger;
            }
            catch (Exception ex) { first ??= ex; }
        }
        throw new InvalidDataException("Both tree ledger and backup failed validation.", first);
    }

    /// <summary>
    /// Writes the new content to a .tmp file and flushes it to disk before it takes the place of
    /// the main file, so the main path is replaced only by a fully written ledger.
    /// </summary>
    void Save(TreeLedger ledger)
    {
        if (!Model.Validate(ledger, ledger.PlayerId)) throw new InvalidDataException("Refusing to save invalid tree state.");
        Directory.CreateDirectory(_directory);
        var path = Path.Combine(_directory, ledger.PlayerId + ".json");
        var temp = path + ".tmp";
        using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            using (var writer = JsonReaderWriterFactory.CreateJsonWriter(stream, LedgerUtf8, false))
            {
                new DataContractJsonSerializer(typeof(TreeLedger)).WriteObject(writer, ledger);
                writer.Flush();
            }
            stream.Flush(true);
        }
        if (File.Exists(path))
        {
            // The current file becomes the backup only if it still reads and passes validation or
            // one of the migrations. Otherwise File.Replace is given no backup path, and any
            // existing .bak is left as it is. The migration calls may change old, but that object
            // is thrown away.
            bool lastGood = false;
            try
            {
                using var previous = File.OpenRead(path);
                var old = ReadUtf8Ledger(previous);
                lastGood = Model.Validate(old, ledger.PlayerId) ||
                    Model.MigrateLegacy(old, ledger.PlayerId) ||
                    Model.MigratePrevious(old, ledger.PlayerId) ||
                    Model.MigrateColumns(old, ledger.PlayerId);
            }
            catch { lastGood = false; }
            File.Replace(temp, path, lastGood ? path + ".bak" : null, true);
        }
        else File.Move(temp, path);
    }
}
