using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace TargetDummy;

/**<summary>A model the game already has loaded, used for one of the dummies (the Robe stunt double, or the player's droid body).</summary>*/
internal class BorrowedModel
{
    /**<summary>Makes a copy of the model (once it's found) to stand in for the real one.</summary>*/
    internal GameObject Spawn(Transform parent)
    {
        // Building runs at most once per model, even when it fails, so a missing or broken model
        // logs one error rather than one per spawn.
        if (!tried)
        {
            tried = true;
            try { template = Build(); }
            catch (Exception e) { Plugin.Log.LogError($"Building the {label} for the dummy failed: {e}"); }
        }
        // A null template means the dummy gets no model; callers must handle the null return.
        if (template == null)
            return null;

        // The template sits under the inactive holder, so the clone takes the parent's active
        // state rather than the holder's.
        var clone = Object.Instantiate(template, parent, false);
        clone.name = label;
        return clone;
    }

    /**<summary>Builds the prefab of the visible model to use.</summary>*/
    private GameObject Build()
    {
        GameObject found = null;
        string foundPath = null;
        // Paths are tried in order and the first that loads wins, so earlier entries take
        // priority.
        foreach (var p in paths)
        {
            found = Resources.Load<GameObject>(p);
            if (found != null)
            {
                foundPath = p;
                break;
            }
        }
        if (found == null)
        {
            Plugin.Log.LogError($"No {label} model found ({string.Join(", ", paths)}); the dummy will be just the stand.");
            return null;
        }

        // The holder is inactive so that copies made under it don't run their scripts or show up;
        // it is made once and shared by both models.
        if (holder == null)
        {
            holder = new GameObject("TargetDummy.PrefabHolder");
            holder.SetActive(false);
            Object.DontDestroyOnLoad(holder);
            holder.hideFlags = HideFlags.HideAndDontSave;
        }
        var clone = Object.Instantiate(found, holder.transform);
        clone.transform.localPosition = Vector3.zero;
        clone.transform.localRotation = Quaternion.identity;
        clone.transform.localScale = Vector3.one;

        // Stats are read from the full copy here, because the mirrored visual built below keeps
        // only renderers and has no EnemyHealth.
        if (readRobeStats)
            ReadRobeStats(clone);

        var hide = SplitList(hideSetting());

        var renderers = clone.GetComponentsInChildren<Renderer>(true);
        // A renderer counts as active only if it is enabled and every object between it and the
        // clone's root is switched on.
        bool active(Renderer r) => r.enabled && ActiveUnder(r.transform, clone.transform);
        var keep = new List<Renderer>();
        foreach (var r in renderers)
            if (Usable(r, clone.transform, hide) && active(r))
                keep.Add(r);

        // If that kept nothing (a visible mesh can hide on a disabled piece), take every mesh that looks like geometry instead
        if (keep.Count == 0)
            foreach (var r in renderers)
                if (Usable(r, clone.transform, hide) && !LooksLikeEffect(r.transform, clone.transform))
                    keep.Add(r);

        if (Settings.LogRobeParts.Value)
            LogParts(foundPath, renderers, keep, clone.transform);

        // Both passes can keep nothing, for example when every mesh is on a map or UI layer or
        // hidden in the settings.
        if (keep.Count == 0)
        {
            Plugin.Log.LogError($"The {label} has no visible meshes; the dummy will be just the stand.");
            Object.Destroy(clone);
            return null;
        }

        var visual = MirrorVisuals(clone, keep);
        visual.name = "TargetDummy " + label;
        // The full clone is destroyed once mirrored, so its scripts and colliders never reach the
        // template.
        Object.Destroy(clone);
        return visual;
    }

    /**<summary>Takes the Robe's health and resistance before the whole copy is thrown away.</summary>*/
    private static void ReadRobeStats(GameObject clone)
    {
        var health = clone.GetComponentInChildren<EnemyHealth>(true);
        if (health == null)
        {
            Plugin.Log.LogWarning("The Robe has no EnemyHealth; numbers use raw damage.");
            return;
        }
        RobeObjectHurt = health.objectHurt;
        RobeObjectHurtMultiplier = health.objectHurtMultiplier;
        // The field is read by reflection by name; if it isn't found, the resistance stays at its
        // default of 0.
        var resistance = AccessTools.Field(typeof(EnemyHealth), "damageResistance");
        if (resistance != null)
            RobeDamageResistance = (float)resistance.GetValue(health);
        Plugin.Log.LogInfo($"Robe: {health.health} hp, damage resistance {RobeDamageResistance:0.##}, thrown-object multiplier {RobeObjectHurtMultiplier:0.##}.");
    }

