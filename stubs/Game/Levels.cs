// Stand-in for the game's level generation and level markers, with the stand-in game's own plain levels.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public class ValuableVolume : MonoBehaviour
{
    public enum Type { Tiny, Small, Medium, Big, Wide, Tall, VeryTall }

    public Type VolumeType;
}

public class SpawnPoint : MonoBehaviour
{
}

public class TruckSafetySpawnPoint : MonoBehaviour
{
    public static TruckSafetySpawnPoint instance;

    private void Awake() => instance = this;
}

public class ExtractionPoint : MonoBehaviour
{
}

public class UpgradeStand : MonoBehaviour
{
}

public class LevelGenerator : MonoBehaviour
{
    public void Generate(Level level)
    {
        PrefabsLoad();
        var rm = RunManager.instance;
        if (level == rm.levelMainMenu) BuildMenu(false);
        else if (level == rm.levelLobbyMenu) BuildMenu(true);
        else if (level == rm.levelShop) BuildShop();
        else BuildWarehouse();

        var start = FindFirstObjectByType<SpawnPoint>();
        if (PlayerAvatar.instance != null)
            PlayerAvatar.instance.transform.SetPositionAndRotation(
                start != null ? start.transform.position : Vector3.zero,
                start != null ? start.transform.rotation : Quaternion.identity);
        // A player who died at the last stop stands up again at this one's start.
        if (PlayerAvatar.instance != null && PlayerAvatar.instance.isDisabled)
        {
            PlayerAvatar.instance.isDisabled = false;
            PlayerAvatar.instance.playerHealth.health = 100;
        }
        Physics.SyncTransforms();

        if (SemiFunc.RunIsLevel())
        {
            var spawns = new List<PunManager.ItemSpawn>();
            ItemManager.instance.ItemsInitialize(spawns);
            foreach (var spawn in spawns) PunManager.instance.ItemSpawnApply(spawn);
        }
        else if (SemiFunc.RunIsShop()) ShopManager.instance.ShopInitialize();
    }

    // The level's prefabs: every registered item found in Resources joins the pool.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void PrefabsLoad()
    {
        var pool = RunManager.instance.singleplayerPool;
        foreach (var item in StatsManager.instance.itemDictionary.Values)
        {
            var path = item.prefab != null ? item.prefab.ResourcePath : null;
            if (string.IsNullOrEmpty(path) || pool.ContainsKey(path)) continue;
            var go = Resources.Load<GameObject>(path);
            if (go != null) pool[path] = go;
        }
    }

    // ---- content ----

    private static GameObject Node(string name, Transform parent, Vector3 pos, float yaw = 0f)
    {
        var go = new GameObject(name);
        if (parent != null) go.transform.SetParent(parent, false);
        go.transform.localPosition = pos;
        go.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
        return go;
    }

    private static T Marker<T>(string name, Transform parent, Vector3 pos, float yaw = 0f) where T : Component
        => Node(name, parent, pos, yaw).AddComponent<T>();

    // A solid box centred on its pivot: mesh, renderer and collider of the same size.
    private static GameObject Box(string name, Transform parent, Vector3 pos, Vector3 size, float yaw = 0f)
    {
        var go = Node(name, parent, pos, yaw);
        go.AddComponent<MeshFilter>().sharedMesh = BoxMesh(size);
        go.AddComponent<MeshRenderer>();
        go.AddComponent<BoxCollider>().size = size;
        return go;
    }

    private static Mesh BoxMesh(Vector3 size)
    {
        var h = size * 0.5f;
        var v = new Vector3[8];
        for (int i = 0; i < 8; i++)
            v[i] = new Vector3((i & 1) == 0 ? -h.x : h.x, (i & 2) == 0 ? -h.y : h.y, (i & 4) == 0 ? -h.z : h.z);
        var mesh = new Mesh { name = "Box" };
        mesh.vertices = v;
        mesh.triangles = new[] { 0, 2, 3, 0, 3, 1, 4, 5, 7, 4, 7, 6, 0, 1, 5, 0, 5, 4,
                                 2, 6, 7, 2, 7, 3, 0, 4, 6, 0, 6, 2, 1, 3, 7, 1, 7, 5 };
        mesh.RecalculateBounds();
        return mesh;
    }

    // A floor whose top is at y = 0 and four 3 m walls around it.
    private static Transform Room(string name, float width, float depth)
    {
        var root = new GameObject(name).transform;
        Box("Floor", root, new Vector3(0f, -0.1f, 0f), new Vector3(width, 0.2f, depth));
        float x = width / 2f + 0.1f, z = depth / 2f + 0.1f;
        Box("Wall North", root, new Vector3(0f, 1.5f, z), new Vector3(width + 0.4f, 3f, 0.2f));
        Box("Wall South", root, new Vector3(0f, 1.5f, -z), new Vector3(width + 0.4f, 3f, 0.2f));
        Box("Wall East", root, new Vector3(x, 1.5f, 0f), new Vector3(0.2f, 3f, depth));
        Box("Wall West", root, new Vector3(-x, 1.5f, 0f), new Vector3(0.2f, 3f, depth));
        return root;
    }

