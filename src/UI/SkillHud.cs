/*
 * Draws a bottom-centre bar of five skill slots on Jotunn's front GUI canvas, showing icon,
 * hotkey, name, awakening tier, a radial cooldown sweep and the remaining seconds. The constructor
 * only binds config entries. The UI objects are built lazily on the first Tick where the bar
 * should show and the canvas exists. Tick is meant to be called repeatedly: it toggles visibility
 * on every call but refreshes position, scale and slot contents at most every 0.05 s of real time.
 * The fifth slot appears only once the tree rank "attack.ultimate" is above zero, and Dispose
 * destroys the built objects.
 */
using System;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using AlreLio.Skills;
using AlreLio.Compatibility;
using AlreLio.Tree;
using AlreLio.Runtime;

namespace AlreLio.UI
{
    internal sealed class SkillHud : IDisposable
    {
        private readonly SkillTreeService _tree;
        private readonly Func<int, string> _binding;
        private readonly Func<int, ActiveSkill> _resolve;
        /// <summary>
        /// Outside predicate. While it returns true the HUD is hidden.
        /// </summary>
        private readonly Func<bool> _hidden;
        private readonly ConfigEntry<bool> _enabled;
        private readonly ConfigEntry<float> _x, _y, _scale;
        private GameObject _root;
        private Sprite _white;
        /// <summary>
        /// All per-slot arrays are indexed by slot number minus one, from 0 to 4.
        /// </summary>
        private readonly Image[] _icons = new Image[5], _frames = new Image[5], _covers = new Image[5];
        private readonly Text[] _keys = new Text[5], _timers = new Text[5], _names = new Text[5], _tiers = new Text[5];
        /// <summary>
        /// The last skill shown in each slot. Icon, name and tier are rewritten only when the
        /// resolved skill changes by reference.
        /// </summary>
        private readonly ActiveSkill[] _assigned = new ActiveSkill[5];
        /// <summary>
        /// Real-time timestamp before which Tick skips refreshing contents.
        /// </summary>
        private double _nextUpdate;

        public SkillHud(ConfigFile config, SkillTreeService tree, Func<int, string> binding, Func<int, ActiveSkill> resolve, Func<bool> hidden)
        {
            _tree = tree; _binding = binding; _resolve = resolve; _hidden = hidden;
            _enabled = config.Bind("Skill HUD", "Enabled", true, "Show four standard slots plus the quest-unlocked Mythic slot, bindings and cooldowns.");
            _x = config.Bind("Skill HUD", "OffsetX", 0f, "Horizontal offset from bottom centre, in canvas units.");
            _y = config.Bind("Skill HUD", "OffsetY", 110f, "Vertical offset from bottom centre, in canvas units.");
            // Config rejects scale values outside 0.5 to 2.
            _scale = config.Bind("Skill HUD", "Scale", 1f, new ConfigDescription("HUD scale.", new AcceptableValueRange<float>(0.5f, 2f)));
        }

        /// <summary>
        /// Creates a child with an Image. raycastTarget is off so the HUD never intercepts mouse
        /// input.
        /// </summary>
        private static Image Box(Transform parent, string name, Vector2 position, Vector2 size)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            var r = (RectTransform)go.transform; r.anchoredPosition = position; r.sizeDelta = size;
            var image = go.GetComponent<Image>(); image.raycastTarget = false; return image;
        }

        /// <summary>
        /// Centred, gold-tinted text with a one-pixel black outline offset down and right. Rich
        /// text is off, so binding strings render literally.
        /// </summary>
        private static Text Label(Transform parent, Font font, Vector2 position, Vector2 size, int fontSize)
        {
            var go = new GameObject("Label", typeof(RectTransform), typeof(Text));
            go.transform.SetParent(parent, false);
            var r = (RectTransform)go.transform; r.anchoredPosition = position; r.sizeDelta = size;
            var text = go.GetComponent<Text>(); text.font = font; text.fontSize = fontSize; text.alignment = TextAnchor.MiddleCenter;
            text.color = new Color(1f, .89f, .6f); text.raycastTarget = false; text.supportRichText = false;
            var outline = go.AddComponent<Outline>(); outline.effectColor = Color.black; outline.effectDistance = new Vector2(1f, -1f);
            return text;
        }

