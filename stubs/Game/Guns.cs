// Stand-in for the game's guns (gun states, shot, battery drain, shot sound, bullet damage): plain replacement so the plug-in can run outside the game.
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

[System.Serializable]
public class Sound
{
    public AudioClip[] Sounds = new AudioClip[0];
    public float PitchRandom = 0.1f;
    public AudioClip LastPlayed;

    /// <summary>
    /// Only stores a randomly picked clip in LastPlayed and ignores position and PitchRandom; the
    /// game's Sound plays the clip as audio at that position.
    /// </summary>
    public void Play(Vector3 position)
    {
        if (Sounds != null && Sounds.Length > 0) LastPlayed = Sounds[Random.Range(0, Sounds.Length)];
    }
}

public class HurtCollider : MonoBehaviour
{
    public int enemyDamage, playerDamage;
    public float enemyHitForce, physHitForce, playerTumbleForce;
    public bool enemyStun;
    public float enemyStunTime;
}

public class ItemGunTranq : MonoBehaviour
{
}

public class ItemGunLaser : MonoBehaviour
{
}

public class ItemGunRevolver : MonoBehaviour
{
}

public class ItemGun : MonoBehaviour
{
    public enum State { Idle, OutOfAmmo, Shooting, Cooldown }
    public State stateCurrent;
    public bool stateStart;
    public float shootCooldown = 0.5f, gunRecoilForce = 5f, cameraShakeMultiplier = 1f, gunRandomSpread;
    public int numberOfBullets = 1;
    public bool batteryDrainFullBar;
    public int batteryDrainFullBars = 1;
    public float batteryDrain = 10f;
    public GameObject bulletPrefab;
    public Transform gunMuzzle;
    public Sound soundShoot = new Sound();
    public PhysGrabObject physGrabObject;
    public int shotsFired;
    ItemToggle toggle;
    ItemBattery battery;
    bool lastToggle;
    float stateTimer, lastShot = -100f;

    void Awake()
    {
        toggle = GetComponent<ItemToggle>();
        battery = GetComponent<ItemBattery>();
        if (physGrabObject == null) physGrabObject = GetComponent<PhysGrabObject>();
        if (toggle != null) lastToggle = toggle.toggleState;
    }

    void Update()
    {
        // A toggle flip is a trigger pull; one that comes while the gun is busy is lost.
        bool pulled = toggle != null && toggle.toggleState != lastToggle;
        if (toggle != null) lastToggle = toggle.toggleState;
        stateStart = false;
        stateTimer += Time.deltaTime;
        switch (stateCurrent)
        {
            case State.Idle:
                if (pulled && SemiFunc.IsMasterClientOrSingleplayer() && !Shoot() && battery != null && battery.batteryLife <= 0f)
                    StateSet(State.OutOfAmmo);
                break;
            case State.Shooting:
                StateSet(State.Cooldown);
                break;
            case State.Cooldown:
                // Counted from the shot itself, so shots can come shootCooldown apart.
                if (CooledDown) StateSet(State.Idle);
                break;
            case State.OutOfAmmo:
                if (stateTimer >= 0.5f) StateSet(State.Idle);
                break;
        }
    }

    // A millisecond's grace, so float time never costs a whole frame.
    bool CooledDown => Time.time - lastShot >= shootCooldown - 0.001f;

    void StateSet(State state)
    {
        stateCurrent = state;
        stateStart = true;
        stateTimer = 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Shoot()
    {
        if (battery != null && battery.batteryLife <= 0f) return false;
        if (!CooledDown) return false;
        lastShot = Time.time;
        if (battery != null)
        {
            battery.batteryLife -= batteryDrainFullBar ? 100f / Mathf.Max(1, battery.batteryBars) * batteryDrainFullBars : batteryDrain;
            // Rounding must not leave a shot's worth of nothing in the battery.
            if (battery.batteryLife < 0.01f) battery.batteryLife = 0f;
        }
        if (physGrabObject != null && physGrabObject.rb != null && gunMuzzle != null)
            physGrabObject.rb.AddForce(-gunMuzzle.forward * gunRecoilForce);
        if (SemiFunc.IsMultiplayer()) GetComponent<PhotonView>().RPC("ShootRPC", RpcTarget.All);
        else ShootRPC();
        StateSet(State.Shooting);
        return true;
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShootRPC(PhotonMessageInfo _info = default)
    {
        shotsFired++;
        if (gunMuzzle == null) return;
        soundShoot?.Play(gunMuzzle.position);
        var hurt = bulletPrefab != null ? bulletPrefab.GetComponentInChildren<HurtCollider>(true) : null;
        if (hurt == null || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        var shooter = physGrabObject != null ? physGrabObject.lastPlayerGrabbing : null;
        int mask = SemiFunc.LayerMaskGetVisionObstruct() | LayerMask.GetMask("Enemy", "Player");
        for (int i = 0; i < numberOfBullets; i++)
        {
            var forward = gunMuzzle.forward;
            var axis = Vector3.Cross(forward, Random.insideUnitSphere);
            var dir = axis.sqrMagnitude > 1e-6f ? Quaternion.AngleAxis(Random.Range(0f, gunRandomSpread), axis.normalized) * forward : forward;
            foreach (var hit in Physics.RaycastAll(gunMuzzle.position, dir, 100f, mask, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
            {
                var t = hit.collider.transform;
                if (t.IsChildOf(transform) || (shooter != null && t.IsChildOf(shooter.transform))) continue;
                Hit(hit, dir, hurt);
                break;
            }
        }
    }

    static void Hit(RaycastHit hit, Vector3 dir, HurtCollider hurt)
    {
        var body = hit.collider.GetComponentInParent<EnemyRigidbody>();
        var player = hit.collider.GetComponentInParent<PlayerAvatar>();
        var rb = hit.collider.attachedRigidbody;
        if (body != null && body.enemy != null)
        {
            var enemy = body.enemy;
            if (enemy.HasHealth) enemy.Health.Hurt(hurt.enemyDamage, dir);
            if (hurt.enemyStun && enemy.HasStateStunned) enemy.StateStunned.Set(hurt.enemyStunTime);
            if (rb != null) rb.AddForce(dir * hurt.enemyHitForce);
        }
        else if (player != null && player.playerHealth != null)
            player.playerHealth.HurtOther(hurt.playerDamage, hit.point, false);
        else if (rb != null)
            rb.AddForce(dir * hurt.physHitForce);
    }
}
