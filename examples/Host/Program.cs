// The one start: does the plug-in loader's part (as BepInEx) and the game's part (through the game's
// stand-in), reading commands from standard input. It never calls the plug-in's classes.
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Host;

/// <summary>
/// Exec reads the RunManager, PlayerAvatar and PhysGrabber singletons without null checks, so Boot
/// must run before the first command, as Main does.
/// </summary>
public static class Game
{
    /// <summary>
    /// Set before any work is done, so a second Boot call returns at once and never adds a second
    /// copy of each plug-in component.
    /// </summary>
    private static bool booted;

    /// <summary>Loads the plug-in as BepInEx does, then boots the game at its main menu.</summary>
    public static void Boot()
    {
        if (booted) return;
        booted = true;
        // Loads the plug-in assembly by its name through the normal probing path; if it cannot be
        // found, Assembly.Load throws and the host stops before the game boots.
        var assembly = Assembly.Load(new AssemblyName("BriteTia"));
        // Each type marked with BepInPlugin gets its own GameObject named after the type.
        // AddComponent runs the BaseUnityPlugin constructor, which reads that same attribute and
        // opens the plug-in's config file.
        foreach (var type in assembly.GetTypes().Where(t => t.GetCustomAttribute<BepInEx.BepInPlugin>() != null))
        {
            var go = new GameObject(type.FullName);
            // Keeps the plug-in objects alive through the level changes that the lobby, start,
            // next and menu commands make.
            Object.DontDestroyOnLoad(go);
            go.AddComponent(type);
        }
        // The plug-ins are attached before the game boots, so they already exist when the game's
        // own objects are created.
        GameBoot.Boot();
        // One frame is stepped so the booted menu gets its first update before the first command
        // arrives.
        Engine.Step();
    }

