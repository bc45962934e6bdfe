/*
 * Turns art embedded in the assembly into Unity objects: PNG bytes become point-filtered textures
 * and sprites, and a custom binary mesh format becomes meshes paired with materials cloned from
 * NativeMaterial. NativeMaterial must be set before the first model that needs a new material is
 * read. Add builds one child object per mesh group under a new root. HideDonor removes LOD groups
 * and switches off every existing renderer, so it has to run before Add on the same root or the
 * new art is hidden too.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace MelbeVik
{
    /// <summary>
    /// Loads mesh, texture and icon resources embedded under "MelbeVik.Art." and caches each by
    /// name, so repeated requests share one Mesh, Texture2D or Material.
    /// </summary>
    internal static class OriginalArt
    {
        private static readonly Dictionary<string, Part[]> models = new Dictionary<string, Part[]>();
        private static readonly Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();
        private static readonly Dictionary<string, Material> materials = new Dictionary<string, Material>();
        /// <summary>
        /// One mesh group of a model together with the material its texture name resolves to.
        /// </summary>
        private sealed class Part { internal Mesh mesh; internal Material material; }
        /// <summary>
        /// Template for every new material; Read throws if it is unset when a texture is first
        /// needed.
        /// </summary>
        internal static Material NativeMaterial;

        /// <summary>
        /// A missing resource throws here instead of returning null.
        /// </summary>
        private static Stream Resource(string n)
        {
            return Assembly.GetExecutingAssembly().GetManifestResourceStream("MelbeVik.Art." + n)
                ?? throw new InvalidDataException("Missing original art " + n);
        }

        private static Texture2D Texture(string name)
        {
            Texture2D texture;
            if (textures.TryGetValue(name, out texture)) return texture;
            using (Stream stream = Resource(name))
            {
                byte[] bytes = new byte[stream.Length]; stream.Read(bytes, 0, bytes.Length);
                texture = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                // LoadImage is found by reflection in its module assembly and resizes the 2x2
                // placeholder to the image's size; passing false keeps the texture readable.
                MethodInfo load = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule", true)
                    .GetMethod("LoadImage", new[] { typeof(Texture2D), typeof(byte[]), typeof(bool) });
                // A failed decode throws with the resource name, and nothing is cached for it.
                if (load == null || !(bool)load.Invoke(null, new object[] { texture, bytes, false })) throw new InvalidDataException(name);
                texture.name = name; texture.filterMode = FilterMode.Point; texture.wrapMode = TextureWrapMode.Repeat;
                textures.Add(name, texture);
                return texture;
            }
        }

        internal static Sprite Icon(string name)
        {
            Texture2D texture = Texture(name + ".png");
            // Centre pivot at 100 pixels per unit, so a 64 pixel icon spans 0.64 units.
            return Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
        }

        private static Part[] Read(string name)
        {
            Part[] parts;
            if (models.TryGetValue(name, out parts)) return parts;
            using (BinaryReader reader = new BinaryReader(Resource(name + ".spmesh")))
            {
                // Layout: the tag SPM1, then a group count from 1 to 8; each group has a
                // length-prefixed UTF-8 texture name, vertex and index counts, eight floats per
                // vertex (position, normal, UV) and then the indices.
                if (new string(reader.ReadChars(4)) != "SPM1") throw new InvalidDataException("Mesh header");
                int count = reader.ReadInt32();
                if (count < 1 || count > 8) throw new InvalidDataException("Mesh groups");
                parts = new Part[count];
                for (int index = 0; index < count; index++)
                {
                    int nameLength = reader.ReadInt32();
                    if (nameLength < 1 || nameLength > 256) throw new InvalidDataException("Texture name");
                    string texture = System.Text.Encoding.UTF8.GetString(reader.ReadBytes(nameLength));
                    int vertexCount = reader.ReadInt32(), indexCount = reader.ReadInt32();
                    // The vertex cap stays under the 65535 limit of Unity's default 16-bit index
                    // format; the index count must divide into whole triangles, so 36 indices make
                    // 12 triangles.
                    if (vertexCount < 3 || vertexCount > 65000 || indexCount < 3 || indexCount > 100000 || indexCount % 3 != 0) throw new InvalidDataException("Mesh budget");
                    Vector3[] vertices = new Vector3[vertexCount], normals = new Vector3[vertexCount];
                    Vector2[] uv = new Vector2[vertexCount];
                    for (int vertex = 0; vertex < vertexCount; vertex++)
                    {
                        vertices[vertex] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                        normals[vertex] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                        uv[vertex] = new Vector2(reader.ReadSingle(), reader.ReadSingle());
                    }
                    int[] triangles = new int[indexCount];
                    for (int triangle = 0; triangle < indexCount; triangle++)
                    {
                        triangles[triangle] = reader.ReadInt32();
                        // Each index must name a vertex of this group, so a bad file throws before
                        // a Mesh is built.
                        if (triangles[triangle] < 0 || triangles[triangle] >= vertexCount) throw new InvalidDataException("Mesh index");
                    }
                    // Groups are numbered from zero, so the second group of model Pumpkin is named
                    // MelbeVik_Pumpkin_1.
                    Mesh mesh = new Mesh { name = "MelbeVik_" + name + "_" + index, vertices = vertices, normals = normals, uv = uv, triangles = triangles };
                    mesh.RecalculateBounds();
                    Material material;
                    // Materials are keyed by texture name across all models, so groups with the
                    // same texture share one material.
                    if (!materials.TryGetValue(texture, out material))
                    {
                        if (!NativeMaterial) throw new InvalidOperationException("Native donor material unavailable");
                        material = new Material(NativeMaterial) { name = "MelbeVik_" + texture, mainTexture = Texture(texture), color = Color.white };
                        material.mainTextureOffset = Vector2.zero; material.mainTextureScale = Vector2.one;
                        // Each property is set only when the donor's shader declares it.
                        if (material.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor", Color.black);
                        if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", 0.12f);
                        if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", 0f);
                        materials.Add(texture, material);
                    }
                    parts[index] = new Part { mesh = mesh, material = material };
                }
            }
            // The model is cached only after every group has parsed; after a throw the name stays
            // uncached, and a later call parses it again.
            models[name] = parts;
            return parts;
        }

        internal static GameObject Add(GameObject parent, string model)
        {
            GameObject root = new GameObject(model);
            // Passing false keeps the new root's local position, rotation and scale at their
            // defaults relative to parent.
            root.transform.SetParent(parent.transform, false);
            foreach (Part part in Read(model))
            {
                GameObject child = new GameObject(part.mesh.name) { layer = parent.layer };
                child.transform.SetParent(root.transform, false);
                child.AddComponent<MeshFilter>().sharedMesh = part.mesh;
                child.AddComponent<MeshRenderer>().sharedMaterial = part.material;
            }
            return root;
        }

        internal static void HideDonor(GameObject root)
        {
            // Destroys the LOD groups immediately and disables renderers on inactive children as
            // well.
            foreach (LODGroup group in root.GetComponentsInChildren<LODGroup>(true)) UnityEngine.Object.DestroyImmediate(group);
            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true)) renderer.enabled = false;
        }
    }
}