        private void Build()
        {
            _root = new GameObject("HESS_SkillHUD", typeof(RectTransform));
            _root.transform.SetParent(GUIManager.CustomGUIFront.transform, false);
            BetterUiCompatibility.ApplyCanvas(_root, false);
            // Anchored at the bottom centre of the parent. Tick sets the offset from the config
            // each refresh.
            var root = (RectTransform)_root.transform; root.anchorMin = root.anchorMax = new Vector2(.5f, 0f); root.sizeDelta = new Vector2(430f, 100f);
            var font = Resources.GetBuiltinResource<Font>("Arial.ttf");
            // Destroys the previous sprite before making a new one, so a rebuild does not leave
            // the old sprite behind.
            if (_white != null) UnityEngine.Object.Destroy(_white);
            // Full-size sprite over Unity's built-in white texture, pivot centred, used as the
            // fill for the cooldown covers.
            _white = Sprite.Create(Texture2D.whiteTexture, new Rect(0f, 0f, Texture2D.whiteTexture.width, Texture2D.whiteTexture.height), Vector2.one * .5f);
            for (int i = 0; i < 5; i++)
            {
                // x = (i - 2) × 84 places the five 66-unit frames at -168, -84, 0, 84 and 168,
                // centred on the root.
                _frames[i] = Box(root, "Slot" + (i + 1), new Vector2((i - 2f) * 84f, 0f), new Vector2(66f, 66f));
                _icons[i] = Box(_frames[i].transform, "Icon", Vector2.zero, new Vector2(60f, 60f));
                // Black at 75% alpha, filling radially from the top. Tick sets fillAmount to the
                // fraction of cooldown left.
                _covers[i] = Box(_frames[i].transform, "Cooldown", Vector2.zero, new Vector2(60f, 60f));
                _covers[i].sprite = _white; _covers[i].type = Image.Type.Filled; _covers[i].fillMethod = Image.FillMethod.Radial360;
                _covers[i].fillOrigin = (int)Image.Origin360.Top; _covers[i].color = new Color(0f, 0f, 0f, .75f);
                _timers[i] = Label(_frames[i].transform, font, Vector2.zero, new Vector2(64f, 30f), 20);
                _keys[i] = Label(_frames[i].transform, font, new Vector2(0f, -44f), new Vector2(82f, 25f), 13);
                _names[i] = Label(_frames[i].transform, font, new Vector2(0f, 49f), new Vector2(82f, 34f), 10);
                _tiers[i] = Label(_frames[i].transform, font, new Vector2(22f, 22f), new Vector2(20f, 18f), 12);
                // Resets each slot to the empty state. Slot 5 reads "Mythic" until a skill is
                // assigned.
                _assigned[i] = null; _icons[i].sprite = SkillVisualAssets.Menu; _names[i].text = i == 4 ? "Mythic" : "Unassigned";
            }
        }