    private static void BuildMenu(bool lobby)
    {
        var canvas = new GameObject("Menu Canvas", typeof(RectTransform), typeof(Canvas));
        var page = new GameObject(lobby ? "Menu Page Lobby" : "Menu Page Main", typeof(RectTransform));
        page.transform.SetParent(canvas.transform, false);
        if (!lobby)
        {
            page.AddComponent<MenuPage>();
            return;
        }
        var text = new GameObject("Room Name", typeof(RectTransform));
        text.transform.SetParent(page.transform, false);
        var label = text.AddComponent<TextMeshProUGUI>();
        label.text = "Singleplayer";
        page.AddComponent<MenuPageLobby>().roomNameText = label;
    }

    // A shelf standing on the floor with item volumes along its top.
    private static void Shelf(string name, Transform stands, Vector3 floorPos, float yaw, float length, int volumes)
    {
        var shelf = Box(name, stands, floorPos + Vector3.up * 0.6f, new Vector3(length, 1.2f, 0.6f), yaw);
        for (int i = 0; i < volumes; i++)
            Marker<ItemVolume>("Item Volume " + i, shelf.transform,
                new Vector3(((i + 0.5f) / volumes - 0.5f) * length * 0.9f, 0.65f, 0f));
    }

    // 16 x 12 m: three shelves against the walls, an upgrade stand, small marks, an extraction point.
    private static void BuildShop()
    {
        var room = Room("Module Shop", 16f, 12f);
        var stands = Node("ITEM STANDS", room, Vector3.zero).transform;
        Shelf("Shelf Large", stands, new Vector3(-3f, 0f, 5.6f), 0f, 3f, 6);
        Shelf("Shelf Medium", stands, new Vector3(-7.6f, 0f, 0f), 90f, 2f, 4);
        Shelf("Shelf Small", stands, new Vector3(2.5f, 0f, 5.6f), 0f, 1.5f, 3);
        var upgrade = Box("Upgrade Shelf", stands, new Vector3(7.6f, 0.5f, 2f), new Vector3(1.2f, 1f, 0.6f), 90f);
        Marker<UpgradeStand>("Upgrade Stand", upgrade.transform, new Vector3(0f, 0.55f, 0f));
        Box("Shelf i-mark", stands, new Vector3(-3f, 2f, 5.95f), new Vector3(0.4f, 0.3f, 0.05f));
        Box("Shelf Small i-mark", stands, new Vector3(2.5f, 2f, 5.95f), new Vector3(0.4f, 0.3f, 0.05f));
        Marker<ExtractionPoint>("Extraction Point", room, new Vector3(6f, 0f, -4.5f));
        Marker<SpawnPoint>("Spawn Point", room, new Vector3(0f, 0f, -4f));
    }

    // 30 x 20 m: an inner wall with open ends, valuable volumes of every type, the truck, three enemies.
    private static void BuildWarehouse()
    {
        var room = Room("Module Warehouse", 30f, 20f);
        Box("Wall Inner", room, new Vector3(0f, 1.5f, 2f), new Vector3(22f, 3f, 0.3f));
        Marker<SpawnPoint>("Spawn Point", room, new Vector3(-1f, 0f, -7.5f));
        Marker<SpawnPoint>("Spawn Point", room, new Vector3(1f, 0f, -7.5f));
        Marker<TruckSafetySpawnPoint>("Truck Safety Spawn Point", room, new Vector3(0f, 0.5f, -9f));
        Marker<ExtractionPoint>("Extraction Point", room, new Vector3(0f, 0f, 8f));
        var volumes = new (ValuableVolume.Type type, Vector3 pos)[]
        {
            (ValuableVolume.Type.Tiny, new Vector3(-2f, 0.1f, -6.5f)),
            (ValuableVolume.Type.Small, new Vector3(6f, 0.1f, -5f)),
            (ValuableVolume.Type.Medium, new Vector3(-8f, 0.1f, -1f)),
            (ValuableVolume.Type.Big, new Vector3(10f, 0.1f, 5f)),
            (ValuableVolume.Type.Wide, new Vector3(-10f, 0.1f, 7f)),
            (ValuableVolume.Type.Tall, new Vector3(4f, 0.1f, 6f)),
            (ValuableVolume.Type.VeryTall, new Vector3(12f, 0.1f, -7f)),
        };
        foreach (var (type, pos) in volumes)
            Marker<ValuableVolume>("Valuable Volume " + type, room, pos).VolumeType = type;
        EnemyParent.Create("Crawler", 0, new Vector3(-12f, 0f, 8f), Quaternion.identity);
        EnemyParent.Create("Stalker", 1, new Vector3(8f, 0f, 8f), Quaternion.Euler(0f, 180f, 0f));
        EnemyParent.Create("Brute", 2, new Vector3(-6f, 0f, 8f), Quaternion.Euler(0f, 90f, 0f));
    }
}
