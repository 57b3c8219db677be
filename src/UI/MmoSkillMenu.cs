/*
 * Adds a Skills button to the MMO mod's navigation bar and a full-screen skill-tree panel to its
 * canvas. It reaches the MMO and class-system UI through reflection and Harmony postfixes, and the
 * constructor throws if any expected field or method is missing or has the wrong type. Because the
 * postfixes are static, they reach the live menu through the static `_current`. Navigation init
 * re-attaches the button. Other MMO menus close the panel, and altar or awakening events rebuild
 * the tree and adjust HUD hiding. The owner must call `Tick` regularly, so the panel closes when
 * it should and refreshes while open.
 */
using BepInEx.Logging;
using HarmonyLib;
using System;
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using System.Reflection;
using AlreLio.Compatibility; using AlreLio.Skills; using AlreLio.Tree;

namespace AlreLio.UI;

/// <summary>Integrates the skill tree into WackyEpicMMOSystem's navigation bar.</summary>
internal sealed class MmoSkillMenu : IDisposable {
    /// <summary>
    /// Static postfixes have no instance, so they act on the menu stored here. It is set before any
    /// patch is applied, so every patched call lands on this instance.
    /// </summary>
    private static MmoSkillMenu _current;
    private readonly Harmony _harmony;
    private readonly ManualLogSource _log;
    private readonly IClassStateProvider _classes;
    private readonly System.Collections.Generic.IReadOnlyList<ActiveSkill> _skills;
    /// <summary>
    /// These are read again on every Attach instead of being cached as objects, because the MMO UI
    /// can rebuild its GameObjects, and a stale reference would point at destroyed ones.
    /// </summary>
    private readonly FieldInfo _rootField, _navigationField, _templateField;
    private readonly Func<bool> _visible;
    /// <summary>
    /// Both stay null until Attach succeeds and become null again after RemoveObjects; IsOpen and
    /// Tick depend on that.
    /// </summary>
    private GameObject _button, _panel;
    /// <summary>
    /// This is the realtime in seconds after which Tick may refresh the open panel again.
    /// </summary>
    private double _nextRefresh;
    private readonly SkillTreeService _tree; private readonly Runtime.SkillLoadoutService _loadout;
    private readonly MmoHudVisibility _hud;
    private SkillTreeView _treeView;
    /// <summary>
    /// Holds the original anchored positions of the sibling buttons that LayoutButton shifted, so
    /// RemoveObjects can put them back.
    /// </summary>
    private readonly List<(RectTransform transform, Vector2 position)> _moved = new();
    public bool IsOpen => _panel != null && _panel.activeInHierarchy;
    public bool IsMmoVisible => _visible();
    /// <summary>
    /// Maps a loadout slot to a key label; if it is unset, the tree view receives an empty string.
    /// </summary>
    public Func<int, string> BindingLabel { get; set; }

