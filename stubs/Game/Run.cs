// Stand-in for the game's run (RunManager, Level): plain replacement so the plug-in can run outside the game.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Level : ScriptableObject
{
}

public class RunManager : MonoBehaviour
{
    public enum ChangeLevelType { Normal, RunLevel, Redo, LobbyMenu, MainMenu, Shop, Tutorial, Recording }

    public static RunManager instance;

    public Level levelMainMenu, levelLobbyMenu, levelShop, levelCurrent;
    public List<Level> levels = new List<Level>();
    public int levelsCompleted;
    public int loadLevel;
    public bool levelIsShop;
    public Dictionary<string, GameObject> singleplayerPool = new Dictionary<string, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        levelMainMenu = NewLevel("Level - Main Menu");
        levelLobbyMenu = NewLevel("Level - Lobby Menu");
        levelShop = NewLevel("Level - Shop");
        levels.Add(NewLevel("Level - Warehouse"));
    }

    private static Level NewLevel(string name)
    {
        var level = ScriptableObject.CreateInstance<Level>();
        level.name = name;
        return level;
    }

    private bool InMenu => levelCurrent == levelMainMenu || levelCurrent == levelLobbyMenu;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChangeLevel(bool _completedLevel, bool _levelFailed, ChangeLevelType _changeLevelType = ChangeLevelType.Normal)
    {
        Level next;
        if (_levelFailed || _changeLevelType == ChangeLevelType.MainMenu)
        {
            // The run is over: back to the main menu with nothing kept.
            levelsCompleted = 0;
            loadLevel = 0;
            SemiFunc.StatSetRunCurrency(0);
            next = levelMainMenu;
        }
        else if (_changeLevelType == ChangeLevelType.LobbyMenu) next = levelLobbyMenu;
        else
        {
            // Leaving the menus before any stop was loaded starts a fresh run.
            if (InMenu && loadLevel == 0) levelsCompleted = 0;
            if (_changeLevelType == ChangeLevelType.Shop) next = levelShop;
            else if (_changeLevelType == ChangeLevelType.Redo && !InMenu) next = levelCurrent;
            else if (InMenu || levelCurrent == levelShop || _changeLevelType == ChangeLevelType.RunLevel)
                next = levels[levelsCompleted % levels.Count];
            else
            {
                if (_completedLevel) levelsCompleted++;
                next = levelShop;
            }
            loadLevel++;
        }
        Load(next);
    }

    private void Load(Level level)
    {
        levelCurrent = level;
        levelIsShop = level == levelShop;
        singleplayerPool.Clear();
        Engine.LoadScene(level.name);
        new GameObject("Level Generator").AddComponent<LevelGenerator>().Generate(level);
    }
}
