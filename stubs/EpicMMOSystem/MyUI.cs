// Stand-in for EpicMMOSystem.MyUI: the MMO menu (a canvas with a navigation bar of section buttons
// above the level and friends panels) and the experience bar on the HUD. Nothing is drawn; the
// objects, their active states and texts are what a player would see.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace EpicMMOSystem
{
    public static class MyUI
    {
        public static GameObject UI;
        public static GameObject navigationPanel;
        public static Transform buttonFriendsList;
        public static GameObject levelSystemPanel;
        public static GameObject friendsListPanel;
        public static GameObject expPanelRoot;
        public static GameObject expPanelBackground;
        private static Button[] _buttons;
        private static Text _levelText, _hudText;

        /// <summary>Opens the menu on the level panel, building it the first time, and sets up its navigation.</summary>
        public static void Show()
        {
            if (UI == null) Build();
            UI.SetActive(true);
            ShowPanel(levelSystemPanel);
            InitNavigationPanel();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsPanelVisible() => UI != null && UI.activeSelf;

        /// <summary>Wires each navigation button to its section and shows the bar.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void InitNavigationPanel()
        {
            if (navigationPanel == null) return;
            UnityAction[] actions = { ClickButtonLevelSystem, ClickButtonFriendsList, ClickButtonButtonGuilds, ClickQuestPanel, ClickProfessionsPanel };
            for (int i = 0; i < _buttons.Length; i++)
            {
                _buttons[i].onClick.RemoveAllListeners();
                _buttons[i].onClick.AddListener(actions[i]);
                _buttons[i].gameObject.SetActive(true);
            }
            navigationPanel.SetActive(true);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Hide()
        {
            if (UI != null) UI.SetActive(false);
        }

        /// <summary>Closes every section and the menu itself.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void CloseAllUI()
        {
            ShowPanel(null);
            if (UI != null) UI.SetActive(false);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ClickButtonLevelSystem() => ShowPanel(levelSystemPanel);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ClickButtonFriendsList() => ShowPanel(friendsListPanel);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ClickButtonButtonGuilds() => ShowPanel(null);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ClickQuestPanel() => ShowPanel(null);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ClickProfessionsPanel() => ShowPanel(null);

        /// <summary>Shows one section panel (or none) and hides the others.</summary>
        private static void ShowPanel(GameObject panel)
        {
            if (levelSystemPanel != null) levelSystemPanel.SetActive(panel == levelSystemPanel);
            if (friendsListPanel != null) friendsListPanel.SetActive(panel == friendsListPanel);
            RefreshLevel();
        }

        /// <summary>Writes the current level into the level panel and the experience bar.</summary>
        internal static void RefreshLevel()
        {
            string line = "Level " + LevelSystem.Instance.getLevel();
            if (_levelText != null) _levelText.text = line;
            if (_hudText != null) _hudText.text = line;
        }

        /// <summary>The experience bar on the HUD, active from the start.</summary>
        internal static void CreateHud()
        {
            if (expPanelRoot != null) return;
            expPanelRoot = NewCanvas("EpicMMOSystem_ExpHud", 5);
            expPanelBackground = NewObject("ExpPanel", expPanelRoot.transform, new Vector2(0f, -500f), new Vector2(600f, 30f), typeof(Image));
            _hudText = NewText("ExpText", expPanelBackground.transform, "", Vector2.zero, new Vector2(600f, 30f), 16);
            RefreshLevel();
        }

        private static void Build()
        {
            UI = new GameObject("EpicMMOSystem_UI", typeof(RectTransform));
            Stretch((RectTransform)UI.transform);
            GameObject canvas = NewCanvas("Canvas", 10);
            canvas.transform.SetParent(UI.transform, false);
            NewText("Title", canvas.transform, "Epic MMO System", new Vector2(0f, 480f), new Vector2(800f, 50f), 28);

            navigationPanel = NewObject("NavigationPanel", canvas.transform, new Vector2(0f, 420f), new Vector2(800f, 60f), typeof(Image));
            string[,] sections = { { "ButtonLevelSystem", "Level" }, { "ButtonFriendsList", "Friends" }, { "ButtonGuilds", "Guilds" }, { "ButtonQuests", "Quests" }, { "ButtonProfessions", "Professions" } };
            int count = sections.GetLength(0);
            float step = 800f / count;
            _buttons = new Button[count];
            for (int i = 0; i < count; i++)
            {
                GameObject go = NewObject(sections[i, 0], navigationPanel.transform, new Vector2(-400f + step * (i + 0.5f), 0f), new Vector2(120f, 40f), typeof(Image), typeof(Button));
                _buttons[i] = go.GetComponent<Button>();
                _buttons[i].targetGraphic = go.GetComponent<Image>();
                NewText("Text", go.transform, sections[i, 1], Vector2.zero, new Vector2(120f, 40f), 18);
            }
            buttonFriendsList = _buttons[1].transform;

            levelSystemPanel = NewObject("LevelSystemPanel", canvas.transform, Vector2.zero, new Vector2(800f, 700f), typeof(Image));
            _levelText = NewText("LevelText", levelSystemPanel.transform, "", new Vector2(0f, 300f), new Vector2(600f, 40f), 24);
            friendsListPanel = NewObject("FriendsListPanel", canvas.transform, Vector2.zero, new Vector2(800f, 700f), typeof(Image));
            NewText("FriendsText", friendsListPanel.transform, "No friends online.", new Vector2(0f, 300f), new Vector2(600f, 40f), 24);
            friendsListPanel.SetActive(false);
        }

        private static GameObject NewCanvas(string name, int order)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Canvas));
            var canvas = go.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = order;
            Stretch((RectTransform)go.transform);
            return go;
        }

        private static void Stretch(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one; rect.sizeDelta = Vector2.zero;
        }

        private static GameObject NewObject(string name, Transform parent, Vector2 position, Vector2 size, params Type[] components)
        {
            var types = new Type[components.Length + 1];
            types[0] = typeof(RectTransform);
            components.CopyTo(types, 1);
            var go = new GameObject(name, types);
            go.transform.SetParent(parent, false);
            var rect = (RectTransform)go.transform;
            rect.sizeDelta = size; rect.anchoredPosition = position;
            return go;
        }

        private static Text NewText(string name, Transform parent, string value, Vector2 position, Vector2 size, int fontSize)
        {
            var text = NewObject(name, parent, position, size, typeof(Text)).GetComponent<Text>();
            text.text = value; text.fontSize = fontSize; text.alignment = TextAnchor.MiddleCenter;
            return text;
        }
    }
}
