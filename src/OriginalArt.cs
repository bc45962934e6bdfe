/*
 * Builds meshes, materials, textures and icons from resources embedded in the plugin assembly
 * under MelbeVik.Art, and attaches them to game objects. Read parses a small binary mesh format
 * into parts, each pairing a mesh with a material cloned from NativeMaterial, which must be
 * assigned before any model is read. Textures, materials and parsed models are cached in static
 * dictionaries, so every instance built by Add shares the same mesh and material objects.
 * HideDonor pairs with Add by disabling the cloned object's own renderers, so only the added parts
 * show.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Collections.Concurrent;
using UnityEngine;
using Jotunn.Managers;

namespace MelbeVik
{
    internal static class OriginalArt
    {
        /// <summary>
        /// One mesh group of a model and the material for its texture.
        /// </summary>
        private sealed class Part { internal Mesh mesh; internal Material material; }

        private static readonly Dictionary<string, Part[]> models = new Dictionary<string, Part[]>();
        private static readonly Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();
        private static readonly Dictionary<string, Material> materials = new Dictionary<string, Material>();

        /// <summary>
        /// Template every new material is cloned from; it must be set before Read builds a
        /// material.
        /// </summary>
        internal static Material NativeMaterial;

        private static Stream Resource(string n)
        {
            // A missing resource throws instead of returning null.
            return Assembly.GetExecutingAssembly().GetManifestResourceStream("MelbeVik.Art." + n) ?? throw new InvalidDataException("Missing original art " + n);
        }

        private static Texture2D Texture(string name)
        {
            // Textures are cached by file name and shared, so a change to one, such as Icon's
            // filter mode, affects every user.
            if (textures.TryGetValue(name, out Texture2D t)) return t;
            using (Stream s = Resource(name))
            {
                byte[] b = new byte[s.Length];
                s.Read(b, 0, b.Length);
                t = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                // ImageConversion is found by reflection at run time; the type lookup throws if
                // the module is absent.
                Type imageConversion = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule", true);
                MethodInfo load = imageConversion.GetMethod("LoadImage", new[] { typeof(Texture2D), typeof(byte[]), typeof(bool) });
                // A missing method or a failed decode throws with the resource name.
                if (load == null || !(bool)load.Invoke(null, new object[] { t, b, false })) throw new InvalidDataException(name);
                t.name = name;
                // Point filtering and repeating wrap are the defaults for all art textures.
                t.filterMode = FilterMode.Point;
                t.wrapMode = TextureWrapMode.Repeat;
                textures.Add(name, t);
                return t;
            }
        }

        internal static Sprite Icon(string name)
        {
            Texture2D t = Texture(name + ".png");
            // These two icons switch their shared cached texture to bilinear filtering.
            if (name == "CrookneckIcon" || name == "BlackberryBushPlantingIcon")
                t.filterMode = FilterMode.Bilinear;
            // The sprite covers the whole texture, with a centred pivot and 100 pixels per unit.
            return Sprite.Create(t, new Rect(0f, 0f, t.width, t.height), new Vector2(0.5f, 0.5f), 100f);
        }

        /// <summary>
        /// The format is 'SPM1', an int32 group count from 1 to 8, then for each group an int32
        /// name length from 1 to 256, the UTF-8 texture file name, int32 vertex and index counts,
        /// eight floats per vertex (position, normal, uv) and int32 indices.
        /// </summary>
        private static Part[] Read(string name)
        {
            if (models.TryGetValue(name, out Part[] cached)) return cached;
            Part[] parts;
            using (BinaryReader r = new BinaryReader(Resource(name + ".spmesh")))
            {
                if (new string(r.ReadChars(4)) != "SPM1") throw new InvalidDataException("Mesh header");
                int groups = r.ReadInt32();
                if (groups < 1 || groups > 8) throw new InvalidDataException("Mesh groups");
                parts = new Part[groups];
                for (int group = 0; group < groups; group++)
                {
                    int nameLength = r.ReadInt32();
                    if (nameLength < 1 || nameLength > 256) throw new InvalidDataException("Texture name");
                    string texture = Encoding.UTF8.GetString(r.ReadBytes(nameLength));
                    int vertexCount = r.ReadInt32(), indexCount = r.ReadInt32();
                    // The 65000-vertex cap keeps indices within Unity's 16-bit mesh index range,
                    // and the index count must form whole triangles.
                    if (vertexCount < 3 || vertexCount > 65000 || indexCount < 3 || indexCount > 100000 || indexCount % 3 != 0) throw new InvalidDataException("Mesh budget");
                    Vector3[] vertices = new Vector3[vertexCount], normals = new Vector3[vertexCount];
                    Vector2[] uvs = new Vector2[vertexCount];
                    for (int i = 0; i < vertexCount; i++)
                    {
                        vertices[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                        normals[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                        uvs[i] = new Vector2(r.ReadSingle(), r.ReadSingle());
                    }
                    int[] triangles = new int[indexCount];
                    for (int v = 0; v < indexCount; v++)
                    {
                        triangles[v] = r.ReadInt32();
                        // Each index is checked against this group's vertex count.
                        if (triangles[v] < 0 || triangles[v] >= vertexCount) throw new InvalidDataException("Mesh index");
                    }

                    Mesh mesh = new Mesh
                    {
                        name = "MelbeVik_" + name + "_" + group,
                        vertices = vertices, normals = normals, uv = uvs,
                        triangles = triangles
                    };
                    mesh.RecalculateBounds();
                    // The two latte textures get a separate transparent material only inside the
                    // PumpkinSpiceLatte model; other models using the same file keep the opaque
                    // one under the plain key.
                    bool latteGlass = name == "PumpkinSpiceLatte" && (texture == "Latte_OrangeFill.png" || texture == "Latte_AmberGlass.png");
                    string materialKey = latteGlass ? texture + "|LatteGlass" : texture;
                    if (!materials.TryGetValue(materialKey, out Material material))
                    {
                        if (!NativeMaterial) throw new InvalidOperationException("Native donor material unavailable");
                        material = new Material(NativeMaterial)
                        {
                            name = "MelbeVik_" + texture,
                            mainTexture = Texture(texture),
                            color = Color.white
                        };
                        material.mainTextureOffset = Vector2.zero;
                        material.mainTextureScale = Vector2.one;
                        if (material.HasProperty("_EmissionColor"))
                            material.SetColor("_EmissionColor", latteGlass ? Color.black : texture == "Latte_OrangeFill.png" ? Color.white * 1.3f : Color.black);
                        if (latteGlass)
                        {
                            material.DisableKeyword("_EMISSION");
                            // Switches the standard shader to its transparent mode with
                            // premultiplied alpha, no depth write, render queue 3000 and 15
                            // percent alpha.
                            material.SetFloat("_Mode", 3f);
                            material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.One);
                            material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                            material.SetInt("_ZWrite", 0);
                            material.DisableKeyword("_ALPHATEST_ON");
                            material.DisableKeyword("_ALPHABLEND_ON");
                            material.EnableKeyword("_ALPHAPREMULTIPLY_ON");
                            material.color = new Color(1f, 1f, 1f, 0.15f);
                            material.renderQueue = 3000;
                        }
                        // Low gloss and no metal, set only when the shader has these properties.
                        if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", 0.12f);
                        if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", 0f);
                        materials.Add(materialKey, material);
                    }
                    parts[group] = new Part { mesh = mesh, material = material };
                }
            }
            // Cached only after every group has been read; a throw leaves the model uncached,
            // though textures and materials created before it stay cached.
            models[name] = parts;
            return parts;
        }

        internal static GameObject Add(GameObject parent, string model)
        {
            GameObject root = new GameObject(model);
            root.transform.SetParent(parent.transform, false);
            // These model families are scaled up by 1.125 on the root.
            if (model == "PumpkinItem" || model.StartsWith("Fruit") ||
                model.StartsWith("SeedGrowing") || model.StartsWith("SeedMature"))
                root.transform.localScale = Vector3.one * 1.125f;
            foreach (Part part in Read(model))
            {
                // Children take the parent's layer and keep their local transforms; meshes and
                // materials are assigned as shared objects.
                GameObject child = new GameObject(part.mesh.name) { layer = parent.layer };
                child.transform.SetParent(root.transform, false);
                child.AddComponent<MeshFilter>().sharedMesh = part.mesh;
                child.AddComponent<MeshRenderer>().sharedMaterial = part.material;
            }
            return root;
        }

        internal static void HideDonor(GameObject root)
        {
            // A cloned item/piece may already carry LODGroups. Remove them rather than hiding
            // only renderers one frame; otherwise the native solid mesh can return later.
            foreach (LODGroup group in root.GetComponentsInChildren<LODGroup>(true)) UnityEngine.Object.DestroyImmediate(group);
            // Renderers, including those on inactive children, are disabled rather than destroyed.
            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true)) renderer.enabled = false;
        }
    }
}
