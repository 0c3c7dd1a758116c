/*
 * Adds visual and control behaviour to grenade-type items: emission blinking while active, a red
 * beep light that speeds up as time runs out, detonation on impact, and a sticky charge that is
 * armed and detonated with a toggle. Each component reads the ItemGrenade's state (isActive,
 * tickTime, grenadeTimer) and drives it through TickStart and TickEnd. Decisions that change
 * state, such as arming, sticking or detonating, are made only on the master client or in
 * singleplayer. Lights and input are handled on every client.
 */
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;

namespace BriteTia;

internal class GrenadeBlink : MonoBehaviour
{
    /// <summary>
    /// Subclasses can change the blink rate through this field or by overriding BlinkSpeed.
    /// </summary>
    protected float speed = 8f;
    ItemGrenade grenade;
    Material[] mats;

    protected virtual void Start()
    {
        grenade = GetComponent<ItemGrenade>();
        var model = transform.Find("ObriDor Model");
        // Only renderers under the child named "ObriDor Model" are used, inactive ones included;
        // reading material gives each grenade its own instances, so blinking one does not change
        // others. With no model, the array is empty and Update changes nothing.
        mats = model != null ? model.GetComponentsInChildren<MeshRenderer>(true).Select(r => r.material).ToArray() : new Material[0];
        foreach (var m in mats)
            m.EnableKeyword("_EMISSION");
    }

    protected virtual void Update()
    {
        if (grenade == null)
            return;
        // PingPong rises from 0 to 1 and back with a period of 2 / speed, so the default of 8
        // completes a cycle every 0.25 seconds and peaks at 60% of blinkColor; an inactive grenade
        // goes black.
        var c = grenade.isActive ? grenade.blinkColor * Mathf.PingPong(Time.time * BlinkSpeed(), 1f) * .6f : Color.black;
        foreach (var m in mats)
        {
            if (m.HasProperty("_EmissionColor"))
                m.SetColor("_EmissionColor", c);
        }
    }

    protected virtual float BlinkSpeed() => speed;
}

internal class PipeBombBeep : MonoBehaviour
{
    ItemGrenade grenade;
    Light beep;
    float nextBeep;

    void Start()
    {
        grenade = GetComponent<ItemGrenade>();
        var lo = new GameObject("Beep Light");
        lo.transform.SetParent(transform, false);
        beep = lo.AddComponent<Light>();
        beep.type = LightType.Point;
        beep.color = Color.red;
        beep.range = 2.5f;
        beep.intensity = 0f;
    }

    void Update()
    {
        if (grenade == null || beep == null)
            return;
        if (!grenade.isActive)
        {
            beep.intensity = 0f;
            return;
        }
        // Time left is floored at 0.05 so the interval below never reaches zero.
        float left = Mathf.Max(0.05f, grenade.tickTime - grenade.grenadeTimer);
        if (Time.time >= nextBeep)
        {
            // The interval is a sixth of the remaining time, clamped to 0.07–0.6 seconds: 6 s left
            // gives 0.6, 1.2 s gives 0.2, 0.3 s gives 0.07. Each flash starts at 3 and decays at
            // 25 per second, so it is dark after 0.12 seconds.
            nextBeep = Time.time + Mathf.Clamp(left / 6f, 0.07f, 0.6f);
            beep.intensity = 3f;
        }
        beep.intensity = Mathf.MoveTowards(beep.intensity, 0f, Time.deltaTime * 25f);
    }
}

internal class MolotovImpact : MonoBehaviour
{
    ItemGrenade grenade;
    PhysGrabObject grab;
    bool done;

    void Awake()
    {
        grenade = GetComponent<ItemGrenade>();
        grab = GetComponent<PhysGrabObject>();
    }

    void OnCollisionEnter(Collision c)
    {
        // Detonates at most once per activation, and only on the host, while the grenade is active
        // and not held.
        if (done || grenade == null || !grenade.isActive || !SemiFunc.IsMasterClientOrSingleplayer())
            return;
        if (grab != null && grab.grabbed)
            return;
        // Impacts with a relative speed below 2.5 are ignored, as are collisions with players.
        if (c.relativeVelocity.magnitude < 2.5f)
            return;
        if (c.collider.GetComponentInParent<PlayerAvatar>() != null)
            return;
        done = true;
        grenade.TickEnd();
    }