    /// <summary>
    /// Uses the invariant culture, so "0.5" means one half whatever the machine locale is. Text
    /// that is not a number throws FormatException.
    /// </summary>
    private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    /// <summary>Runs one command line; returns what it prints.</summary>
    public static string Exec(string line)
    {
        // Drops everything from '#' onward, so "wait 2 # settle" becomes "wait 2 ". A line that
        // holds only a comment then ends up empty.
        var hash = line.IndexOf('#');
        if (hash >= 0) line = line.Substring(0, hash);
        // RemoveEmptyEntries turns runs of spaces into a single split. A blank line gives no
        // arguments and returns "", which Main does not print.
        var args = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (args.Length == 0) return "";
        // These are read once per command, so a command that changes level still uses the
        // references taken before the change.
        var rm = RunManager.instance;
        var player = PlayerAvatar.instance;
        var grabber = PhysGrabber.instance;
        // An empty string means there is nothing to print. Most frame-stepping commands leave it
        // empty.
        string said = "";
        switch (args[0])
        {
            // Two frames: the page starts, then what it added starts.
            case "lobby": rm.ChangeLevel(false, false, RunManager.ChangeLevelType.LobbyMenu); Engine.Step(); Engine.Step(); break;
            // Unlike lobby, start steps only one frame.
            case "start": rm.ChangeLevel(false, false, RunManager.ChangeLevelType.RunLevel); Engine.Step(); break;
            case "next": rm.ChangeLevel(true, false); Engine.Step(); break;
            case "menu": rm.ChangeLevel(false, true); Engine.Step(); break;
            case "roll": said = Roll(); break;
            case "spawn":
            {
                // The item name is every word after the command, rejoined with single spaces, so
                // "spawn Item Grenade" looks up "Item Grenade".
                var item = FindItem(string.Join(' ', args.Skip(1)));
                if (item == null) { said = "no such item"; break; }
                var cam = grabber.cameraTransform;
                // The camera direction is flattened onto the horizontal plane and normalized, so
                // looking up or down still spawns the item level with the player.
                var forward = Vector3.ProjectOnPlane(cam.forward, Vector3.up).normalized;
                // The item appears one metre ahead of the player and one metre up, with its
                // forward axis along the flattened view direction.
                var go = PunManager.instance.ItemSpawnApply(new PunManager.ItemSpawn
                {
                    prefab = item.prefab,
                    position = player.transform.position + forward + Vector3.up * 1f,
                    rotation = Quaternion.LookRotation(forward),
                });
                said = go != null ? "spawned " + go.name : "spawn failed";
                break;
            }
            case "grab":
            {
                var name = string.Join(' ', args.Skip(1));
                // Matches an item by display name or asset name, then takes the match nearest the
                // player. Ordering by squared distance gives the same order as true distance
                // without taking a square root.
                var att = Object.FindObjectsByType<ItemAttributes>(FindObjectsSortMode.None)
                    .Where(a => a.item != null && (a.item.itemName == name || a.item.name == name))
                    .OrderBy(a => (a.transform.position - player.transform.position).sqrMagnitude).FirstOrDefault();
                if (att == null) { said = "nothing to grab"; break; }
                grabber.Grab(att.GetComponent<PhysGrabObject>());
                said = "holding " + att.name;
                break;
            }
            // One press of Interact, followed by one frame so the press is seen.
            case "use": GameInput.Press(InputKey.Interact); Engine.Step(); break;
            // Interact stays held for the given number of seconds. It is then released and one
            // more frame is stepped so the release is seen; "hold 1.5" keeps it down for 1.5 s.
            case "hold":
                GameInput.SetHeld(InputKey.Interact, true);
                Engine.Run(F(args[1]));
                GameInput.SetHeld(InputKey.Interact, false);
                Engine.Step();
                break;
            // The key name is parsed case-insensitively, so "press grab" gives InputKey.Grab. An
            // unknown name throws ArgumentException.
            case "press": GameInput.Press(Enum.Parse<InputKey>(args[1], true)); Engine.Step(); break;
            case "drop": grabber.Release(); Engine.Step(); break;
            case "throw": grabber.Throw(F(args[1])); Engine.Step(); break;
            // Unlike most commands, equip steps no frame.
            case "equip": said = grabber.Equip() ? "equipped" : "not equipped"; break;
            case "enemy":
            {
                var forward = Vector3.ProjectOnPlane(grabber.cameraTransform.forward, Vector3.up).normalized;
                // The arguments are name, distance and an optional difficulty that defaults to 0.
                // "enemy X 4 2" places enemy X 4 m ahead on the flattened view line, turned to
                // face back toward the player.
                var enemy = EnemyParent.Create(args[1], args.Length > 3 ? int.Parse(args[3]) : 0,
                    player.transform.position + forward * F(args[2]), Quaternion.LookRotation(-forward));
                said = "enemy " + enemy.enemyName;
                break;
            }
            case "turn": PlayerController.instance.Turn(F(args[1])); Engine.Step(); break;
            // Advances the game by the given number of seconds without any input.
            case "wait": Engine.Run(F(args[1])); break;
            case "status": said = Status(); break;
            default: said = "unknown command: " + args[0]; break;
        }
        return said;
    }

    /// <summary>The local player points the mouse at the roll button and presses Grab.</summary>
    private static string Roll()
    {
        // Picks the first object named "Button" whose parent's name contains "Roll". The search is
        // unsorted, so if there are several matches, which one wins is not fixed.
        var button = Object.FindObjectsByType<RectTransform>(FindObjectsSortMode.None)
            .FirstOrDefault(r => r.name == "Button" && r.parent != null && r.parent.name.Contains("Roll"));
        if (button == null) return "no roll button";
        // The button's anchoredPosition is used directly as the cursor position.
        MenuCursor.MousePosition = button.anchoredPosition;
        // 0.2 s of frames pass with the cursor on the button before Grab is pressed.
        Engine.Run(0.2f);
        GameInput.Press(InputKey.Grab);
        Engine.Step();
        return "clicked";
    }

    /// <summary>
    /// A display-name match always wins over an asset-name match. Among items sharing a name, the
    /// first one in the dictionary's enumeration order is taken.
    /// </summary>
    private static Item FindItem(string name) =>
        StatsManager.instance.itemDictionary.Values.FirstOrDefault(i => i.itemName == name)
        ?? StatsManager.instance.itemDictionary.Values.FirstOrDefault(i => i.name == name);