    /**<summary>Whether a renderer is a mesh worth showing: not on a map or UI layer, not hidden in the settings and not under a map, icon or flashlight object.</summary>*/
    private static bool Usable(Renderer r, Transform root, string[] hide)
    {
        // Only mesh renderers are kept; particle, line and sprite renderers are dropped here.
        if (!(r is SkinnedMeshRenderer) && !(r is MeshRenderer))
            return false;
        var layer = LayerMask.LayerToName(r.gameObject.layer).ToLowerInvariant();
        if (layer.Contains("map") || layer.Contains("ui"))
            return false;
        if (Matches(r, hide))
            return false;
        // The walk stops at the root, so the root's own name is never checked against these words.
        for (var t = r.transform; t != null && t != root; t = t.parent)
        {
            var name = t.name.ToLowerInvariant();
            if (name.Contains("map") || name.Contains("icon") || name.Contains("flashlight"))
                return false;
        }
        return true;
    }

    /**<summary>Whether the object and every parent up to the root are switched on.</summary>*/
    private static bool ActiveUnder(Transform t, Transform root)
    {
        for (; t != null && t != root; t = t.parent)
            if (!t.gameObject.activeSelf)
                return false;
        return true;
    }

    /// <summary>
    /// Whether the object or any parent below the root has a name containing one of EffectWords,
    /// such as "SmokeTrail" matching "smoke".
    /// </summary>
    private static bool LooksLikeEffect(Transform t, Transform root)
    {
        for (; t != null && t != root; t = t.parent)
        {
            var name = t.name.ToLowerInvariant();
            foreach (var word in EffectWords)
                if (name.Contains(word))
                    return true;
        }
        return false;
    }

    /**<summary>A comma-separated list of words as given in the settings, lower case with the spaces round each word removed.</summary>*/
    private static string[] SplitList(string s)
    {
        var words = new List<string>();
        // A null setting is treated as empty, and empty pieces are dropped, so "a, ,B" gives ["a",
        // "b"].
        foreach (var piece in (s ?? "").Split(','))
        {
            var word = piece.Trim().ToLowerInvariant();
            if (word.Length > 0)
                words.Add(word);
        }
        return words.ToArray();
    }

    /**<summary>Whether the renderer should be hidden, because its own name (not its parents') contains one of the given words.</summary>*/
    private static bool Matches(Renderer r, string[] words)
    {
        if (words.Length == 0)
            return false;
        var name = r.name.ToLowerInvariant();
        foreach (var word in words)
            if (name.Contains(word))
                return true;
        return false;
    }

    /**<summary>Copies the model's tree of objects and puts copies of only the kept renderers on it, so none of the model's other components come along.</summary>*/
    private static GameObject MirrorVisuals(GameObject source, List<Renderer> keep)
    {
        var map = new Dictionary<Transform, Transform>();
        var copy = MirrorTree(source.transform, holder.transform, map);

        foreach (var r in keep)
        {
            // A renderer whose transform isn't in the mirrored tree is skipped.
            if (!map.TryGetValue(r.transform, out var part))
                continue;

            if (r is SkinnedMeshRenderer skinned)
            {
                var smr = part.gameObject.AddComponent<SkinnedMeshRenderer>();
                smr.sharedMesh = skinned.sharedMesh;

                var oldBones = skinned.bones;
                var bones = new Transform[oldBones.Length];
                for (int i = 0; i < oldBones.Length; i++)
                    bones[i] = oldBones[i] != null && map.TryGetValue(oldBones[i], out var bone) ? bone : null;
                smr.bones = bones;
                smr.rootBone = skinned.rootBone != null && map.TryGetValue(skinned.rootBone, out var root) ? root : null;

                smr.localBounds = skinned.localBounds;
                smr.quality = skinned.quality;
                // With updateWhenOffscreen off, culling uses the copied localBounds.
                smr.updateWhenOffscreen = false;
                smr.sharedMaterials = skinned.sharedMaterials;

                // Blend shape weights are copied one by one so the copy keeps the source's current
                // shape.
                if (skinned.sharedMesh != null)
                    for (int i = 0; i < skinned.sharedMesh.blendShapeCount; i++)
                        smr.SetBlendShapeWeight(i, skinned.GetBlendShapeWeight(i));
            }
            else
            {
                var meshFilter = r.GetComponent<MeshFilter>();
                if (meshFilter == null || meshFilter.sharedMesh == null)
                    continue;
                part.gameObject.AddComponent<MeshFilter>().sharedMesh = meshFilter.sharedMesh;
                part.gameObject.AddComponent<MeshRenderer>().sharedMaterials = r.sharedMaterials;
            }

            // Keep the branch between the part and the copy's root active, so a kept mesh isn't left under a switched-off piece
            for (var t = part; t != null && t != copy.transform; t = t.parent)
                t.gameObject.SetActive(true);
        }
        // The copy's root is forced active after building, whatever the source root's own state
        // was.
        copy.SetActive(true);
        // Everything goes on layer 0 so no part of the copy keeps a game-specific layer.
        SetLayer(copy.transform, 0);
        return copy;
    }

