/*
 * Builds Unity meshes, textures and materials from files on disk. LoadObj reads Wavefront OBJ text
 * line by line into pools of positions, UVs and normals. It then turns each distinct face-corner
 * token into one output vertex, triangulates each face as a fan and feeds the lists into a new
 * Mesh. LoadTexture decodes an image into a point-filtered texture. MakeMaterial wraps a texture
 * in a copy of a material that FindTemplate picks from the loaded scene, or in a stock shader when
 * no material qualifies.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

namespace WhiteKnuckleSwingHook
{
    // Reads an .obj file into a mesh, mirroring X at parse time to convert handedness.
    // Faces are emitted with swapped winding to stay consistent.
    internal static class ModelLoader
    {
        /// <summary>
        /// Reads the whole file at once. Only v, vt, vn and f lines are used; any other keyword
        /// falls through the switch and is ignored. Face indices are 1-based, as in OBJ, and are
        /// shifted to 0-based before lookup.
        /// </summary>
        public static Mesh LoadObj(string path)
        {
            var positions = new List<Vector3>();
            var uvs = new List<Vector2>();
            var normals = new List<Vector3>();
            var outPositions = new List<Vector3>();
            var outUvs = new List<Vector2>();
            var outNormals = new List<Vector3>();
            var triangles = new List<int>();
            // Maps each face-corner token such as "3/5/2" to the output vertex built for it.
            // Corners shared between faces reuse one vertex, while the same position with a
            // different UV or normal gets its own.
            var index = new Dictionary<string, int>();
            // Parsing with the invariant culture keeps '.' as the decimal separator whatever the
            // system locale.
            var inv = CultureInfo.InvariantCulture;

            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line[0] == '#')
                {
                    continue;
                }
                // A null separator array splits on any whitespace, and RemoveEmptyEntries drops
                // the gaps left by repeated spaces or tabs.
                var parts = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                switch (parts[0])
                {
                    case "v":
                        // Positions and normals both negate X, so the lighting directions stay
                        // mirrored the same way as the geometry.
                        positions.Add(new Vector3(-float.Parse(parts[1], inv), float.Parse(parts[2], inv), float.Parse(parts[3], inv)));
                        break;
                    case "vt":
                        uvs.Add(new Vector2(float.Parse(parts[1], inv), float.Parse(parts[2], inv)));
                        break;
                    case "vn":
                        normals.Add(new Vector3(-float.Parse(parts[1], inv), float.Parse(parts[2], inv), float.Parse(parts[3], inv)));
                        break;
                    case "f":
                        var face = new List<int>();
                        for (var i = 1; i < parts.Length; i++)
                        {
                            if (!index.TryGetValue(parts[i], out var idx))
                            {
                                var refs = parts[i].Split('/');
                                var vi = int.Parse(refs[0]) - 1;
                                // Texture and normal references are optional: "7" or "7//3" give
                                // -1 for the missing parts, which then fall back to a zero UV and
                                // an up-pointing normal.
                                var vti = refs.Length > 1 && refs[1].Length > 0 ? int.Parse(refs[1]) - 1 : -1;
                                var vni = refs.Length > 2 && refs[2].Length > 0 ? int.Parse(refs[2]) - 1 : -1;
                                idx = outPositions.Count;
                                outPositions.Add(positions[vi]);
                                outUvs.Add(vti >= 0 ? uvs[vti] : Vector2.zero);
                                outNormals.Add(vni >= 0 ? normals[vni] : Vector3.up);
                                index[parts[i]] = idx;
                            }
                            face.Add(idx);
                        }
                        // Fans the polygon from its first corner with the winding reversed to
                        // match the X mirror. A quad with corners 0,1,2,3 gives triangles (0,2,1)
                        // and (0,3,2); a face with fewer than three corners adds nothing.
                        for (var i = 1; i + 1 < face.Count; i++)
                        {
                            triangles.Add(face[0]);
                            triangles.Add(face[i + 1]);
                            triangles.Add(face[i]);
                        }
                        break;
                }
            }

            var mesh = new Mesh { name = Path.GetFileNameWithoutExtension(path) };
            // 16-bit index buffers cannot address more than 65535 vertices, so larger meshes
            // switch to 32-bit indices before any data is set.
            if (outPositions.Count > 65000)
            {
                mesh.indexFormat = IndexFormat.UInt32;
            }
            mesh.SetVertices(outPositions);
            mesh.SetUVs(0, outUvs);
            mesh.SetNormals(outNormals);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateBounds();
            // Tangents are derived from the normals and UVs already assigned, so this must come
            // after SetNormals and SetUVs. The normals themselves are kept as read from the file.
            mesh.RecalculateTangents();
            return mesh;
        }

        public static Texture2D LoadTexture(string path, bool repeat)
        {
            // The 2x2 size is a placeholder. LoadImage resizes the texture to the decoded image,
            // which stays readable, and the texture was created without mipmaps.
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            var data = File.ReadAllBytes(path);
            ImageConversion.LoadImage(tex, data, false);
            tex.name = Path.GetFileNameWithoutExtension(path);
            // Point filtering draws texels as hard-edged blocks. Repeat suits tiling textures,
            // while clamp keeps edge texels from bleeding across the opposite border.
            tex.filterMode = FilterMode.Point;
            tex.wrapMode = repeat ? TextureWrapMode.Repeat : TextureWrapMode.Clamp;
            return tex;
        }

        // The safest shader is one taken from a material the game already uses. Failing that,
        // fall back to a stock shader.
        public static Material MakeMaterial(Texture2D tex, string name, Material template = null)
        {
            // An explicit template skips the scene search.
            if (template == null)
            {
                template = FindTemplate();
            }

            Material material;
            if (template != null)
            {
                // Copying the template keeps its shader and property values; only the name, the
                // texture and the two properties below change afterwards.
                material = new Material(template);
                SwingHookPlugin.Log.LogInfo(name + ": using game shader '" + template.shader.name + "' (from material '" + template.name + "')");
            }
            else
            {
                // Shader.Find returns null for a shader that is not present, so each ?? tries the
                // next stock shader in turn.
                var fallback = Shader.Find("Unlit/Texture") ?? Shader.Find("Standard") ?? Shader.Find("Sprites/Default");
                material = new Material(fallback);
                SwingHookPlugin.Log.LogWarning(name + ": no game material found, falling back to '" + fallback?.name + "'");
            }
            material.name = name;
            material.mainTexture = tex;
            // The template can use any game shader, so each property is set only when that shader
            // declares it. _Color is forced to white so the template's colour does not tint the
            // texture.
            if (material.HasProperty("_Wiggle"))
            {
                material.SetFloat("_Wiggle", 0f);
            }
            if (material.HasProperty("_Color"))
            {
                material.SetColor("_Color", Color.white);
            }
            return material;
        }

        private static Material FindTemplate()
        {
            // Prefer a textured, non-transparent material from an item in the scene; otherwise take
            // one from any renderer that is not lightmapped.
            foreach (var item in UnityEngine.Object.FindObjectsByType<Item_Object>(FindObjectsSortMode.None))
            {
                foreach (var renderer in item.GetComponentsInChildren<MeshRenderer>())
                {
                    var candidate = renderer.sharedMaterial;
                    // Objects come back unsorted, so when several materials qualify, which one is
                    // returned is not fixed. Queues up to 2500 are the opaque range, so blended
                    // transparent materials are excluded.
                    if (candidate != null && candidate.mainTexture != null && candidate.renderQueue <= 2500)
                    {
                        return candidate;
                    }
                }
            }
            foreach (var renderer in UnityEngine.Object.FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None))
            {
                var material = renderer.sharedMaterial;
                if (renderer.lightmapIndex < 0 && material != null && material.mainTexture != null && material.renderQueue <= 2500)
                {
                    return material;
                }
            }
            return null;
        }
    }
}
