// The start: does the host's part. It loads the plug-in as BepInEx does, lets the game make the shop,
// then does what players and other mods do, printing after each what the scene shows.
using System;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Bootstrap;
using TargetDummy;
using TMPro;
using UnityEngine;
using Object = UnityEngine.Object;

Chainloader.LoadPlugins(typeof(AllyApi).Assembly);
LevelGenerator.Load(shop: true);
Engine.Run(3f);

var target = Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).First(t => t.name == "Target Dummy");
var ally = AllyApi.Root;

// An enemy's hurt zone reaches the Target.
var bite = Zone("Enemy Bite", target);
bite.enemyLogic = true;
bite.enemyDamage = 120;
bite.enemyHitForce = 10f;
bite.enemyStun = true;
bite.enemyStunTime = 1.5f;
Watch("An enemy's hurt zone on the Target", () => Object.Destroy(bite.gameObject));

// A crate thrown at the Target.
var crate = GameObject.CreatePrimitive(PrimitiveType.Cube);
crate.name = "Crate";
crate.transform.localScale = Vector3.one * 0.5f;
crate.transform.position = target.position + Vector3.up * 1.5f + target.forward * 1.5f;
var body = crate.AddComponent<Rigidbody>();
body.mass = 2f;
body.velocity = -target.forward * 12f;
crate.AddComponent<PhysGrabObjectImpactDetector>();
Watch("A thrown crate on the Target", () => Object.Destroy(crate));

// A hazard that hurts players reaches the Ally.
var spikes = Zone("Spikes", ally);
spikes.playerLogic = true;
spikes.playerDamage = 30;
spikes.playerHitForce = 5f;
Watch("A hazard on the Ally", () => Object.Destroy(spikes.gameObject));

// A healing item heals the teammate it finds among the players.
var teammate = SemiFunc.PlayerGetList().First(p => SemiFunc.PlayerGetName(p) == "Ally Dummy");
Watch("A heal on the Ally through its PlayerHealth", () => teammate.playerHealth.HealOther(25));

Watch("Another mod: AllyApi.Hurt(50)", () => AllyApi.Hurt(50, Vector3.forward));
Watch("Another mod: AllyApi.Heal(10)", () => AllyApi.Heal(10, ally.position + Vector3.forward));
Console.WriteLine($"AllyApi: Exists {AllyApi.Exists}, Health {AllyApi.Health}/{AllyApi.MaxHealth}, IsFullHealth {AllyApi.IsFullHealth}.");

static HurtCollider Zone(string name, Transform near)
{
    var box = new GameObject(name).AddComponent<BoxCollider>();
    box.isTrigger = true;
    box.size = Vector3.one * 0.6f;
    box.transform.position = near.position + Vector3.up * 1.4f + near.forward * 0.5f;
    return box.gameObject.AddComponent<HurtCollider>();
}

// Steps a few frames after what is done, then prints every text the scene shows.
static void Watch(string what, Action after)
{
    Engine.Run(0.2f);
    after();
    Engine.Run(0.1f);
    Console.WriteLine($"--- {what}:");
    foreach (var text in Object.FindObjectsByType<TextMeshPro>(FindObjectsSortMode.None).Where(t => t.text != "Cosmetics"))
        Console.WriteLine($"    {PathOf(text.transform)}: {Regex.Replace(text.text, "<[^>]+>", "").Replace("\n", " / ")}");
}

static string PathOf(Transform t) => t.parent == null ? t.name : PathOf(t.parent) + "/" + t.name;
