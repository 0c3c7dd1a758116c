// Stand-in for the game's managers (stats, item spawning, item setup, camera shakes): plain replacements.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class StatsManager : MonoBehaviour
{
    public static StatsManager instance;

    public Dictionary<string, Item> itemDictionary = new Dictionary<string, Item>();
    public Dictionary<string, int> runStats = new Dictionary<string, int> { ["currency"] = 0 };
    public Dictionary<string, int> itemsPurchased = new Dictionary<string, int>();
    public List<string> itemsRemoved = new List<string>();

    private void Awake() => instance = this;

    public void ItemPurchase(string itemName)
    {
        itemsPurchased.TryGetValue(itemName, out int n);
        itemsPurchased[itemName] = n + 1;
    }

    public void ItemRemove(string instanceName) => itemsRemoved.Add(instanceName);
}

public class PunManager : MonoBehaviour
{
    public class ItemSpawn
    {
        public PrefabRef prefab;
        public Vector3 position;
        public Quaternion rotation;
    }

    public static PunManager instance;

    public List<GameObject> spawned = new List<GameObject>();
    private int spawnCount;

    private void Awake() => instance = this;

    // The prefab comes from the singleplayer pool, else from Resources.
    public GameObject ItemSpawnApply(ItemSpawn spawn)
    {
        var path = spawn?.prefab?.ResourcePath;
        if (string.IsNullOrEmpty(path)) return null;
        if (!RunManager.instance.singleplayerPool.TryGetValue(path, out var prefab) || prefab == null)
            prefab = Resources.Load<GameObject>(path);
        if (prefab == null) return null;
        var go = Instantiate(prefab, spawn.position, spawn.rotation);
        go.name = prefab.name;
        var att = go.GetComponent<ItemAttributes>();
        if (att != null) att.instanceName = prefab.name + "/" + ++spawnCount;
        spawned.RemoveAll(g => g == null);
        spawned.Add(go);
        return go;
    }
}

public class ItemManager : MonoBehaviour
{
    public static ItemManager instance;

    private void Awake() => instance = this;

    // The level's own item spawns: the stand-in game's levels place none of their own.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ItemsInitialize(List<PunManager.ItemSpawn> _spawns)
    {
    }
}

public class CameraShake
{
    public float strength, time;
    public int count;

    /// <summary>
    /// Only stores the values and counts the call; no camera moves, while the game's camera shake
    /// moves the view.
    /// </summary>
    public void Shake(float strength, float time)
    {
        this.strength = strength;
        this.time = time;
        count++;
    }
}

public class GameDirector : MonoBehaviour
{
    public static GameDirector instance;

    public CameraShake CameraShake = new CameraShake();
    public CameraShake CameraImpact = new CameraShake();

    private void Awake() => instance = this;
}
