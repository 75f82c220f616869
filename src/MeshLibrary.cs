/*
 * Loads named meshes from a binary format embedded in the assembly and attaches them to the scene
 * with flat-colored materials. Get loads each file once through Load, which reads every model in
 * it into a Mesh with one submesh per part. Get then caches the result, storing a failed load as
 * null. Attach builds a child object with that mesh and one material per part, each made by
 * MakeMaterial from a template and reused by material name.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

namespace TargetDummy
{
    internal static class MeshLibrary
    {
        /// <summary>
        /// Surface settings of one submesh, kept in file order.
        /// </summary>
        internal class Part
        {
            public string MaterialName;
            public Color Color;
            public float Smoothness;
            public float Metallic;
        }

        /// <summary>
        /// One named mesh and its parts; Parts[i] describes submesh i.
        /// </summary>
        internal class Model
        {
            public string Name;
            public List<Part> Parts = new List<Part>();
            public Mesh Mesh;
        }

        /// <summary>
        /// Maps a file name to its models. A file that failed to load is stored as null, so it is
        /// not read again and Get returns null for it; unknown object names also return null.
        /// </summary>
        static readonly Dictionary<string, Dictionary<string, Model>> cache
            = new Dictionary<string, Dictionary<string, Model>>();

        internal static Model Get(string file, string objectName)
        {
            if (!cache.TryGetValue(file, out var models))
                cache[file] = models = Load(file);
            return models != null && models.TryGetValue(objectName, out var model) ? model : null;
        }

        static Dictionary<string, Model> Load(string file)
        {
            string resource = "TargetDummy.Assets." + file;
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))
            {
                if (stream == null) { Plugin.Log.LogError("Embedded model '" + resource + "' is missing."); return null; }
                using (var r = new BinaryReader(stream))
                {
                    // After the four ASCII header bytes come an int32 model count, then each
                    // model's name and int32 part count. Each part holds its material name; its
                    // color, smoothness and metallic as floats; an int32 vertex count with a
                    // position and normal per vertex; then an int32 index count and its indices.
                    if (Encoding.ASCII.GetString(r.ReadBytes(4)) != "HWM1")
                    { Plugin.Log.LogError("'" + file + "' is not a HWM1 model."); return null; }
                    var result = new Dictionary<string, Model>();
                    // The post-decrement runs the body exactly count times, and not at all for
                    // zero or a negative count.
                    for (int m = r.ReadInt32(); m-- > 0;)
                    {
                        var model = new Model { Name = ReadString(r) };
                        var vertices = new List<Vector3>();
                        var normals = new List<Vector3>();
                        var subs = new List<int[]>();
                        int parts = r.ReadInt32();
                        for (int p = 0; p < parts; p++)
                        {
                            var part = new Part
                            {
                                MaterialName = ReadString(r),
                                Color = new Color(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle()),
                                Smoothness = r.ReadSingle(),
                                Metallic = r.ReadSingle()
                            };
                            model.Parts.Add(part);
                            // Indices in the file count from the part's own first vertex, and
                            // adding baseVertex rebases them into the shared list. For example, a
                            // second part after 100 vertices turns its index 0 into 100.
                            int baseVertex = vertices.Count;
                            int vc = r.ReadInt32();
                            for (int i = 0; i < vc; i++)
                            {
                                vertices.Add(new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()));
                                normals.Add(new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()));
                            }
                            int ic = r.ReadInt32();
                            var indices = new int[ic];
                            for (int i = 0; i < ic; i++) indices[i] = r.ReadInt32() + baseVertex;
                            subs.Add(indices);
                        }
                        var mesh = new Mesh { name = model.Name };
                        // The default 16-bit index buffer reaches only 65535 vertices, so larger
                        // models switch to 32-bit indices before any data is set.
                        if (vertices.Count > 65000) mesh.indexFormat = IndexFormat.UInt32;
                        mesh.SetVertices(vertices);
                        mesh.SetNormals(normals);
                        mesh.subMeshCount = subs.Count;
                        // Bounds are skipped per submesh and computed once afterwards.
                        for (int s = 0; s < subs.Count; s++) mesh.SetTriangles(subs[s], s, false);
                        mesh.RecalculateBounds();
                        // false keeps the mesh readable on the CPU after upload.
                        mesh.UploadMeshData(false);
                        model.Mesh = mesh;
                        // A repeated model name replaces the earlier model.
                        result[model.Name] = model;
                    }
                    return result;
                }
            }
        }

        static string ReadString(BinaryReader r)
        {
            // Strings are stored as an int32 byte length followed by that many UTF-8 bytes.
            int n = r.ReadInt32();
            return Encoding.UTF8.GetString(r.ReadBytes(n));
        }

        internal static GameObject Attach(Model model, Transform parent, string name, Material template)
        {
            var go = new GameObject(name);
            // false keeps the identity local transform, so the object sits at the parent's origin;
            // it also takes the parent's layer.
            go.transform.SetParent(parent, false);
            go.layer = parent.gameObject.layer;
            go.AddComponent<MeshFilter>().sharedMesh = model.Mesh;
            var renderer = go.AddComponent<MeshRenderer>();
            var materials = new Material[model.Parts.Count];
            for (int i = 0; i < materials.Length; i++)
                materials[i] = MakeMaterial(template, model.Parts[i]);
            renderer.sharedMaterials = materials;
            return go;
        }

        static readonly Dictionary<string, Material> materialCache = new Dictionary<string, Material>();

        static Material MakeMaterial(Material template, Part part)
        {
            // The cache is keyed by material name only, so parts sharing a name get the first
            // Material made, whatever template or color later calls pass; a destroyed entry is
            // rebuilt.
            if (materialCache.TryGetValue(part.MaterialName, out var cached) && cached != null)
                return cached;

            // Without a template, the built-in Standard shader is used.
            var material = template != null ? new Material(template)
                : new Material(Shader.Find("Standard"));
            material.name = "TargetDummy " + part.MaterialName;

            // Keep the template's shader but drop its textures and emission, so only the part's own color shows.
            foreach (var texture in new[] { "_MainTex", "_BaseMap", "_BumpMap", "_MetallicGlossMap", "_EmissionMap", "_OcclusionMap" })
                if (material.HasProperty(texture)) material.SetTexture(texture, null);
            foreach (var prop in new[] { "_Color", "_BaseColor" })
                if (material.HasProperty(prop)) material.SetColor(prop, part.Color);
            if (material.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor", Color.black);
            material.DisableKeyword("_EMISSION");
            if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", part.Metallic);
            foreach (var prop in new[] { "_Smoothness", "_Glossiness" })
                if (material.HasProperty(prop)) material.SetFloat(prop, part.Smoothness);

            materialCache[part.MaterialName] = material;
            return material;
        }
    }
}