    /// <summary>
    /// Builds a multi-line report: stop and currency, each item with its state, named plug-in
    /// objects, purchases, the player, each enemy, the explosion count and overlay opacity. The
    /// last line has no newline, so Console.WriteLine ends it exactly once.
    /// </summary>
    private static string Status()
    {
        var sb = new StringBuilder();
        var rm = RunManager.instance;
        var player = PlayerAvatar.instance;
        // With no current level, the name prints as empty.
        sb.AppendLine($"stop: {rm.levelCurrent?.name}, levels completed {rm.levelsCompleted}, time {Time.time:F2}");
        sb.AppendLine($"run currency: {SemiFunc.StatGetRunCurrency()}K");
        foreach (var att in Object.FindObjectsByType<ItemAttributes>(FindObjectsSortMode.None))
        {
            var extra = "";
            var battery = att.GetComponent<ItemBattery>();
            if (battery != null) extra += $", battery {battery.batteryLife:F1}";
            var gun = att.GetComponent<ItemGun>();
            if (gun != null) extra += $", shots {gun.shotsFired}";
            var grenade = att.GetComponent<ItemGrenade>();
            if (grenade != null && grenade.isActive) extra += $", ticking {grenade.grenadeTimer:F1}/{grenade.tickTime:F1}";
            // Includes inactive children (true) and takes the first text that is not empty.
            var text = att.GetComponentsInChildren<TMPro.TMP_Text>(true).FirstOrDefault(t => !string.IsNullOrEmpty(t.text));
            if (text != null) extra += $", label \"{text.text}\"";
            // An item without a PhysGrabObject yields null here, and comparing with true counts it
            // as not held.
            if (att.GetComponent<PhysGrabObject>()?.grabbed == true) extra += ", held";
            sb.AppendLine($"item: {att.item?.itemName} ({att.name}) at {att.transform.position:F2}{extra}");
        }
        // These objects are found by exact name only, whatever components they carry.
        foreach (var t in Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Where(t => t.name == "ObriDor Flare"))
            sb.AppendLine($"flare at {t.position:F2}");
        foreach (var t in Object.FindObjectsByType<RectTransform>(FindObjectsSortMode.None).Where(t => t.name is "ObriDor Starter Roll" or "ObriDor Case Overlay"))
            sb.AppendLine($"{t.name}: label \"{t.GetComponentsInChildren<TMPro.TMP_Text>().FirstOrDefault(x => x.name == "Label")?.text}\"");
        foreach (var t in Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Where(t => t.name == "ObriDor Case Roll"))
            sb.AppendLine($"case reel at {t.position:F2}");
        if (StatsManager.instance.itemsPurchased.Count > 0)
            sb.AppendLine("purchased: " + string.Join(", ", StatsManager.instance.itemsPurchased.Select(p => $"{p.Key} x{p.Value}")));
        sb.AppendLine($"player: health {player.playerHealth.health}{(player.isDisabled ? ", dead" : "")}, inventory {player.inventory.Count}");
        foreach (var e in Object.FindObjectsByType<EnemyParent>(FindObjectsSortMode.None))
        {
            var en = e.enemy;
            sb.AppendLine($"enemy: {e.enemyName} difficulty {(int)e.difficulty}, health {en.Health.healthCurrent}"
                + $"{(en.Health.dead ? ", dead" : "")}{(en.StateStunned.stunned ? ", stunned" : "")}"
                + $"{(en.investigating ? ", investigating" : "")}, sees player {en.Vision.SeesPlayer(player)}");
        }
        sb.AppendLine($"explosions: {ParticleScriptExplosion.Count}");
        // Takes the highest alpha among Images under screen-space-overlay canvases. With alphas of
        // 0.3 and 0.8 it prints "overlay: 0.80". DefaultIfEmpty(0) gives 0.00 when there are none,
        // instead of Max throwing on an empty sequence.
        float overlay = Object.FindObjectsByType<UnityEngine.UI.Image>(FindObjectsSortMode.None)
            .Where(i => i.GetComponentInParent<Canvas>()?.renderMode == RenderMode.ScreenSpaceOverlay)
            .Select(i => i.color.a).DefaultIfEmpty(0f).Max();
        sb.Append($"overlay: {overlay:F2}");
        return sb.ToString();
    }
}

public static class Program
{
    /// <summary>
    /// Boots once, then runs one command per standard-input line until ReadLine returns null at end
    /// of input. Only non-empty results are printed.
    /// </summary>
    public static void Main()
    {
        Game.Boot();
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            var said = Game.Exec(line);
            if (said.Length > 0) Console.WriteLine(said);
        }
    }
}
