// Stand-in for the game's item classes (item data, grabbing, toggles, batteries, inventory): plain replacement so the plug-in can run outside the game.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Value : ScriptableObject
{
    public float valueMin, valueMax;
}

[System.Serializable]
public class PrefabRef
{
    public string ResourcePath;
    [SerializeField] GameObject prefab;

    public GameObject Prefab
    {
        get
        {
            if (prefab == null && IsValid()) prefab = Resources.Load<GameObject>(ResourcePath);
            return prefab;
        }
        set => prefab = value;
    }

    public bool IsValid() => !string.IsNullOrEmpty(ResourcePath);
}

public class Item : ScriptableObject
{
    public enum Status { None, Active }
    public string itemName, itemNameLocalized, description;
    public Status status = Status.Active;
    public bool disabled;
    public Value value;
    public int maxAmount = 1, maxAmountInShop = 1;
    public SemiFunc.itemSecretShopType itemSecretShopType;
    public SemiFunc.itemType itemType;
    public PrefabRef prefab;
}

public class ItemAttributes : MonoBehaviour
{
    public Item item;
    public Sprite icon;
    public string instanceName;
}

public class ItemVolume : MonoBehaviour
{
}

public class PhysGrabObjectCollider : MonoBehaviour
{
}

public class PhysGrabObject : MonoBehaviour
{
    public bool grabbed, grabbedLocal, heldByLocalPlayer;
    public PlayerAvatar lastPlayerGrabbing;
    public Rigidbody rb;

    void Awake()
    {
        if (rb == null) rb = GetComponent<Rigidbody>();
    }

    public void DestroyPhysGrabObject()
    {
        if (PhysGrabber.instance != null && PhysGrabber.instance.grabbedPhysGrabObject == this) PhysGrabber.instance.LetGo();
        Destroy(gameObject);
    }
}

public class PhysGrabObjectImpactDetector : MonoBehaviour
{
    public void DestroyObject(bool effects = true, bool silent = false)
    {
        var grab = GetComponent<PhysGrabObject>();
        if (grab != null) grab.DestroyPhysGrabObject();
        else Destroy(gameObject);
    }
}

public class ItemEquippable : MonoBehaviour
{
    public bool isEquipped;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RequestEquip(int spot, int requestingPlayerId)
    {
        var player = SemiFunc.PlayerAvatarGetFromPhotonID(requestingPlayerId);
        if (player == null || player.isDisabled || isEquipped) return;
        var grab = GetComponent<PhysGrabObject>();
        if (grab != null && PhysGrabber.instance != null && PhysGrabber.instance.grabbedPhysGrabObject == grab) PhysGrabber.instance.LetGo();
        isEquipped = true;
        player.inventory.Add(this);
        gameObject.SetActive(false);
    }
}

public class ItemToggle : MonoBehaviour
{
    public bool toggleState, disabled;
    public int playerTogglePhotonID = -1;
    PhysGrabObject grab;

    void Awake() => grab = GetComponent<PhysGrabObject>();

    void Update()
    {
        if (disabled || grab == null || !grab.heldByLocalPlayer) return;
        if (PlayerController.instance == null || PlayerController.instance.InputDisableTimer > 0f) return;
        if (SemiFunc.InputDown(InputKey.Interact)) ToggleItem(!toggleState, SemiFunc.PhotonViewIDPlayerAvatarLocal());
    }

    public void ToggleItem(bool toggle, int player = -1)
    {
        toggleState = toggle;
        playerTogglePhotonID = player;
    }
}

public class ItemBattery : MonoBehaviour
{
    public float batteryLife = 100f;
    public int batteryBars = 6;
    public Transform batteryTransform;
}
