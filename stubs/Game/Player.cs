// Stand-in for the game's player (avatar, health, controller, hands, vision target, camera): plain replacement so the plug-in can run outside the game.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class PlayerVisionTarget : MonoBehaviour
{
    public Transform VisionTransform;
}

public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;
    public bool isDisabled;
    public PlayerHealth playerHealth;
    public PlayerVisionTarget PlayerVisionTarget;
    public PhotonView photonView;
    public List<ItemEquippable> inventory = new List<ItemEquippable>();

    void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayerDeath(int enemyIndex)
    {
        isDisabled = true;
        if (playerHealth != null) playerHealth.health = 0;
        var hands = GetComponent<PhysGrabber>();
        if (hands != null) hands.Release();
    }

    // The local player, standing at the origin and looking along +z; the level moves it to its start.
    public static PlayerAvatar Create()
    {
        var go = new GameObject("Player") { layer = LayerMask.NameToLayer("Player") };
        var body = go.AddComponent<BoxCollider>();
        body.center = new Vector3(0f, 0.9f, 0f);
        body.size = new Vector3(0.6f, 1.8f, 0.6f);
        var view = go.AddComponent<PhotonView>();
        view.ViewID = 1;
        var eyes = new GameObject("Vision Target");
        eyes.transform.SetParent(go.transform, false);
        eyes.transform.localPosition = Vector3.up * 1.6f;
        var target = eyes.AddComponent<PlayerVisionTarget>();
        target.VisionTransform = eyes.transform;
        var cam = new GameObject("Main Camera") { tag = "MainCamera" };
        cam.transform.SetParent(go.transform, false);
        cam.transform.localPosition = Vector3.up * 1.6f;
        cam.AddComponent<Camera>();
        var avatar = go.AddComponent<PlayerAvatar>();
        avatar.photonView = view;
        avatar.PlayerVisionTarget = target;
        avatar.playerHealth = go.AddComponent<PlayerHealth>();
        go.AddComponent<PlayerController>();
        go.AddComponent<PhysGrabber>().cameraTransform = cam.transform;
        return avatar;
    }
}

public class PlayerHealth : MonoBehaviour
{
    public int health = 100;

    public void HurtOther(int damage, Vector3 hurtPosition, bool savingGrace, int enemyIndex = -1) => Hurt(damage, savingGrace, enemyIndex);

    public void Hurt(int damage, bool savingGrace, int enemyIndex = -1)
    {
        var avatar = GetComponent<PlayerAvatar>();
        if (damage <= 0 || avatar == null || avatar.isDisabled) return;
        health = Mathf.Max(savingGrace && health > 1 ? 1 : 0, health - damage);
        if (health == 0) avatar.PlayerDeath(enemyIndex);
    }
}

public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    public float InputDisableTimer;

    void Awake() => instance = this;

    void Update() => InputDisableTimer = Mathf.Max(0f, InputDisableTimer - Time.deltaTime);

    public void Turn(float degrees)
    {
        transform.rotation = Quaternion.Euler(0f, degrees, 0f) * transform.rotation;
        var hands = GetComponent<PhysGrabber>();
        if (hands != null) hands.Follow();
    }
}

// The local player's hands: the held item floats 0.5 m before the camera.
public class PhysGrabber : MonoBehaviour
{
    public static PhysGrabber instance;
    public bool grabbed;
    public PhysGrabObject grabbedPhysGrabObject;
    public Transform cameraTransform;

    void Awake() => instance = this;

    void Update()
    {
        if (grabbed && grabbedPhysGrabObject == null) LetGo();
        Follow();
    }

    public void Grab(PhysGrabObject obj)
    {
        var avatar = GetComponent<PlayerAvatar>();
        if (obj == null || avatar == null || avatar.isDisabled) return;
        if (grabbed) Release();
        grabbed = true;
        grabbedPhysGrabObject = obj;
        obj.grabbed = obj.grabbedLocal = obj.heldByLocalPlayer = true;
        obj.lastPlayerGrabbing = avatar;
        Follow();
    }

    public void Follow()
    {
        if (!grabbed || grabbedPhysGrabObject == null || cameraTransform == null) return;
        grabbedPhysGrabObject.transform.SetPositionAndRotation(cameraTransform.position + cameraTransform.forward * 0.5f, cameraTransform.rotation);
    }

    public void Release()
    {
        var obj = LetGo();
        if (obj != null) Settle(obj, out _);
    }

    internal PhysGrabObject LetGo()
    {
        var obj = grabbedPhysGrabObject;
        grabbed = false;
        grabbedPhysGrabObject = null;
        if (obj == null) return null;
        obj.grabbed = obj.grabbedLocal = obj.heldByLocalPlayer = false;
        return obj;
    }

    // Thrown, the item lands on what lies ahead of the camera and hits it at the given speed.
    public void Throw(float speed)
    {
        var obj = LetGo();
        if (obj == null) return;
        var ahead = cameraTransform.forward;
        foreach (var hit in Physics.RaycastAll(cameraTransform.position, ahead, 100f, ~0, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
        {
            var t = hit.collider.transform;
            if (t.IsChildOf(obj.transform) || t.IsChildOf(transform)) continue;
            obj.transform.position = hit.point - ahead * 0.15f;
            Engine.Collide(obj.gameObject, hit.collider, ahead * speed);
            // What stuck where it hit stays there; the rest drops to the floor.
            if (obj != null && (obj.rb == null || !obj.rb.isKinematic) && obj.GetComponent<FixedJoint>() == null) Settle(obj, out _);
            return;
        }
        if (Settle(obj, out var floor)) Engine.Collide(obj.gameObject, floor, Vector3.down * speed);
    }

    public bool Equip()
    {
        var item = grabbedPhysGrabObject != null ? grabbedPhysGrabObject.GetComponent<ItemEquippable>() : null;
        var avatar = GetComponent<PlayerAvatar>();
        if (item == null || avatar == null) return false;
        item.RequestEquip(avatar.inventory.Count, avatar.photonView.ViewID);
        return item.isEquipped;
    }

    static bool Settle(PhysGrabObject obj, out Collider floor)
    {
        floor = null;
        var t = obj.transform;
        t.rotation = Quaternion.Euler(0f, t.eulerAngles.y, 0f);
        if (!Physics.Raycast(t.position + Vector3.up * 0.05f, Vector3.down, out var hit, 50f, SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore))
            return false;
        float bottom = t.position.y;
        foreach (var c in obj.GetComponentsInChildren<Collider>())
            if (c.enabled && !c.isTrigger) bottom = Mathf.Min(bottom, c.bounds.min.y);
        t.position += Vector3.up * (hit.point.y - bottom);
        floor = hit.collider;
        return true;
    }
}
