/*
 * Turns configured key presses into active skill casts for the local player, and stops weapon
 * attacks from firing on those same keys. The constructor binds three shortcuts, stores itself in
 * a static field, and patches Humanoid.StartAttack with a prefix that reads that field. Tick must
 * then run every frame: it checks the input gates, maps the pressed keys and blocking state to a
 * slot, resolves that slot's skill through the loadout and casts it. Skill effects and host
 * coroutines are cleared whenever the local player, its class family or its life state changes,
 * and again on Dispose.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using AlreLio;
using AlreLio.Compatibility;
using AlreLio.Skills;
using AlreLio.Tree;
using UnityEngine;
namespace AlreLio.Runtime
{
    internal sealed class BaseSkillController : IDisposable
    {
        /// <summary>
        /// Read by the static Harmony prefix, which has no other way to reach the controller.
        /// </summary>
        private static BaseSkillController _instance;
        private readonly AlreLioPlugin _host;
        private readonly IClassStateProvider _classes;
        private readonly IReadOnlyList<ActiveSkill> _skills;
        private readonly Func<bool> _menuOpen;
        private readonly ConfigEntry<KeyboardShortcut> _first;
        private readonly ConfigEntry<KeyboardShortcut> _second;
        private readonly ConfigEntry<KeyboardShortcut> _ultimate;
        private readonly Harmony _harmony;
        private readonly SkillTreeService _tree;
        private readonly SkillLoadoutService _loadout;
        /// <summary>
        /// Player and family from the previous Tick; a change in either triggers cleanup of the old
        /// owner's effects.
        /// </summary>
        private Player _owner;
        /// <summary>
        /// Real-time timestamps in seconds: casts are refused until _actionReady, and error
        /// messages are held back until _messageReady.
        /// </summary>
        private double _actionReady;
        private double _messageReady;
        private string _family = "";

        public BaseSkillController(ConfigFile config, AlreLioPlugin host, IClassStateProvider classes, IReadOnlyList<ActiveSkill> skills, Func<bool> menuOpen, SkillTreeService tree, SkillLoadoutService loadout)
        {
            _host = host; _classes = classes; _skills = skills; _menuOpen = menuOpen; _tree = tree; _loadout = loadout;
            _first = config.Bind("Controls", "Skill1", new KeyboardShortcut(KeyCode.Mouse3), "Physical Mouse 4. While blocking, routes exclusively to Skill 3.");
            _second = config.Bind("Controls", "Skill2", new KeyboardShortcut(KeyCode.Mouse4), "Physical Mouse 5. While blocking, routes exclusively to Skill 4.");
            // A Skill2 saved as Mouse2 or Mouse3 is reset to Mouse4, and Skill1 is first moved
            // from Mouse4 to Mouse3 if needed, so the two skills never share a side button.
            if (_second.Value.Equals(new KeyboardShortcut(KeyCode.Mouse2)) || _second.Value.Equals(new KeyboardShortcut(KeyCode.Mouse3))) { if (_first.Value.Equals(new KeyboardShortcut(KeyCode.Mouse4))) _first.Value = new KeyboardShortcut(KeyCode.Mouse3); _second.Value = new KeyboardShortcut(KeyCode.Mouse4); }
            _ultimate = config.Bind("Controls", "UltimateSkill", new KeyboardShortcut(KeyCode.Z), "Dedicated Mythic Ultimate (Slot 5). Default: Z.");
            // A saved ultimate key of G is replaced by Z.
            if (_ultimate.Value.Equals(new KeyboardShortcut(KeyCode.G))) _ultimate.Value = new KeyboardShortcut(KeyCode.Z);
            // The instance is published before patching, so Dispose in the catch below also
            // removes the patch.
            _harmony = new Harmony("com.obvinia.valheim.epicskillsystem.base-input"); _instance = this;
            // A missing StartAttack overload throws; the catch disposes the partly built
            // controller and rethrows, so construction fails as a whole.
            try { MethodInfo method = AccessTools.Method(typeof(Humanoid), "StartAttack", new[] { typeof(Character), typeof(bool) }); if (method == null) throw new MissingMethodException("Humanoid.StartAttack(Character,bool)"); _harmony.Patch(method, prefix: new HarmonyMethod(typeof(BaseSkillController), nameof(BeforeWeaponAttack))); }
            catch { Dispose(); throw; }
        }
        /// <summary>
        /// Slot 5 shows the ultimate key, slots 1 and 3 show Skill1's key, and other slots show
        /// Skill2's key, with slots 3 and 4 prefixed by "Blocking + ". Unity's Mouse3 and Mouse4
        /// are shown as the physical buttons, so Mouse3 reads as "Mouse 4".
        /// </summary>
        public string BindingLabel(int slot)
        {
            if (slot == 5) return _ultimate.Value.ToString();
            string prefix = slot > 2 ? "Blocking + " : "";
            return prefix + (slot == 1 || slot == 3 ? _first.Value : _second.Value).ToString().Replace("Mouse4", "Mouse 5").Replace("Mouse3", "Mouse 4");
        }
        /// <summary>
        /// Returns null when there is no local player or its class state can't be read.
        /// </summary>
        public ActiveSkill AssignedSkill(int slot)
        {
            Player p = Player.m_localPlayer;
            if (p == null || !_classes.TryRead(p, out ClassState state)) return null;
            return _loadout.Resolve((SkillSlot)slot, state);
        }
        /// <summary>
        /// Passes only for the local, owning, living player who is not in a cutscene, teleport,
        /// dodge or stagger, and only while no menu, class menu, console, focused chat, text input,
        /// inventory or map is open.
        /// </summary>
        private bool InputAllowed(Player player)
        {
            return player != null && player == Player.m_localPlayer && player.IsOwner() && !player.IsDead() && !player.InCutscene() && !player.IsTeleporting() && !player.InDodge() && !player.IsStaggering() && !_menuOpen() && !_classes.IsClassMenuOpen && !Console.IsVisible() && (Chat.instance == null || !Chat.instance.HasFocus()) && !TextInput.IsVisible() && !Menu.IsVisible() && !InventoryGui.IsVisible() && !Minimap.IsOpen();
        }
        /// <summary>
        /// Harmony prefix: returning true lets the weapon attack run. It returns false, cancelling
        /// the attack, only when a gated local player holds the Skill1 or Skill2 key and has a
        /// readable class whose family isn't "None", so a skill press doesn't also swing the
        /// weapon.
        /// </summary>
        private static bool BeforeWeaponAttack(Humanoid __instance)
        {
            BaseSkillController c = _instance; Player p;
            if (c == null || !(__instance is Player) || !c.InputAllowed(p = (Player)__instance) || (!c._first.Value.IsDown() && !c._second.Value.IsDown())) return true;
            return !c._classes.TryRead(p, out ClassState state) || state.Family == "None";
        }
        public void Tick()
        {
            Player p = Player.m_localPlayer; ClassState state = default; bool classReady = p != null && _classes.TryRead(p, out state);
            // Runs on a player or family switch, and on every Tick while the player is missing or
            // dead.
            string family = classReady ? state.Family : ""; if (_owner != p || _family != family || p == null || p.IsDead()) { ClearEffects(_owner); _host.StopAllCoroutines(); _owner = p; _family = family; }
            if (p == null || !InputAllowed(p) || !classReady) return;
            // Slot 0 means no skill was requested this frame.
            bool haveFirst = _first.Value.IsDown(), haveSecond = _second.Value.IsDown(), haveUltimate = _ultimate.Value.IsDown(); int slot = SkillRules.ResolveSlot(haveFirst, haveSecond, p.IsBlocking(), haveUltimate); if (slot == 0) return;
            string error = ""; double now = Time.realtimeSinceStartupAsDouble;
            // The first failing check wins: identical Skill1/Skill2 bindings, an unready tree,
            // recovery, then a missing or failing skill. A successful cast at 10.0 blocks further
            // casts until 10.6.
            if (_first.Value.Equals(_second.Value)) error = "Skill 1 and Skill 2 must use different controls.";
            else if (!_tree.Ready) error = "Skill tree unavailable.";
            else if (now < _actionReady) error = "Skill recovery is active.";
            else { ActiveSkill skill = _loadout.Resolve((SkillSlot)slot, state); if (skill == null) error = "No skill assigned for this class."; else if (skill.TryCast(p, _classes, out error)) _actionReady = now + .6; }
            // At most one center-screen error per second, so a held key doesn't flood the HUD.
            if (error.Length > 0 && now >= _messageReady) { p.Message(MessageHud.MessageType.Center, error); _messageReady = now + 1; }
        }
        /// <summary>
        /// Removes only BaseSkillEffect instances; the list is copied first so removals don't
        /// change the collection being enumerated.
        /// </summary>
        private static void ClearEffects(Player player)
        {
            if (player == null) return;
            foreach (var e in new List<StatusEffect>(player.GetSEMan().GetStatusEffects())) if (e is BaseSkillEffect) player.GetSEMan().RemoveStatusEffect(e, false);
        }
        /// <summary>
        /// Unpatches when this is the published instance or none is published, and clears the
        /// static field only if it still points here.
        /// </summary>
        public void Dispose() { if (_instance == this || _instance == null) _harmony.UnpatchSelf(); if (_instance == this) _instance = null; ClearEffects(_owner); _host.StopAllCoroutines(); }
    }
}