    /// <summary>
    /// Copies only names and local transforms, recording each source-to-copy pair in map so
    /// renderers and bones can be found later.
    /// </summary>
    private static GameObject MirrorTree(Transform src, Transform parent, Dictionary<Transform, Transform> map)
    {
        var go = new GameObject(src.name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = src.localPosition;
        go.transform.localRotation = src.localRotation;
        go.transform.localScale = src.localScale;
        map[src] = go.transform;

        foreach (Transform child in src)
            MirrorTree(child, go.transform, map);
        // Active state is set after the children are made, matching each source object's own
        // activeSelf.
        go.SetActive(src.gameObject.activeSelf);
        return go;
    }

    private static void SetLayer(Transform t, int layer)
    {
        t.gameObject.layer = layer;
        foreach (Transform child in t)
            SetLayer(child, layer);
    }

    /**<summary>Logs every renderer in the model as kept (+) or dropped (-), with how to hide the unneeded ones.</summary>*/
    private void LogParts(string path, Renderer[] all, List<Renderer> keep, Transform root)
    {
        // Any label other than "Robe" is pointed at the droid setting.
        var config = label == "Robe" ? "HideRobeParts" : "HideDroidParts";
        var text = $"{label} pieces from '{path}' (+ = shown on the dummy). Hide any with {config} in TargetDummy.cfg:";
        foreach (var r in all)
            text += $"\n  {(keep.Contains(r) ? "+ " : "- ")}{Path(r.transform, root)} [{r.GetType().Name}, layer {LayerMask.LayerToName(r.gameObject.layer)}]";
        Plugin.Log.LogInfo(text);
    }

    /// <summary>
    /// Path from just below the root down to t, e.g. "Body/Head/Eye".
    /// </summary>
    private static string Path(Transform t, Transform root)
    {
        var path = t.name;
        for (t = t.parent; t != null && t != root; t = t.parent)
            path = $"{t.name}/{path}";
        return path;
    }

    /**<summary>The Robe stunt double, whose health stats are read as well.</summary>*/
    internal static readonly BorrowedModel Robe = new("Robe", new[] { "Enemies/Enemy - Robe" },
        () => Settings.HideRobeParts.Value, readRobeStats: true);

    /**<summary>The player's droid body.</summary>*/
    internal static readonly BorrowedModel Droid = new("Droid", new[] { "PlayerAvatar Dummy", "PlayerAvatarMenu", "PlayerAvatar" },
        () => Settings.HideDroidParts.Value, readRobeStats: false);

    /**<summary>The Robe's thrown object multiplier and whether a thrown object hurts it at all.</summary>*/
    internal static float RobeObjectHurtMultiplier { get; private set; } = 1f;
    /// <summary>
    /// Defaults stay in place when the Robe has no EnemyHealth or its stats are never read.
    /// </summary>
    internal static bool RobeObjectHurt { get; private set; } = true;

    /**<summary>The Robe's damage resistance, read from its EnemyHealth component.</summary>*/
    internal static float RobeDamageResistance { get; private set; } = 0f;

    private static readonly string[] EffectWords = { "particle", "effect", "fx", "death", "hurt", "attack", "debug", "gizmo", "flash", "spawn", "despawn", "trail", "beam", "smoke", "hit" };

    private readonly string label;
    private readonly string[] paths;
    private readonly Func<string> hideSetting;
    private readonly bool readRobeStats;

    private GameObject template;
    private bool tried;

    private BorrowedModel(string label, string[] paths, Func<string> hideSetting, bool readRobeStats)
    {
        this.label = label;
        this.paths = paths;
        this.hideSetting = hideSetting;
        this.readRobeStats = readRobeStats;
    }

    /**<summary>A hidden, inactive object that holds the built models for the whole session.</summary>*/
    private static GameObject holder;
}