    public MmoSkillMenu(Assembly assembly, Assembly classAssembly, IClassStateProvider classes, System.Collections.Generic.IReadOnlyList<ActiveSkill> skills, ManualLogSource log,
        SkillTreeService tree, Runtime.SkillLoadoutService loadout) { _classes = classes; _skills = skills; _loadout = loadout; _log = log; _tree = tree; _hud = new MmoHudVisibility(assembly);
        Type type = assembly.GetType("EpicMMOSystem.MyUI", true);
        _rootField = RequireField(type, "UI", typeof(GameObject), BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
        _navigationField = RequireField(type, "navigationPanel", typeof(GameObject), BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
        _templateField = RequireField(type, "buttonFriendsList", typeof(Transform), BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
        MethodInfo visible = RequireMethod(type, "IsPanelVisible", typeof(bool), BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
        // Binding the delegate once means IsMmoVisible avoids a reflection call on every Tick.
        _visible = (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), visible);
        MethodInfo init = RequireMethod(type, "InitNavigationPanel", typeof(void), BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
        var menuMethods = new List<MethodInfo>();
        // Each of these MMO actions gets the AfterOtherMenu postfix, so opening any other MMO
        // panel closes the skill panel.
        foreach (string name in new[] { "Hide", "CloseAllUI", "ClickButtonLevelSystem", "ClickButtonFriendsList",
                "ClickButtonButtonGuilds", "ClickQuestPanel", "ClickProfessionsPanel" }) {
            menuMethods.Add(RequireMethod(type, name, typeof(void), BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static));
        }
        // Every instance uses the same Harmony id, which is why Dispose unpatches only when no
        // menu is current.
        _harmony = new Harmony("com.obvinia.valheim.epicskillsystem.mmo-menu");
        _current = this;
        // If any patch or lookup fails, Dispose clears `_current`, unpatches and removes objects,
        // and the exception is then rethrown to the caller.
        try {
            _harmony.Patch(init, postfix: new HarmonyMethod(typeof(MmoSkillMenu), nameof(AfterNavigationInit)));
            foreach (MethodInfo method in menuMethods)
                _harmony.Patch(method, postfix: new HarmonyMethod(typeof(MmoSkillMenu), nameof(AfterOtherMenu)));
            var altarEvents = classAssembly.GetType("ObviniaEpicClassSystem.Core.ClassEvents", true);
            var completed = altarEvents.GetMethod("RaiseAwakeningCompleted", BindingFlags.NonPublic | BindingFlags.Static)
                ?? throw new MissingMethodException(altarEvents.FullName, "RaiseAwakeningCompleted");
            _harmony.Patch(completed, postfix: new HarmonyMethod(typeof(MmoSkillMenu), nameof(AfterAwakeningCompleted)));

            var altarType = classAssembly.GetType("ObviniaEpicClassSystem.UI.ClassAltarUI", true);
            var altarOpen = altarType.GetMethod("Open", BindingFlags.Public | BindingFlags.Static, null,
                new[] { typeof(Player) }, null)
                ?? throw new MissingMethodException(altarType.FullName, "Open(Player)");
            _harmony.Patch(altarOpen, postfix: new HarmonyMethod(typeof(MmoSkillMenu), nameof(AfterAltarOpen)));
            var altarClose = altarType.GetMethod("CloseImmediate", BindingFlags.NonPublic | BindingFlags.Static)
                ?? throw new MissingMethodException(altarType.FullName, "CloseImmediate");
            _harmony.Patch(altarClose, postfix: new HarmonyMethod(typeof(MmoSkillMenu), nameof(AfterAltarClose)));
            // This attaches at once in case the navigation was already built before the init
            // postfix was installed.
            AttachSafely();
        } catch { Dispose(); throw; }
    }
    private static FieldInfo RequireField(Type type, string name, Type expected, BindingFlags flags) {
        FieldInfo field = type.GetField(name, flags) ?? throw new MissingFieldException(type.FullName, name);
        // The field type must match exactly, not merely be assignable, so a field of a derived
        // type is rejected.
        if (field.FieldType != expected) throw new InvalidOperationException($"Unsupported MMO field: {name}");
        return field;
    }
    private static MethodInfo RequireMethod(Type type, string name, Type expected, BindingFlags flags) {
        // Passing Type.EmptyTypes matches only parameterless overloads.
        MethodInfo method = type.GetMethod(name, flags, null, Type.EmptyTypes, null) ?? throw new MissingMethodException(type.FullName, name);
        if (method.ReturnType != expected) throw new InvalidOperationException($"Unsupported MMO method: {name}");
        return method;
    }
    private static void AfterNavigationInit() {
        // After the MMO rebuilds its navigation, the button is re-attached and HUD hiding is
        // re-applied with a forced refresh.
        _current?.AttachSafely(); _current?._hud.SetHidden(_current.IsOpen || _current._classes.IsClassMenuOpen, _current._panel, refresh: true);
    }
    private static void AfterAltarOpen() {
        AfterAwakeningCompleted();
        // The altar always hides the HUD, whatever state the skill panel is in.
        _current?._hud.SetHidden(true, _current._panel, refresh: true);
    }
    private static void AfterAltarClose() {
        // On altar close, the HUD stays hidden only if the skill panel is open; class-menu state
        // is not consulted here.
        _current?._hud.SetHidden(_current.IsOpen, _current._panel, refresh: false);
    }
    private static void AfterAwakeningCompleted() {
        // Errors are logged, not thrown, so a UI failure cannot break the patched class-system
        // method.
        try { _current?.RebuildSkillTree(); }
        catch (Exception exception) { _current?._log.LogError($"Awakening skill UI refresh failed: {exception}"); }
    }
    public void RebuildSkillTree() {
        // Before Attach has built a view, only the tree service's class state is refreshed.
        if (_treeView != null) _treeView.RebuildSkillTree();
        else _tree.RefreshClassState();
    }
    private static void AfterOtherMenu() => _current?.Close();
    /// <summary>
    /// A failed Attach leaves no half-built objects behind; the error is logged because its callers
    /// are the constructor and a postfix.
    /// </summary>
    private void AttachSafely() { try { Attach(); } catch (Exception exception) { RemoveObjects(); _log.LogError($"Could not attach Skills to MMO navigation: {exception}"); } }

    private void Attach() {
        GameObject root = _rootField.GetValue(null) as GameObject, navigation = _navigationField.GetValue(null) as GameObject;
        Transform template = _templateField.GetValue(null) as Transform;
        // If any MMO object is missing, this returns without changes and tries again on the next
        // navigation init.
        if (root == null || navigation == null || template == null) return;
        // If the button is already under the current navigation parent, this returns, so repeated
        // init postfixes stay idempotent; a new parent means the old objects are removed and
        // rebuilt.
        if (_button != null && _button.transform.parent == template.parent) return;
        RemoveObjects();

        _button = UnityEngine.Object.Instantiate(template.gameObject, template.parent, false);
        _button.name = "HESS_ButtonSkills";
        var button = _button.GetComponent<Button>() ?? throw new InvalidOperationException("MMO button template has no Button.");
        // A fresh click event drops every listener copied from the cloned template button.
        button.onClick = new Button.ButtonClickedEvent();
        button.onClick.AddListener(Toggle);
        if (button.targetGraphic is Image graphic) { graphic.sprite = SkillVisualAssets.Menu; graphic.type = Image.Type.Simple; graphic.preserveAspect = true; graphic.color = Color.white; }
        // The template's child objects are hidden, so only the menu sprite shows.
        foreach (Transform child in _button.transform) child.gameObject.SetActive(false);
        _button.SetActive(true); _button.transform.SetAsLastSibling(); LayoutButton(template.parent);

        Transform canvas = root.transform.Find("Canvas") ?? throw new InvalidOperationException("MMO Canvas is missing.");
        _panel = new GameObject("HESS_SkillMenu", typeof(RectTransform), typeof(Image));
        _panel.transform.SetParent(canvas, false);
        // The panel is stretched to fill the MMO canvas exactly.
        var rect = (RectTransform)_panel.transform; rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one; rect.offsetMin = rect.offsetMax = Vector2.zero; rect.localScale = Vector3.one;
        ApplyCompatibility();
        var background = _panel.GetComponent<Image>();
        background.sprite = SkillVisualAssets.BlurredBackground; background.type = Image.Type.Simple; background.preserveAspect = false; background.color = Color.white;
        var darken = new GameObject("BackgroundDarken", typeof(RectTransform), typeof(Image), typeof(CanvasGroup));
        darken.transform.SetParent(_panel.transform, false);
        var darkenRect = (RectTransform)darken.transform;
        darkenRect.anchorMin = Vector2.zero; darkenRect.anchorMax = Vector2.one; darkenRect.offsetMin = darkenRect.offsetMax = Vector2.zero;
        // This darkening layer is 75% black and ignores raycasts, so clicks reach the tree view
        // above it.
        var opaque = darken.GetComponent<Image>(); opaque.color = new Color(0f, 0f, 0f, 0.75f); opaque.raycastTarget = false;
        var fade = darken.GetComponent<CanvasGroup>(); fade.alpha = 1f; fade.interactable = false; fade.blocksRaycasts = false;
        var vignette = new GameObject("TreeVignette", typeof(RectTransform), typeof(TreeVignetteGraphic));
        vignette.transform.SetParent(_panel.transform, false);
        var vignetteRect = (RectTransform)vignette.transform;
        vignetteRect.anchorMin = Vector2.zero; vignetteRect.anchorMax = Vector2.one; vignetteRect.offsetMin = vignetteRect.offsetMax = Vector2.zero;
        vignette.GetComponent<TreeVignetteGraphic>().raycastTarget = false;

        Text source = root.GetComponentInChildren<Text>(true);
        // The MMO's own font is reused when one is found; otherwise the built-in Arial is used.
        Font font = source != null && source.font != null ? source.font : Resources.GetBuiltinResource<Font>("Arial.ttf");
        _treeView = new SkillTreeView(_panel.transform, _tree, _skills, _loadout, font, slot => BindingLabel?.Invoke(slot) ?? "", Close);
        // The panel starts hidden, and only Toggle opens it.
        _panel.SetActive(false); _log.LogInfo("Skills button attached to WackyEpicMMOSystem navigation.");
    }

    private Text CreateText(Transform parent, string name, string value, Vector2 position, Vector2 size, int fontSize) {
        var gameObject = new GameObject(name, typeof(RectTransform), typeof(Text)); gameObject.transform.SetParent(parent, false);
        var rect = (RectTransform)gameObject.transform; rect.sizeDelta = size; rect.anchoredPosition = position;
        var text = gameObject.GetComponent<Text>(); var root = _rootField.GetValue(null) as GameObject;
        Text source = root != null ? root.GetComponentInChildren<Text>(true) : null;
        text.font = source != null && source.font != null ? source.font : Resources.GetBuiltinResource<Font>("Arial.ttf");
        text.text = value; text.fontSize = fontSize; text.color = new Color(.95f, .82f, .57f); text.alignment = TextAnchor.MiddleCenter;
        text.raycastTarget = false; text.supportRichText = false; return text;
    }

    private void LayoutButton(Transform parent) {
        // When the parent has a layout group, that group positions the new button, and the layout
        // is only marked for rebuild.
        if (parent.GetComponent<LayoutGroup>() != null) { LayoutRebuilder.MarkLayoutForRebuild((RectTransform)parent); return; }
        var buttons = new List<RectTransform>();
        foreach (Transform child in parent) {
            if (!child.gameObject.activeSelf || child.GetComponent<Button>() == null) continue;
            if (child is RectTransform rect) buttons.Add(rect);
        }
        // With fewer than two active buttons, or a parent that is not a RectTransform, nothing is
        // spread.
        if (buttons.Count < 2 || parent is not RectTransform area) return;
        float width = area.rect.width;
        // Before layout, the width can be zero, so it is estimated. For example, four buttons 100
        // wide give 400 + 16 × 3 = 448.
        if (width <= 0f) width = ((RectTransform)_button.transform).rect.width * buttons.Count + 16 * (buttons.Count - 1);
        float step = width / buttons.Count;
        for (int i = 0; i < buttons.Count; i++) {
            RectTransform rect = buttons[i];
            // Only siblings are recorded, because the skill button itself is destroyed on removal.
            if (rect.gameObject != _button) _moved.Add((rect, rect.anchoredPosition));
            // The buttons are spaced evenly by centre. A width of 400 with four buttons gives a
            // step of 100 and centres at xMin + 50, 150, 250 and 350. The offset is the target
            // minus the button's anchor reference point.
            float target = area.rect.xMin + step * (i + .5f);
            float current = area.rect.xMin + width * Mathf.Lerp(rect.anchorMin.x, rect.anchorMax.x, rect.pivot.x);
            rect.anchoredPosition = new Vector2(target - current, rect.anchoredPosition.y);
        }
    }

    private void Toggle() {
        // Toggling is refused when there is no local player, or while the class menu is open.
        if (_panel == null || Player.m_localPlayer == null || _classes.IsClassMenuOpen) return;
        _panel.SetActive(!_panel.activeSelf); ApplyCompatibility(); _hud.SetHidden(IsOpen || _classes.IsClassMenuOpen, _panel);
        if (_panel.activeSelf) {
            // This hides the MMO's own panels so they do not overlap; a field that is missing is
            // skipped through the null-conditional.
            foreach (string sibling in new[] { "levelSystemPanel", "friendsListPanel" }) {
                var field = _rootField.DeclaringType.GetField(sibling, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                (field?.GetValue(null) as GameObject)?.SetActive(false);
            }
            // The panel is brought to the front, then rebuilt and refreshed at once rather than
            // waiting for the next Tick.
            _panel.transform.SetAsLastSibling(); RebuildSkillTree(); Refresh();
        }
    }
    public void Tick() {
        // The HUD state is updated every Tick, even before Attach has created a panel.
        _hud.SetHidden(IsOpen || _classes.IsClassMenuOpen, _panel);
        if (_panel == null) return;
        Player player = Player.m_localPlayer;
        // The panel auto-closes when the MMO UI is hidden, the player is missing, dead or
        // teleporting, or the class menu opens.
        if (!IsMmoVisible || player == null || player.IsDead() || player.IsTeleporting() || _classes.IsClassMenuOpen) { Close(); return; }
        // Refresh runs at most every 0.5 s of real time, unaffected by time scale or pauses.
        if (IsOpen && Time.realtimeSinceStartupAsDouble >= _nextRefresh) { _nextRefresh = Time.realtimeSinceStartupAsDouble + 0.5; Refresh(); }
    }
    private void ApplyCompatibility() {
        if (_panel == null) return;
        BetterUiCompatibility.ApplyCanvas(_panel, interactive: true);
        BetterUiCompatibility.FitToScreen((RectTransform)_panel.transform);
    }
    private void Refresh() { ApplyCompatibility(); _treeView?.Tick(); }

    /// <summary>
    /// After closing, the HUD stays hidden only while the class menu is open.
    /// </summary>
    private void Close() { ApplyCompatibility(); if (_panel != null) _panel.SetActive(false); _hud.SetHidden(_classes.IsClassMenuOpen, _panel); }
    private void RemoveObjects() {
        // Transforms that have been destroyed compare equal to null in Unity, so they are skipped.
        foreach (var moved in _moved) if (moved.transform != null) moved.transform.anchoredPosition = moved.position;
        _moved.Clear();
        if (_button != null) UnityEngine.Object.Destroy(_button);
        if (_panel != null) UnityEngine.Object.Destroy(_panel);
        // Clearing the view makes RebuildSkillTree fall back to refreshing the service until the
        // next Attach.
        _button = _panel = null; _treeView = null;
    }
    /// <summary>
    /// UnpatchSelf removes every patch made under this Harmony id, so it runs only when no newer
    /// menu is current.
    /// </summary>
    public void Dispose() { if (_current == this) _current = null; if (_current == null) _harmony.UnpatchSelf(); _hud.Dispose(); RemoveObjects(); }
}
