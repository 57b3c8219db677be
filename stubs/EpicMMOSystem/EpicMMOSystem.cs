// Stand-in for WackyMole's EpicMMOSystem (GUID WackyMole.EpicMMOSystem): the plug-in and the local
// player's level. The start (example/) plays levelling up through LevelSystem.SetLevel.
using BepInEx;
using UnityEngine;

namespace EpicMMOSystem
{
    [BepInPlugin("WackyMole.EpicMMOSystem", "EpicMMOSystem", "1.9.0")]
    public class EpicMMOSystemPlugin : BaseUnityPlugin
    {
        /// <summary>The experience bar joins the HUD when the game runs; a dedicated server has none.</summary>
        private void Start()
        {
            if (!Application.isBatchMode) MyUI.CreateHud();
        }
    }

    /// <summary>The local player's level.</summary>
    public class LevelSystem
    {
        private int _level = 1;

        public static LevelSystem Instance { get; } = new LevelSystem();

        public int getLevel() => _level;

        /// <summary>Stores the level and shows it on the menu and the experience bar.</summary>
        public void SetLevel(int level)
        {
            _level = level;
            MyUI.RefreshLevel();
        }
    }
}