        public void Tick()
        {
            var player = Player.m_localPlayer;
            bool show = _enabled.Value && player != null && !player.IsDead() && !player.InCutscene() && !player.IsTeleporting()
                && _tree.Ready && !_hidden();
            if (_root == null)
            {
                // Nothing is built while the bar would stay hidden or before the front canvas
                // exists.
                if (!show || GUIManager.CustomGUIFront == null) return;
                Build();
            }
            // Runs on every call, even when the refresh below is throttled, so hiding takes effect
            // at once.
            _root.SetActive(show);
            if (!show || Time.realtimeSinceStartupAsDouble < _nextUpdate) return;
            // A 0.05 s interval caps refreshes at about 20 per second.
            _nextUpdate = Time.realtimeSinceStartupAsDouble + .05;
            var r = (RectTransform)_root.transform;
            r.anchoredPosition = new Vector2(_x.Value, _y.Value);
            // With BetterUI loaded, scale goes through its parent-relative helper multiplied by
            // its screen scale. Otherwise the config scale is used directly.
            r.localScale = BetterUiCompatibility.IsLoaded && r.parent != null
                ? BetterUiCompatibility.ScaleInParent(r.parent, _scale.Value * BetterUiCompatibility.ScreenScale)
                : Vector3.one * _scale.Value;
            for (int slot = 1; slot <= 5; slot++)
            {
                // Slot 5 is shown only when tree data exists and "attack.ultimate" has at least
                // one rank.
                bool visible = slot <= 4 ||
                    (_tree.Data != null && _tree.Model.Rank(_tree.Data, "attack.ultimate") > 0);
                _frames[slot-1].gameObject.SetActive(visible);
                if (!visible) continue;
                var skill = _resolve(slot);
                if (_assigned[slot-1] != skill)
                {
                    _assigned[slot-1] = skill;
                    _icons[slot-1].sprite = skill == null ? SkillVisualAssets.Menu : SkillVisualAssets.Icon(skill);
                    _names[slot-1].text = skill?.DisplayName ?? (slot == 5 ? "Mythic" : "Unassigned");
                    _tiers[slot-1].text = skill == null ? "" : skill.Tier == AwakeningTier.FirstAwake ? "I" :
                        skill.Tier == AwakeningTier.SecondAwake ? "II" :
                        skill.Tier == AwakeningTier.MythicAwake ? "M" : "";
                }
                // Shortens binding text, for example "Blocking + Mouse 5" becomes "Block+M5".
                _keys[slot-1].text = _binding(slot).Replace("Blocking + ", "Block+").Replace("Mouse 5", "M5").Replace("Mouse 4", "M4");
                // A slot is ready only when it has a skill, that skill's config switch is on, and
                // the tree has unlocked it.
                bool ready = skill != null && skill.Enabled.Value && _tree.IsSkillUnlocked(skill);
                // Cooldown is tracked per player id. An empty slot counts as zero remaining.
                double remaining = skill?.RemainingCooldown(player.GetPlayerID()) ?? 0d;
                float stamina = skill == null ? 0f : skill.StaminaCost.Value * (skill.StaminaCostScale?.Invoke() ?? 1f);
                float eitr = skill == null ? 0f : skill.EitrCost.Value * (skill.EitrCostScale?.Invoke() ?? 1f);
                // Compares current stamina and eitr with the same scaled costs the Compendium
                // shows. Cooldown is not part of this check.
                bool usable = skill != null && player.GetStamina() >= stamina && player.GetEitr() >= eitr;
                // Grey when not ready, white when affordable, reddish when ready but unaffordable.
                _icons[slot-1].color = !ready ? new Color(.32f, .32f, .32f) : usable ? Color.white : new Color(1f, .45f, .4f);
                // Frame hue comes from the skill's family, or the tree's family for an empty slot,
                // with gray as the fallback.
                var frame = ClassFamilyColors.For(skill?.Family ?? _tree.Family, Color.gray);
                // Alpha order: 0.4 not ready, 0.55 cooling down, 1 usable, 0.7 unaffordable.
                frame.a = !ready ? .4f : remaining > 0 ? .55f : usable ? 1f : .7f; _frames[slot-1].color = frame;
                // Fill is remaining / cooldown, clamped to 0–1. For example, 3 s left of 12 s
                // gives 0.25. A cooldown of zero gives 0 and avoids dividing by zero.
                _covers[slot-1].fillAmount = ready && skill != null && skill.Cooldown.Value > 0
                    ? Mathf.Clamp01((float)remaining / skill.Cooldown.Value) : 0f;
                // Rounded up, so 2.1 s left shows "3".
                _timers[slot-1].text = !ready ? "LOCK" : remaining > 0 ? Math.Ceiling(remaining).ToString("0") : "";
            }
        }

        public void Dispose()
        {
            // Destroying the root also removes every slot object built under it.
            if (_root != null) UnityEngine.Object.Destroy(_root);
            if (_white != null) UnityEngine.Object.Destroy(_white);
            _root = null;
        }
    }
}