    void Update()
    {
        // Clears the latch once the grenade is inactive, so a later activation can trigger on
        // impact again.
        if (done && grenade != null && !grenade.isActive)
            done = false;
    }
}

internal class C4Behaviour : MonoBehaviour
{
    ItemGrenade grenade;
    ItemToggle toggle;
    PhysGrabObject grab;
    Rigidbody rb;
    Light lamp;
    bool armed, lastToggle, stuck;
    FixedJoint joint;

    void Start()
    {
        grenade = GetComponent<ItemGrenade>();
        toggle = GetComponent<ItemToggle>();
        grab = GetComponent<PhysGrabObject>();
        rb = GetComponent<Rigidbody>();
        // The starting toggle state is recorded so that the initial state is not counted as a
        // flip.
        lastToggle = toggle != null && toggle.toggleState;
        var lo = new GameObject("C4 Light");
        lo.transform.SetParent(transform, false);
        lamp = lo.AddComponent<Light>();
        lamp.type = LightType.Point;
        lamp.color = Color.red;
        lamp.range = 1.5f;
        lamp.intensity = 0f;
    }

    void Update()
    {
        if (grenade == null || toggle == null || grab == null)
            return;
        if (lamp != null)
            lamp.intensity = grenade.isActive && Mathf.Repeat(Time.time, 1f) < .15f ? 2.5f : 0f;
        // On the activating player's own client, pressing Reload while holding nothing flips the
        // toggle over the network; the host reacts to that flip below.
        if (grenade.isActive && PlayerAvatar.instance != null && grenade.activatorPlayerAvatar == PlayerAvatar.instance
            && PhysGrabber.instance != null && !PhysGrabber.instance.grabbed && !grab.grabbed
            && PlayerController.instance != null && PlayerController.instance.InputDisableTimer <= 0f
            && SemiFunc.InputDown(InputKey.Reload))
            toggle.ToggleItem(!toggle.toggleState, SemiFunc.PhotonViewIDPlayerAvatarLocal());
        if (!SemiFunc.IsMasterClientOrSingleplayer())
            return;
        // When the timer ends, the charge is disarmed and unstuck, and lastToggle is resynced so
        // the next flip is measured from the current state.
        if (armed && !grenade.isActive)
        {
            armed = false;
            Unstick();
            lastToggle = toggle.toggleState;
        }
        bool flipped = toggle.toggleState != lastToggle;
        lastToggle = toggle.toggleState;
        if (!armed)
        {
            // Arming needs a flip while held: the last grabber becomes the activator before the
            // tick starts.
            if (flipped && grab.grabbed)
            {
                armed = true;
                if (grab.lastPlayerGrabbing != null)
                    grenade.SetActivator(grab.lastPlayerGrabbing);
                grenade.TickStart();
            }
            return;
        }
        // Picking up an armed charge releases its stick. A flip made while it is held is consumed
        // by the lastToggle update above and does not detonate it.
        if (grab.grabbed)
        {
            if (stuck)
                Unstick();
            return;
        }
        // A flip while the armed charge is not held detonates it immediately through TickEnd.
        if (flipped)
        {
            Unstick();
            grenade.TickEnd();
        }
    }

    void OnCollisionEnter(Collision c)
    {
        if (!armed || stuck || !SemiFunc.IsMasterClientOrSingleplayer() || grab == null || grab.grabbed)
            return;
        if (c.collider.GetComponentInParent<PlayerAvatar>() != null)
            return;
        // The charge sticks to a non-kinematic rigidbody with a joint; otherwise it freezes its
        // own body by making it kinematic.
        var target = c.rigidbody;
        if (target != null && !target.isKinematic)
        {
            joint = gameObject.AddComponent<FixedJoint>();
            joint.connectedBody = target;
        }
        else
            rb.isKinematic = true;
        stuck = true;
    }

    /// <summary>
    /// Only the host restores the body to non-kinematic, matching the host-only sticking in
    /// OnCollisionEnter.
    /// </summary>
    void Unstick()
    {
        if (joint != null)
            Destroy(joint);
        joint = null;
        if (rb != null && SemiFunc.IsMasterClientOrSingleplayer())
            rb.isKinematic = false;
        stuck = false;
    }
}
