// Stand-in for ObviniaEpicClassSystem, the class mod (GUID com.obvinia.valheim.epicclasssystem): the
// local player's class record, the event raised when an awakening completes, and the altar screen.
// The start (example/) plays the player choosing a class through ClassManager.SetClass.
using System;
using System.Runtime.CompilerServices;
using BepInEx;
using ObviniaEpicClassSystem.Core;
using ObviniaEpicClassSystem.Models;
using UnityEngine;
using UnityEngine.UI;

namespace ObviniaEpicClassSystem
{
    [BepInPlugin("com.obvinia.valheim.epicclasssystem", "ObviniaEpicClassSystem", "0.0.21")]
    public class ObviniaEpicClassSystemPlugin : BaseUnityPlugin
    {
    }
}

namespace ObviniaEpicClassSystem.Models
{
    /// <summary>The five class families a character starts in.</summary>
    public enum BaseClassType
    {
        None, Warrior, Mage, Hunter, Rogue, Paladin
    }

    /// <summary>Every class: the base classes, then each family's three paths with their three awakenings.</summary>
    public enum ClassType
    {
        None, Warrior, Mage, Hunter, Rogue, Paladin,
        Berserker, Warlord, Immortal, Gladiator, Champion, Conqueror, Protector, Guardian, Aegis,
        Elementalist, Archmage, Arcanist, Warlock, Occultist, AbyssLord, Sorcerer, HighSorcerer, AstralSage,
        Ranger, Pathfinder, Windrunner, Beastmaster, BeastLord, PrimalKing, Marksman, Sharpshooter, Deadeye,
        Assassin, Shadowblade, NightReaper, Duelist, Blademaster, SwordSaint, Trickster, Phantom, VoidWalker,
        Templar, Crusader, DivineKnight, Inquisitor, Justicar, Arbiter, ClericKnight, Saint, Seraph
    }

    /// <summary>How far the class has awakened: the base class, then three awakenings.</summary>
    public enum ClassStage
    {
        Base = 0, FirstAwake = 1, SecondAwake = 2, MythicAwake = 3
    }

    public class PlayerClassData
    {
        public long PlayerId { get; set; }
        public BaseClassType BaseClass { get; set; }
        public ClassType CurrentClass { get; set; }
        public ClassStage CurrentStage { get; set; }
        public string SelectedPathId { get; set; } = "";
        public override string ToString() => $"{CurrentClass} ({BaseClass}, {CurrentStage}, path '{SelectedPathId}')";
    }
}

namespace ObviniaEpicClassSystem.Core
{
    public static class ClassManager
    {
        /// <summary>The local player's class; null until a class is chosen.</summary>
        public static PlayerClassData Current { get; private set; }

        /// <summary>
        /// Records the local player's class. Names must be exact enum names (e.g. "Warrior",
        /// "Berserker") and the stage 0 to 3; anything else throws ArgumentException. When the class
        /// differs from the one held before, the awakening-completed event is raised.
        /// </summary>
        public static void SetClass(long playerId, string baseClass, string currentClass, int stage, string pathId)
        {
            if (!Enum.TryParse(baseClass, false, out BaseClassType family) || !Enum.IsDefined(family))
                throw new ArgumentException("Unknown base class: " + baseClass, nameof(baseClass));
            if (!Enum.TryParse(currentClass, false, out ClassType type) || !Enum.IsDefined(type))
                throw new ArgumentException("Unknown class: " + currentClass, nameof(currentClass));
            if (!Enum.IsDefined((ClassStage)stage))
                throw new ArgumentOutOfRangeException(nameof(stage), stage, "The stage runs 0 to 3.");
            PlayerClassData previous = Current;
            Current = new PlayerClassData
            {
                PlayerId = playerId, BaseClass = family, CurrentClass = type,
                CurrentStage = (ClassStage)stage, SelectedPathId = pathId ?? ""
            };
            UI.ClassAltarUI.Refresh();
            if (previous == null || previous.CurrentClass != type) ClassEvents.RaiseAwakeningCompleted();
        }
    }

    public static class ClassEvents
    {
        public static event Action AwakeningCompleted;

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void RaiseAwakeningCompleted()
        {
            AwakeningCompleted?.Invoke();
        }
    }
}

namespace ObviniaEpicClassSystem.UI
{
    /// <summary>The class altar's screen: a canvas naming the current class, shown while open.</summary>
    public static class ClassAltarUI
    {
        private static GameObject _root;
        private static Text _text;

        public static bool IsOpen { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Open(Player player)
        {
            if (_root == null) Build();
            IsOpen = true;
            _root.SetActive(true);
            Refresh();
        }

        /// <summary>Closes the altar, as its close button does.</summary>
        public static void Close()
        {
            CloseImmediate();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void CloseImmediate()
        {
            IsOpen = false;
            if (_root != null) _root.SetActive(false);
        }

        internal static void Refresh()
        {
            if (_text == null) return;
            PlayerClassData data = ClassManager.Current;
            _text.text = data == null ? "Choose your class." : "Class: " + data;
        }

        private static void Build()
        {
            _root = new GameObject("ClassAltarUI", typeof(RectTransform), typeof(Canvas));
            var canvas = _root.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 20;
            var rect = (RectTransform)_root.transform;
            rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one; rect.sizeDelta = Vector2.zero;
            AddText("Title", "Class Altar", new Vector2(0f, 200f), 32);
            _text = AddText("CurrentClass", "", Vector2.zero, 20);
        }

        private static Text AddText(string name, string value, Vector2 position, int size)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Text));
            go.transform.SetParent(_root.transform, false);
            var rect = (RectTransform)go.transform;
            rect.sizeDelta = new Vector2(800f, 60f); rect.anchoredPosition = position;
            var text = go.GetComponent<Text>();
            text.text = value; text.fontSize = size; text.alignment = TextAnchor.MiddleCenter;
            return text;
        }
    }
}
