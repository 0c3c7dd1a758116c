// Stand-in for the game's own items: the prefabs it ships (guns, a melee weapon, grenades, a mine), built in code and registered as resources.
using Photon.Pun;
using UnityEngine;

public static class GameItems
{
    static GameObject holder;
    static Mesh box;
    static Texture2D iconTexture;

    public static void CreateAll()
    {
        if (holder != null) return;
        holder = new GameObject("Game Prefabs");
        holder.SetActive(false);
        Object.DontDestroyOnLoad(holder);

        Gun("Handgun", 3750f, 5000f, new Vector3(0.05f, 0.12f, 0.25f), 1, 2f, 0.5f, 5f, Bullet("Handgun", 20, 10, 0f), 6, true, 0f);
        Gun("Shotgun", 6000f, 8000f, new Vector3(0.07f, 0.12f, 0.8f), 6, 10f, 1f, 15f, Bullet("Shotgun", 10, 5, 0f), 4, true, 0f);
        Gun("Tranq", 3000f, 4000f, new Vector3(0.05f, 0.12f, 0.35f), 1, 1f, 1f, 3f, Bullet("Tranq", 5, 0, 10f), 6, false, 25f)
            .AddComponent<ItemGunTranq>();
        Item("Item Melee Bat", "Baseball Bat", SemiFunc.itemType.melee, 1500f, 2000f, new Vector3(0.08f, 0.08f, 0.9f), "Bat Material", 1.5f);

        var grenade = Item("Item Grenade Explosive", "Grenade", SemiFunc.itemType.grenade, 1000f, 1500f, Vector3.one * 0.12f, "Grenade Material", 0.5f);
        grenade.AddComponent<ItemGrenade>();
        grenade.AddComponent<ItemGrenadeExplosive>();
        grenade.AddComponent<ParticleScriptExplosion>();

        var stun = Item("Item Grenade Stun", "Stun Grenade", SemiFunc.itemType.grenade, 1000f, 1250f, Vector3.one * 0.12f, "Stun Grenade Material", 0.5f);
        stun.AddComponent<ItemGrenade>().blinkColor = Color.white;
        stun.AddComponent<ItemGrenadeStun>();
        stun.AddComponent<ParticleScriptExplosion>();

        var mine = Item("Item Mine Explosive", "Explosive Mine", SemiFunc.itemType.mine, 1500f, 2000f, new Vector3(0.3f, 0.08f, 0.3f), "Mine Material", 1f);
        var itemMine = mine.AddComponent<ItemMine>();
        mine.AddComponent<ItemMineExplosive>();
        mine.AddComponent<ParticleScriptExplosion>();
        var trigger = Child(mine, "Trigger", new Vector3(0f, 0.2f, 0f));
        trigger.AddComponent<ItemMineTrigger>().itemMine = itemMine;
    }

    static GameObject Gun(string kind, float min, float max, Vector3 size, int bullets, float spread, float cooldown, float recoil,
        GameObject bullet, int bars, bool fullBar, float drain)
    {
        var go = Item("Item Gun " + kind, kind == "Tranq" ? "Tranq Gun" : kind, SemiFunc.itemType.gun, min, max, size, kind + " Material", 1f);
        var battery = go.AddComponent<ItemBattery>();
        battery.batteryBars = bars;
        battery.batteryTransform = Child(go, "Battery", new Vector3(0f, size.y * 0.6f, 0f)).transform;
        Model(battery.batteryTransform.gameObject, new Vector3(0.03f, 0.02f, 0.06f), "Battery Material");
        var gun = go.AddComponent<ItemGun>();
        gun.numberOfBullets = bullets;
        gun.gunRandomSpread = spread;
        gun.shootCooldown = cooldown;
        gun.gunRecoilForce = recoil;
        gun.batteryDrainFullBar = fullBar;
        gun.batteryDrainFullBars = 1;
        gun.batteryDrain = drain;
        gun.bulletPrefab = bullet;
        gun.gunMuzzle = Child(go, "Muzzle", new Vector3(0f, size.y * 0.25f, size.z * 0.5f + 0.02f)).transform;
        gun.physGrabObject = go.GetComponent<PhysGrabObject>();
        gun.soundShoot = new Sound { Sounds = new[] { AudioClip.Create(kind + " Shot", 4410, 1, 44100, false) }, PitchRandom = 0.1f };
        return go;
    }

