/*
 * Sets up each test against shared static state. The static constructor sends console output to
 * one writer and runs Chainloader.LoadPlugins on the assembly that holds AllyApi, once per run.
 * Each test's constructor then resets settings, models, Photon flags, raised events and the log.
 * Helpers build a level and advance the engine, place colliders and thrown crates, and find a
 * dummy's number texts. Dispose loads the "Empty" scene, and parallel runs are disabled because
 * all of this state is static.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Photon.Pun;
using TMPro;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TargetDummy.Tests;

// The plug-in loaded once, as the loader does, and a fresh level for each test.
public abstract class World : IDisposable
{
    private static readonly StringWriter log = new();

    static World()
    {
        // Log reads this writer; each test's constructor clears it, so Log holds only that test's
        // output.
        Console.SetOut(log);
        Chainloader.LoadPlugins(typeof(AllyApi).Assembly);
    }

    protected World()
    {
        // Every setting at its default, and each model built anew with them.
        foreach (var field in typeof(Settings).GetFields(BindingFlags.Static | BindingFlags.NonPublic))
            if (field.GetValue(null) is ConfigEntryBase entry) entry.BoxedValue = entry.DefaultValue;
        // Both models get "tried" set back to false, so neither keeps what an earlier test left.
        foreach (var model in new[] { BorrowedModel.Robe, BorrowedModel.Droid })
            typeof(BorrowedModel).GetField("tried", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(model, false);
        // Every test starts outside a room and not as master client.
        PhotonNetwork.InRoom = PhotonNetwork.IsMasterClient = false;
        PhotonNetwork.Raised.Clear();
        log.GetStringBuilder().Clear();
    }

    public void Dispose() => UnityEngine.SceneManagement.SceneManager.LoadScene("Empty");

    protected static string Log => log.ToString();

    // A new level; `before` runs once it is generated and before the machine is surveyed.
    protected static void Level(bool shop = true, Action before = null)
    {
        LevelGenerator.Load(shop);
        // One step first, so `before` sees the generated level; then a second of frames.
        Engine.Step();
        before?.Invoke();
        Engine.Run(1f);
    }

    protected static void Frames(float seconds = 0.1f) => Engine.Run(seconds);

    protected static Transform Child(Transform parent, string path)
    {
        // Each segment searches only the direct children of the current transform; an unmatched
        // last segment returns null.
        foreach (var name in path.Split('/'))
            parent = parent.Cast<Transform>().FirstOrDefault(t => t.name == name);
        return parent;
    }

    protected static BoxCollider Block(Vector3 center, Vector3 size)
    {
        var box = new GameObject("Block").AddComponent<BoxCollider>();
        box.transform.position = center;
        box.size = size;
        return box;
    }

    protected static HurtCollider Zone(Vector3 at, Action<HurtCollider> set)
    {
        var box = new GameObject("Zone").AddComponent<BoxCollider>();
        box.isTrigger = true;
        box.size = Vector3.one * 0.6f;
        box.transform.position = at;
        // `set` configures the zone before it is returned, so no frame runs with defaults.
        var zone = box.gameObject.AddComponent<HurtCollider>();
        set(zone);
        return zone;
    }

    /// <summary>
    /// The custom data is an object array whose second element is the float array.
    /// </summary>
    protected static float[] Payload(ExitGames.Client.Photon.EventData e) => (float[])((object[])e.CustomData)[1];

    private protected static GameObject Throw(Dummy at, float speed, float mass)
    {
        var crate = GameObject.CreatePrimitive(PrimitiveType.Cube);
        crate.transform.localScale = Vector3.one * 0.5f;
        // The crate starts 1.2 beyond ChestOf, so 1.6 in front of Chest, and flies back along
        // -forward; speed 5 gives 5 units a second toward the dummy.
        crate.transform.position = ChestOf(at) + at.transform.forward * 1.2f;
        var body = crate.AddComponent<Rigidbody>();
        body.mass = mass;
        body.velocity = -at.transform.forward * speed;
        crate.AddComponent<PhysGrabObjectImpactDetector>();
        return crate;
    }

    private protected static Vector3 ChestOf(Dummy d) => d.Chest.position + d.transform.forward * 0.4f;

    // The texts of the numbers that are up, newest last.
    protected static List<TextMeshPro> Numbers() =>
        Object.FindObjectsByType<TextMeshPro>(FindObjectsSortMode.None).Where(t => t.name == "Target Dummy Number").ToList();

    /// <summary>
    /// Finds a direct child by exact name through Child.
    /// </summary>
    private protected static TextMeshPro Total(Dummy d) => Child(d.transform, "Target Dummy Total").GetComponent<TextMeshPro>();
}
