// Stand-in for the game's own classes (global namespace): a plain level, shop or not, with the cosmetics
// gacha machine, the local player, hurt zones, thrown objects, and blank placeholder prefabs of the Robe
// and the player's droid. Only what the plug-in calls, with the names its patches and lookups use.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;

public static class SemiFunc
{
    public static bool IsMultiplayer() => PhotonNetwork.InRoom;
    public static bool IsMasterClientOrSingleplayer() => !IsMultiplayer() || PhotonNetwork.IsMasterClient;
    public static bool RunIsShop() => LevelGenerator.Instance != null && LevelGenerator.Instance.Shop;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static List<PlayerAvatar> PlayerGetList() => Object.FindObjectsByType<PlayerAvatar>(FindObjectsSortMode.None).ToList();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static PlayerAvatar PlayerAvatarGetFromPhotonID(int photonID) =>
        PlayerGetList().FirstOrDefault(p => p.photonView != null && p.photonView.ViewID == photonID);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static string PlayerGetName(PlayerAvatar player) => player.playerName;
}

public class PlayerAvatar : MonoBehaviour
{
    public PhotonView photonView;
    public PlayerHealth playerHealth;
    public PlayerVisionTarget PlayerVisionTarget;
    internal string playerName;
}

public class PlayerHealth : MonoBehaviour
{
    internal int health = 100;
    internal int maxHealth = 100;
    internal PlayerAvatar playerAvatar;
    internal PhotonView photonView;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Heal(int healAmount) => health = Mathf.Min(maxHealth, health + healAmount);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HealOther(int healAmount) => Heal(healAmount);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hurt(int damage) => health = Mathf.Max(0, health - damage);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HurtOther(int damage, Vector3 hurtPosition) => Hurt(damage);
}

public class PlayerVisionTarget : MonoBehaviour
{
    public Transform VisionTransform;
    internal PlayerAvatar PlayerAvatar;
    internal PhotonView PhotonView;
}

// A zone that hurts what it touches; which of players, enemies and physics objects it tests is set on it.
public class HurtCollider : MonoBehaviour
{
    public bool playerLogic, enemyLogic, physLogic;
    public int playerDamage, enemyDamage;
    public bool playerKill, enemyKill, enemyStun;
    public float playerDamageCooldown = 0.25f, enemyDamageCooldown = 0.25f, physDamageCooldown = 0.25f;
    public float playerHitForce, playerTumbleForce, playerStunTime, playerTumbleTime;
    public float enemyHitForce, enemyHitTorque, enemyStunTime, enemyFreezeTime;
    public float physHitForce, physHitTorque;

    /// <summary>
    /// OnEnable and OnDisable are empty and nothing tests contacts, so this zone hurts nothing by
    /// itself. In the game, a hurt collider deals its set damage to what it touches.
    /// </summary>
    private void OnEnable() { }
    private void OnDisable() { }
}

// Works out how hard a grabbed object hits: the speed it had two frames back, times its mass.
public class PhysGrabObjectImpactDetector : MonoBehaviour
{
    private Rigidbody rb;
    private float breakForce, impactForce;
    private float impactLevel1 = 40f, impactLevel2 = 100f, impactLevel3 = 200f;
    private Vector3 previousVelocityRaw, previousPreviousVelocityRaw;
    internal bool inCart;

    private void Awake() => rb = GetComponent<Rigidbody>();

    private void Update()
    {
        previousPreviousVelocityRaw = previousVelocityRaw;
        previousVelocityRaw = rb.velocity;
    }

    private void OnCollisionStay(Collision collision) => breakForce = impactForce = previousPreviousVelocityRaw.magnitude * rb.mass * 10f;
}

public class EnemyHealth : MonoBehaviour
{
    public int health = 200;
    public bool objectHurt = true;
    public float objectHurtMultiplier = 1.5f;
    private float damageResistance = 0.3f;
}

public class CosmeticShopMachine : MonoBehaviour
{
    public static CosmeticShopMachine instance;
    public List<TextMeshPro> screenCosmeticTexts;
    private Collider infoTextTrigger;

