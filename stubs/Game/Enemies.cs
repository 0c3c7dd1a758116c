// Stand-in for the game's enemies (body, health, stun, vision, the director's lure): plain replacement so the plug-in can run outside the game.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Enemy : MonoBehaviour
{
    public bool HasHealth, HasStateStunned;
    public EnemyHealth Health;
    public EnemyStateStunned StateStunned;
    public EnemyVision Vision;
    public bool investigating;
    public Vector3 investigatePoint;
}

public class EnemyRigidbody : MonoBehaviour
{
    public Enemy enemy;
}

public class EnemyParent : MonoBehaviour
{
    public enum Difficulty { Difficulty1, Difficulty2, Difficulty3 }
    public string enemyName;
    public Difficulty difficulty;
    public Enemy enemy;

    // Root → "Enemy" (health, stun, vision with eyes at 1.6 m) and "Rigidbody" (the body the world touches).
    public static EnemyParent Create(string name, int difficulty, Vector3 pos, Quaternion rot)
    {
        var root = new GameObject("Enemy - " + name);
        root.transform.SetPositionAndRotation(pos, rot);
        var parent = root.AddComponent<EnemyParent>();
        parent.enemyName = name;
        parent.difficulty = (Difficulty)Mathf.Clamp(difficulty, 0, 2);
        var logic = new GameObject("Enemy");
        logic.transform.SetParent(root.transform, false);
        var enemy = parent.enemy = logic.AddComponent<Enemy>();
        enemy.Health = logic.AddComponent<EnemyHealth>();
        enemy.Health.health = enemy.Health.healthCurrent = 100 * ((int)parent.difficulty + 1);
        enemy.HasHealth = true;
        enemy.StateStunned = logic.AddComponent<EnemyStateStunned>();
        enemy.HasStateStunned = true;
        var eyes = new GameObject("Vision");
        eyes.transform.SetParent(logic.transform, false);
        eyes.transform.localPosition = Vector3.up * 1.6f;
        enemy.Vision = logic.AddComponent<EnemyVision>();
        enemy.Vision.VisionTransform = eyes.transform;
        var body = new GameObject("Rigidbody") { layer = LayerMask.NameToLayer("Enemy") };
        body.transform.SetParent(root.transform, false);
        body.transform.localPosition = Vector3.up * 0.9f;
        body.AddComponent<Rigidbody>();
        body.AddComponent<EnemyRigidbody>().enemy = enemy;
        body.AddComponent<PhysGrabObject>();
        body.AddComponent<BoxCollider>().size = new Vector3(0.8f, 1.8f, 0.8f);
        return parent;
    }
}

public class EnemyHealth : MonoBehaviour
{
    public int health = 100, healthCurrent = 100;
    public bool dead;

    public void Hurt(int _damage, Vector3 _hurtDirection)
    {
        if (dead || _damage <= 0) return;
        healthCurrent = Mathf.Max(0, healthCurrent - _damage);
        if (healthCurrent > 0) return;
        // Dead, the body no longer stops bullets, trips mines or takes blasts.
        dead = true;
        var parent = GetComponentInParent<EnemyParent>();
        foreach (var c in (parent != null ? parent.gameObject : gameObject).GetComponentsInChildren<Collider>())
            c.enabled = false;
    }
}

public class EnemyStateStunned : MonoBehaviour
{
    public bool stunned;
    public float stunTimer;

    public void Set(float time)
    {
        stunTimer = Mathf.Max(stunTimer, time);
        stunned = stunTimer > 0f;
    }

    void Update()
    {
        if (!stunned) return;
        stunTimer -= Time.deltaTime;
        if (stunTimer > 0f) return;
        stunTimer = 0f;
        stunned = false;
    }
}

public class EnemyVision : MonoBehaviour
{
    public Transform VisionTransform;
    public float range = 20f;
    readonly Dictionary<PlayerAvatar, int> seenFrame = new Dictionary<PlayerAvatar, int>();
    Enemy enemy;

    void Awake() => enemy = GetComponent<Enemy>();

    public bool SeesPlayer(PlayerAvatar player) =>
        player != null && seenFrame.TryGetValue(player, out var frame) && frame == Time.frameCount;

    // Each frame: every living player within range whose vision target no wall hides.
    void Update()
    {
        if (enemy == null || VisionTransform == null) return;
        if ((enemy.HasHealth && enemy.Health.dead) || (enemy.HasStateStunned && enemy.StateStunned.stunned)) return;
        var self = transform.parent != null ? transform.parent : transform;
        var eye = VisionTransform.position;
        foreach (var player in SemiFunc.PlayerGetAll())
        {
            if (player.isDisabled || player.PlayerVisionTarget == null) continue;
            var target = player.PlayerVisionTarget.VisionTransform.position;
            float distance = Vector3.Distance(eye, target);
            if (distance > range) continue;
            if (Physics.RaycastAll(eye, target - eye, distance, SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore)
                .Any(h => !h.collider.transform.IsChildOf(self))) continue;
            VisionTrigger(player.photonView != null ? player.photonView.ViewID : -1, player, false, distance < 5f);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void VisionTrigger(int playerID, PlayerAvatar player, bool culled, bool playerNear)
    {
        seenFrame[player] = Time.frameCount;
    }
}

public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;
    public int investigateCount;

    void Awake() => instance = this;

    public void SetInvestigate(Vector3 position, float radius)
    {
        investigateCount++;
        foreach (var enemy in FindObjectsByType<Enemy>(FindObjectsSortMode.None))
        {
            if ((enemy.HasHealth && enemy.Health.dead) || Vector3.Distance(enemy.transform.position, position) > radius) continue;
            enemy.investigating = true;
            enemy.investigatePoint = position;
        }
    }
}