    static GameObject Bullet(string kind, int enemyDamage, int playerDamage, float stunTime)
    {
        var go = new GameObject("Bullet " + kind);
        go.transform.SetParent(holder.transform, false);
        var hurt = Child(go, "Hurt Collider", Vector3.zero).AddComponent<HurtCollider>();
        hurt.enemyDamage = enemyDamage;
        hurt.playerDamage = playerDamage;
        hurt.enemyHitForce = hurt.physHitForce = hurt.playerTumbleForce = 5f;
        hurt.enemyStun = stunTime > 0f;
        hurt.enemyStunTime = stunTime;
        return go;
    }

    // Everything the game's items share: data, grab, toggle, equip, a mesh, a grab collider and an item volume.
    static GameObject Item(string name, string itemName, SemiFunc.itemType type, float min, float max, Vector3 size, string material, float mass)
    {
        var go = new GameObject(name) { layer = LayerMask.NameToLayer("PhysGrabObject") };
        go.transform.SetParent(holder.transform, false);
        var value = ScriptableObject.CreateInstance<Value>();
        value.name = "Value " + itemName;
        value.valueMin = min;
        value.valueMax = max;
        var item = ScriptableObject.CreateInstance<Item>();
        item.name = name;
        item.itemName = itemName;
        item.description = "The game's own " + itemName.ToLowerInvariant() + ".";
        item.itemType = type;
        item.value = value;
        item.maxAmount = type == SemiFunc.itemType.gun ? 2 : 4;
        item.maxAmountInShop = type == SemiFunc.itemType.gun ? 1 : 3;
        item.prefab = new PrefabRef { ResourcePath = "Items/" + name, Prefab = go };

        go.AddComponent<Rigidbody>().mass = mass;
        go.AddComponent<PhotonView>();
        go.AddComponent<PhysGrabObject>().rb = go.GetComponent<Rigidbody>();
        go.AddComponent<PhysGrabObjectImpactDetector>();
        go.AddComponent<ItemToggle>();
        go.AddComponent<ItemEquippable>();
        var att = go.AddComponent<ItemAttributes>();
        att.item = item;
        if (iconTexture == null) iconTexture = new Texture2D(64, 64) { name = "Item Icon" };
        att.icon = Sprite.Create(iconTexture, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f), 100f);
        att.icon.name = itemName + " Icon";

        Model(Child(go, "Mesh", Vector3.zero), size, material);
        var col = Child(go, "Collider", Vector3.zero);
        col.layer = go.layer;
        col.tag = "Phys Grab Object";
        col.AddComponent<BoxCollider>().size = size;
        col.AddComponent<PhysGrabObjectCollider>();
        Child(go, "Item Volume", Vector3.zero).AddComponent<ItemVolume>();

        Resources.Add("Items/" + name, item);
        Resources.Add("Items/" + name, go);
        return go;
    }

    static GameObject Child(GameObject parent, string name, Vector3 localPosition)
    {
        var go = new GameObject(name) { layer = parent.layer };
        go.transform.SetParent(parent.transform, false);
        go.transform.localPosition = localPosition;
        return go;
    }

    static void Model(GameObject go, Vector3 size, string material)
    {
        go.transform.localScale = size;
        go.AddComponent<MeshFilter>().sharedMesh = Box();
        go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = material, color = Color.gray };
    }

    // A unit cube, shared by every model.
    static Mesh Box()
    {
        if (box != null) return box;
        var v = new Vector3[8];
        for (int i = 0; i < 8; i++)
            v[i] = new Vector3((i & 1) - 0.5f, ((i >> 1) & 1) - 0.5f, ((i >> 2) & 1) - 0.5f);
        box = new Mesh { name = "Item Box" };
        box.vertices = v;
        box.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
        box.RecalculateBounds();
        box.RecalculateNormals();
        return box;
    }
}