    private void Awake()
    {
        instance = this;
        infoTextTrigger = GetComponentsInChildren<Collider>(true).FirstOrDefault(c => c.isTrigger);
        screenCosmeticTexts = GetComponentsInChildren<TextMeshPro>(true).ToList();
    }
}

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public bool Generated;
    public bool Shop;
    private static TMP_FontAsset font;

    // Loads a new level; it is generated on the next frame.
    public static void Load(bool shop)
    {
        SceneManager.LoadScene(shop ? "Shop" : "Level");
        if (font == null) MakePrefabs();
        Instance = new GameObject("Level Generator").AddComponent<LevelGenerator>();
        Instance.Shop = shop;
    }

    private void Start()
    {
        // A 12 x 12 m room, 4 m high, its floor's top at y = 0.
        Block("Floor", new Vector3(0f, -0.25f, 0f), new Vector3(12f, 0.5f, 12f));
        Block("Ceiling", new Vector3(0f, 4.25f, 0f), new Vector3(12f, 0.5f, 12f));
        Block("Wall North", new Vector3(0f, 2f, 6.25f), new Vector3(12.5f, 4f, 0.5f));
        Block("Wall South", new Vector3(0f, 2f, -6.25f), new Vector3(12.5f, 4f, 0.5f));
        Block("Wall East", new Vector3(6.25f, 2f, 0f), new Vector3(0.5f, 4f, 12.5f));
        Block("Wall West", new Vector3(-6.25f, 2f, 0f), new Vector3(0.5f, 4f, 12.5f));

        // The gacha machine against the north wall, facing the room; it wakes once it is whole.
        var machine = new GameObject("Cosmetic Shop Machine");
        machine.SetActive(false);
        machine.transform.position = new Vector3(0f, 0f, 5f);
        machine.transform.rotation = Quaternion.LookRotation(Vector3.back);
        Piece("Body", machine.transform, new Vector3(0f, 1f, 0f), new Vector3(1.2f, 2f, 1f), new Color(0.8f, 0.2f, 0.6f));
        var trigger = new GameObject("Info Trigger").AddComponent<BoxCollider>();
        trigger.transform.SetParent(machine.transform, false);
        trigger.transform.localPosition = new Vector3(0f, 1f, 1.2f);
        trigger.isTrigger = true;
        var screen = new GameObject("Screen").AddComponent<TextMeshPro>();
        screen.transform.SetParent(machine.transform, false);
        screen.font = font;
        screen.text = "Cosmetics";
        machine.AddComponent<CosmeticShopMachine>();
        machine.SetActive(true);

        var camera = new GameObject("Main Camera") { tag = "MainCamera" };
        camera.AddComponent<Camera>();
        camera.transform.position = new Vector3(0f, 1.6f, -3f);

        var player = new GameObject("Player");
        var view = player.AddComponent<PhotonView>();
        view.ViewID = 1001;
        var avatar = player.AddComponent<PlayerAvatar>();
        avatar.photonView = view;
        avatar.playerName = "Player";
        avatar.playerHealth = player.AddComponent<PlayerHealth>();
        avatar.playerHealth.playerAvatar = avatar;
        avatar.playerHealth.photonView = view;
        Generated = true;
    }

    private static void Block(string name, Vector3 position, Vector3 size)
    {
        var box = new GameObject(name).AddComponent<BoxCollider>();
        box.transform.position = position;
        box.size = size;
    }

    private static GameObject Piece(string name, Transform parent, Vector3 position, Vector3 scale, Color color)
    {
        var piece = GameObject.CreatePrimitive(PrimitiveType.Cube);
        piece.name = name;
        piece.transform.SetParent(parent, false);
        piece.transform.localPosition = position;
        piece.transform.localScale = scale;
        piece.GetComponent<MeshRenderer>().sharedMaterial.color = color;
        return piece;
    }

    // Blank placeholder art for the prefabs the plug-in borrows, each with one piece its filters drop.
    private static void MakePrefabs()
    {
        font = new TMP_FontAsset { name = "Game Font" };

        var robe = new GameObject("Enemy - Robe");
        Resources.Add("Enemies/Enemy - Robe", robe);
        robe.AddComponent<EnemyHealth>();
        var hips = new GameObject("Hips").transform;
        hips.SetParent(robe.transform, false);
        hips.localPosition = new Vector3(0f, 1f, 0f);
        var cloth = new GameObject("Robe Cloth").AddComponent<SkinnedMeshRenderer>();
        cloth.transform.SetParent(robe.transform, false);
        cloth.transform.localPosition = new Vector3(0f, 1.1f, 0f);
        cloth.transform.localScale = new Vector3(0.9f, 2.2f, 0.6f);
        cloth.sharedMesh = Mesh.Primitive(PrimitiveType.Cube);
        cloth.sharedMaterial = new Material(Shader.Find("Standard")) { color = new Color(0.2f, 0.2f, 0.25f) };
        cloth.bones = new[] { hips };
        cloth.rootBone = hips;
        Piece("Map Icon", robe.transform, new Vector3(0f, 3f, 0f), new Vector3(0.5f, 0.01f, 0.5f), Color.red);

        var droid = new GameObject("PlayerAvatar");
        Resources.Add("PlayerAvatar", droid);
        Piece("Legs", droid.transform, new Vector3(0f, 0.3f, 0f), new Vector3(0.5f, 0.6f, 0.3f), Color.gray);
        Piece("Body", droid.transform, new Vector3(0f, 0.9f, 0f), new Vector3(0.6f, 0.6f, 0.4f), Color.gray);
        Piece("Head", droid.transform, new Vector3(0f, 1.4f, 0f), new Vector3(0.5f, 0.4f, 0.4f), Color.gray);
        Piece("Flashlight", droid.transform, new Vector3(0.2f, 1f, 0.3f), new Vector3(0.1f, 0.1f, 0.3f), Color.white);
    }
}
