// Test helpers: the game's world is booted once per process, as the host boots it; log lines are kept.
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;

namespace BriteTia.Tests;

internal static class World
{
    internal static readonly List<string> Log = new List<string>();

    static World()
    {
        ManualLogSource.Logged += (level, source, message) => Log.Add(level + ": " + message);
        Host.Game.Boot();
    }

    /// <summary>Boots the world on first use.</summary>
    internal static void Boot() { }

    /// <summary>Runs host commands; returns what they printed.</summary>
    internal static string Run(params string[] lines) => string.Join("\n", lines.Select(Host.Game.Exec));

    /// <summary>Log lines written from now on by the given commands.</summary>
    internal static List<string> LogOf(params string[] lines)
    {
        int from = Log.Count;
        Run(lines);
        return Log.Skip(from).ToList();
    }

    /// <summary>A fresh run's first level (after the first shop), with the player at its spawn point.</summary>
    internal static void ToLevel()
    {
        FreshLobby();
        Run("start");
        if (RunManager.instance.levelIsShop) Run("next");
    }

    /// <summary>The run ends and the lobby of a fresh run opens.</summary>
    internal static void FreshLobby()
    {
        Run("menu", "lobby", "wait 0.1");
    }

    /// <summary>Takes the level's own enemies away, so a test meets only its own.</summary>
    internal static void ClearEnemies()
    {
        foreach (var e in Enemies) Object.DestroyImmediate(e.gameObject);
    }

    internal static T Held<T>() where T : Component => PhysGrabber.instance.grabbedPhysGrabObject.GetComponent<T>();

    internal static IEnumerable<EnemyParent> Enemies => Object.FindObjectsByType<EnemyParent>(FindObjectsSortMode.None);
}
