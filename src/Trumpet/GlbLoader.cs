/*
 * Parses a binary glTF container into Unity GameObjects with double-sided, smoothly shaded meshes.
 * Load splits the file into its JSON and binary chunks, then walks the chosen scene's node tree;
 * each node gets a converted local transform, and a MeshFilter and MeshRenderer if it names a
 * mesh. Triangles are mirrored out of glTF's right-handed space, given crease-limited smooth
 * normals and grouped into one submesh per distinct material and quantized vertex colour. Each
 * triangle is also repeated in reverse for the back face. Slots are shared across every mesh of
 * one load, and the Result records which slot each renderer's submesh uses, since no Unity
 * materials are assigned here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace TootForTat.Trumpet
{
    /// <summary>
    /// Loads a binary glTF (.glb) model into a hierarchy of GameObjects with double-sided meshes,
    /// one submesh per (material, vertex colour) slot.
    /// </summary>
    internal static class GlbLoader
    {
        /// <summary>
        /// Everything one load produced: the root object, slots in creation order, the slot of each
        /// submesh per renderer, and running totals.
        /// </summary>
        public sealed class Result
        {
            public GameObject root;
            public readonly List<MaterialSlot> slots = new List<MaterialSlot>();
            /// <summary>
            /// Array index is the submesh index; the value indexes slots.
            /// </summary>
            public readonly Dictionary<Renderer, int[]> SlotOfRendererMaterial = new Dictionary<Renderer, int[]>();
            public int vertexCount, submeshCount, nodeCount;
        }

        public sealed class MaterialSlot
        {
            public int gltfMaterial;   // which of the source's materials it came from (-1: default)
            /// <summary>
            /// A plain product of the two colours, with no colour-space conversion applied here.
            /// </summary>
            public Color linearColor;  // baseColorFactor times the per-vertex colour
            /// <summary>
            /// Both default to 1 when the glTF material leaves them out.
            /// </summary>
            public float metallic, roughness;
        }

        /// <summary>
        /// Used through its cosine, about 0.64, in SmoothNormals.
        /// </summary>
        const float CreaseAngle = 50f;   // faces meeting at more than this keep their own shading

        /// <summary>
        /// Throws InvalidDataException for a bad header or a missing chunk. It uses the file's
        /// scene index or scene 0, and a file without scenes yields an empty root.
        /// </summary>
        public static Result Load(byte[] glb, string name)
        {
            ReadChunks(glb, out var json, out var bin);
            var g = JObject.Parse(json);
            var ctx = new Context(g, bin);
            var result = new Result { root = new GameObject(name) };
            // The context writes slots and counts into this result, so it must be set before any
            // node is built.
            ctx.result = result;

            var scene = (int?)g["scene"] ?? 0;
            var nodes = (JArray)g["scenes"]?[scene]?["nodes"] ?? new JArray();
            foreach (var n in nodes) ctx.BuildNode((int)n, result.root.transform);
            return result;
        }

        static void ReadChunks(byte[] glb, out string json, out byte[] bin)
        {
            // Needs at least the 12-byte header plus one 8-byte chunk header, and the first four
            // bytes must be the GLB magic.
            if (glb.Length < 20 || BitConverter.ToUInt32(glb, 0) != 0x46546C67u)
                throw new System.IO.InvalidDataException("Not a GLB file");
            json = null; bin = null;
            // Chunks follow the 12-byte file header; each one is a 4-byte length, a 4-byte type,
            // then that many data bytes.
            int o = 12;
            while (o + 8 <= glb.Length)
            {
                int len = (int)BitConverter.ToUInt32(glb, o);
                uint type = BitConverter.ToUInt32(glb, o + 4);
                // One chunk type is read as UTF-8 JSON and the other is copied out as the binary
                // buffer. Other chunks are skipped, and a later chunk of the same type replaces an
                // earlier one.
                if (type == 0x4E4F534Au) json = System.Text.Encoding.UTF8.GetString(glb, o + 8, len);
                else if (type == 0x004E4942u)
                {
                    bin = new byte[len];
                    Buffer.BlockCopy(glb, o + 8, bin, 0, len);
                }
                // A JSON chunk of length 100 at offset 12 moves o to 120.
                o += 8 + len;
            }
            if (json == null || bin == null) throw new System.IO.InvalidDataException("GLB without JSON or BIN chunk");
        }

        /// <summary>
        /// Per-load state: the parsed JSON, the binary buffer, and the map from (material,
        /// quantized colour) to slot index that lets every mesh reuse slots.
        /// </summary>
        sealed class Context
        {
            readonly JObject _g;
            readonly byte[] _bin;
            public Result result;
            readonly Dictionary<(int mat, int col), int> _slotIndex = new Dictionary<(int, int), int>();

            public Context(JObject g, byte[] bin) { _g = g; _bin = bin; }

            /// <summary>
            /// Builds the node and its children recursively, depth first. A node listed under two
            /// parents is built once for each.
            /// </summary>
            public void BuildNode(int index, Transform parent)
            {
                var node = (JObject)_g["nodes"][index];
                // Unnamed nodes are named node plus their index.
                var go = new GameObject((string)node["name"] ?? "node" + index);
                go.transform.SetParent(parent, false);
                ApplyTransform(node, go.transform);
                result.nodeCount++;

                var mi = (int?)node["mesh"];
                if (mi.HasValue) BuildMesh(mi.Value, go);

                if (node["children"] is JArray ch)
                    foreach (var c in ch) BuildNode((int)c, go.transform);
            }

            static void ApplyTransform(JObject node, Transform target)
            {
                Vector3 t = Vector3.zero, s = Vector3.one;
                Quaternion r = Quaternion.identity;
                // The matrix is column-major: the first three columns are the scaled x, y and z
                // axes, and entries 12 to 14 are the translation.
                if (node["matrix"] is JArray m)
                {
                    var c = m.Select(v => (float)v).ToArray();
                    var x = new Vector3(c[0], c[1], c[2]); var y = new Vector3(c[4], c[5], c[6]); var z = new Vector3(c[8], c[9], c[10]);
                    t = new Vector3(c[12], c[13], c[14]);
                    s = new Vector3(x.magnitude, y.magnitude, z.magnitude);
                    // Any zero-length axis leaves the rotation at identity, so the axes are never
                    // divided by zero.
                    if (s.x > 0 && s.y > 0 && s.z > 0)
                        r = Quaternion.LookRotation(z / s.z, y / s.y);
                }
                else
                {
                    if (node["translation"] is JArray tt) t = new Vector3((float)tt[0], (float)tt[1], (float)tt[2]);
                    if (node["rotation"] is JArray rr) r = new Quaternion((float)rr[0], (float)rr[1], (float)rr[2], (float)rr[3]);
                    if (node["scale"] is JArray ss) s = new Vector3((float)ss[0], (float)ss[1], (float)ss[2]);
                }
                // glTF is right-handed with +Z towards the viewer; mirror Z into Unity's left-handed space.
                target.localPosition = new Vector3(t.x, t.y, -t.z);
                // Mirroring z negates the quaternion's x and y parts; a 90-degree turn about glTF
                // +Y becomes -90 degrees about Unity's Y.
                target.localRotation = new Quaternion(-r.x, -r.y, r.z, r.w);
                target.localScale = s;
            }

            void BuildMesh(int meshIndex, GameObject go)
            {
                var mesh = (JObject)_g["meshes"][meshIndex];

                // One glTF primitive can mix several vertex colours, so the faces are split into one
                // submesh per (glTF material, vertex colour) slot.
                var buckets = new Dictionary<int, List<Corner>>();   // slot -> corners; insertion order = slot order
                // Slots in first-seen order across all primitives; this order becomes the submesh
                // order.
                var order = new List<int>();
                foreach (JObject prim in (JArray)mesh["primitives"])
                {
                    // Only mode 4 primitives are built, with their indices taken as consecutive
                    // triples; others are logged and skipped.
                    int mode = (int?)prim["mode"] ?? 4;
                    if (mode != 4) { Plugin.Log.LogWarning($"glTF mesh {meshIndex}: primitive mode {mode} not supported, skipped"); continue; }
                    var attrs = (JObject)prim["attributes"];
                    var positions = ReadVec((int)attrs["POSITION"], 3);
                    // A width of -1 accepts colour accessors of any size; ToColor fills in a
                    // missing alpha with 1.
                    float[][] colors = attrs["COLOR_0"] != null ? ReadVec((int)attrs["COLOR_0"], -1) : null;
                    // A primitive without indices uses its vertices in order, 0 to count - 1.
                    var indices = prim["indices"] != null ? ReadIndices((int)prim["indices"]) : Enumerable.Range(0, positions.Length).ToArray();
                    int material = (int?)prim["material"] ?? -1;

                    // Normals are smoothed before the faces are split by slot, so a position shared by
                    // two vertex colours still averages over the faces of both.
                    var triCorners = new Corner[indices.Length];
                    for (int i = 0; i + 2 < indices.Length; i += 3)
                    {
                        var a = ToUnity(positions[indices[i]]);
                        var b = ToUnity(positions[indices[i + 2]]);   // mirroring flips the winding order
                        var c = ToUnity(positions[indices[i + 1]]);
                        // Left unnormalized: its length is twice the triangle's area, so larger
                        // faces weigh more in the smoothing sum.
                        var n = Vector3.Cross(b - a, c - a);
                        // The whole triangle takes the colour of its first corner.
                        var col = colors != null ? ToColor(colors[indices[i]]) : Color.white;
                        triCorners[i]     = new Corner(a, n, col);
                        triCorners[i + 1] = new Corner(b, n, col);
                        triCorners[i + 2] = new Corner(c, n, col);
                    }
                    SmoothNormals(triCorners);
                    for (int i = 0; i + 2 < indices.Length; i += 3)
                    {
                        // The slot comes from that first-corner colour, so each triangle lands in
                        // exactly one submesh.
                        var slot = SlotFor(material, triCorners[i].color);
                        if (!buckets.TryGetValue(slot, out var list)) { buckets[slot] = list = new List<Corner>(); order.Add(slot); }
                        list.Add(triCorners[i]); list.Add(triCorners[i + 1]); list.Add(triCorners[i + 2]);
                    }
                }
                // With no triangle primitives, the node gets no mesh or renderer.
                if (order.Count == 0) return;

                var vertices = new List<Vector3>();
                var normals = new List<Vector3>();
                var triangles = new List<int[]>();
                foreach (var slot in order)
                {
                    var corners = buckets[slot];
                    // Capacity for each corner twice: front and back.
                    var tris = new List<int>(corners.Count * 2);
                    for (int i = 0; i < corners.Count; i++)
                    {
                        // No vertex is shared between corners. A slot of 3 corners added when 6
                        // vertices exist gives the front triangle 6, 7, 8 and the back 9, 10, 11,
                        // built from corners 2, 1, 0.
                        tris.Add(vertices.Count);
                        vertices.Add(corners[i].pos);
                        normals.Add(corners[i].normal);
                    }
                    // back faces: the same triangles reversed with flipped normals, so both sides render
                    for (int i = 0; i < corners.Count; i += 3)
                        for (int k = 2; k >= 0; k--)
                        {
                            tris.Add(vertices.Count);
                            vertices.Add(corners[i + k].pos);
                            normals.Add(-corners[i + k].normal);
                        }
                    triangles.Add(tris.ToArray());
                }

                var built = new Mesh { name = (string)mesh["name"] ?? "mesh" + meshIndex };
                // Above 65000 vertices the mesh switches to 32-bit indices, since Unity's default
                // 16-bit format stops at 65535.
                if (vertices.Count > 65000) built.indexFormat = IndexFormat.UInt32;
                built.SetVertices(vertices);
                built.SetNormals(normals);
                // The submesh count must be set before SetTriangles addresses each index.
                built.subMeshCount = triangles.Count;
                for (int i = 0; i < triangles.Count; i++) built.SetTriangles(triangles[i], i);
                built.RecalculateBounds();

                // The mesh gets no material here; callers map each submesh to a slot through
                // SlotOfRendererMaterial.
                go.AddComponent<MeshFilter>().sharedMesh = built;
                var renderer = go.AddComponent<MeshRenderer>();
                result.SlotOfRendererMaterial[renderer] = order.ToArray();
                result.vertexCount += vertices.Count;
                result.submeshCount += triangles.Count;
            }

            /// <summary>
            /// Reuses the slot for an existing (material, quantized colour) pair. Otherwise it
            /// makes one from the material's base colour factor and metallic and roughness factors;
            /// a material of -1 or one that is absent gives white and factors of 1.
            /// </summary>
            int SlotFor(int material, Color c)
            {
                var key = (material, Quantize(c));
                if (_slotIndex.TryGetValue(key, out int i)) return i;
                var gm = material >= 0 ? _g["materials"]?[material] as JObject : null;
                var pbr = gm?["pbrMetallicRoughness"] as JObject;
                var bf = pbr?["baseColorFactor"] as JArray;
                var baseColor = bf != null ? new Color((float)bf[0], (float)bf[1], (float)bf[2], (float)bf[3]) : Color.white;
                var slot = new MaterialSlot
                {
                    gltfMaterial = material,
                    linearColor = c * baseColor,
                    metallic = (float?)pbr?["metallicFactor"] ?? 1f,
                    roughness = (float?)pbr?["roughnessFactor"] ?? 1f,
                };
                i = result.slots.Count;
                result.slots.Add(slot);
                _slotIndex[key] = i;
                return i;
            }

            /// <summary>
            /// Packs 6 bits per channel (0 to 63) as r&lt;&lt;12 | g&lt;&lt;6 | b and ignores
            /// alpha. (1, 0.5, 0) gives 63&lt;&lt;12 | 32&lt;&lt;6 = 260096. Colours within one
            /// step share a slot coloured by the first one seen.
            /// </summary>
            static int Quantize(Color c) =>
                Mathf.RoundToInt(c.r * 63) << 12 | Mathf.RoundToInt(c.g * 63) << 6 | Mathf.RoundToInt(c.b * 63);

            static Vector3 ToUnity(float[] p) => new Vector3(p[0], p[1], -p[2]);   // glTF +Z is towards us; Unity's is away
            static Color ToColor(float[] c) => new Color(c[0], c[1], c[2], c.Length > 3 ? c[3] : 1f);

            /// <summary>
            /// Returns count arrays of floats; a positive expectedComponents forces the accessor
            /// width.
            /// </summary>
            float[][] ReadVec(int accessorIndex, int expectedComponents)
            {
                var acc = (JObject)_g["accessors"][accessorIndex];
                int count = (int)acc["count"];
                string type = (string)acc["type"];
                int comps = type switch { "SCALAR" => 1, "VEC2" => 2, "VEC3" => 3, "VEC4" => 4, _ => throw new System.IO.InvalidDataException("Unsupported accessor type " + type) };
                if (expectedComponents > 0 && comps != expectedComponents) throw new System.IO.InvalidDataException($"Accessor {accessorIndex}: expected {expectedComponents} components, got {comps}");
                int ctype = (int)acc["componentType"];
                bool norm = (bool?)acc["normalized"] ?? false;
                int csize = ComponentSize(ctype);

                // When the view sets no stride, it defaults to the packed element size.
                View(acc, comps * csize, out int start, out int stride);
                var res = new float[count][];
                for (int i = 0; i < count; i++)
                {
                    var v = new float[comps];
                    // For a float VEC3 with stride 12, component 1 of element 2 is read at start +
                    // 24 + 4.
                    for (int c = 0; c < comps; c++) v[c] = ReadComponent(start + i * stride + c * csize, ctype, norm);
                    res[i] = v;
                }
                return res;
            }

            /// <summary>
            /// Indices are read 2 bytes wide for 5123, 1 byte for 5121, and 4 bytes for anything
            /// else.
            /// </summary>
            int[] ReadIndices(int accessorIndex)
            {
                var acc = (JObject)_g["accessors"][accessorIndex];
                int count = (int)acc["count"];
                int ctype = (int)acc["componentType"];
                int csize = ComponentSize(ctype);
                View(acc, csize, out int start, out int stride);
                var res = new int[count];
                for (int i = 0; i < count; i++)
                {
                    int o = start + i * stride;
                    res[i] = ctype switch
                    {
                        5123 => BitConverter.ToUInt16(_bin, o),
                        5121 => _bin[o],
                        _ => (int)BitConverter.ToUInt32(_bin, o),
                    };
                }
                return res;
            }

            void View(JObject acc, int elementSize, out int start, out int stride)
            {
                var view = (JObject)_g["bufferViews"][(int)acc["bufferView"]];
                start = (int?)view["byteOffset"] ?? 0;        // accessor offset is within the view, view offset within the bin chunk
                start += (int?)acc["byteOffset"] ?? 0;
                // Interleaved views give their own stride; tightly packed ones use the element
                // size.
                stride = (int?)view["byteStride"] ?? elementSize;
            }

            /// <summary>
            /// Normalized unsigned values divide by their maximum, so 255 reads as 1. Signed ones
            /// divide by the largest positive value and clamp at -1, so -128 reads as -1.
            /// </summary>
            float ReadComponent(int o, int ctype, bool normalized)
            {
                switch (ctype)
                {
                    case 5126: return BitConverter.ToSingle(_bin, o);
                    case 5121: return normalized ? _bin[o] / 255f : _bin[o];
                    case 5123: { var v = BitConverter.ToUInt16(_bin, o); return normalized ? v / 65535f : v; }
                    case 5120: { var v = (sbyte)_bin[o]; return normalized ? Mathf.Max(v / 127f, -1f) : v; }
                    case 5122: { var v = BitConverter.ToInt16(_bin, o); return normalized ? Mathf.Max(v / 32767f, -1f) : v; }
                    case 5125: return BitConverter.ToUInt32(_bin, o);
                    default: throw new System.IO.InvalidDataException("Unsupported component type " + ctype);
                }
            }

            /// <summary>
            /// Any component type not listed counts as 4 bytes wide.
            /// </summary>
            static int ComponentSize(int ctype) => ctype switch { 5120 => 1, 5121 => 1, 5122 => 2, 5123 => 2, _ => 4 };
        }

        /// <summary>
        /// faceNormal keeps the raw cross product for area weighting; normal starts as its unit
        /// vector and is overwritten by SmoothNormals.
        /// </summary>
        struct Corner
        {
            public Vector3 pos, faceNormal, normal;
            public Color color;
            public Corner(Vector3 pos, Vector3 faceNormal, Color color)
            {
                this.pos = pos; this.faceNormal = faceNormal; this.normal = faceNormal.normalized;
                this.color = color;
            }
        }

        /// <summary>
        /// Corners that share a position get the average of the normals of those of their faces that
        /// meet at less than the crease angle; sharper edges keep their flat shading.
        /// </summary>
        static void SmoothNormals(Corner[] corners)
        {
            var cos = Mathf.Cos(CreaseAngle * Mathf.Deg2Rad);
            var groups = new Dictionary<Vector3Int, List<int>>();
            for (int i = 0; i < corners.Length; i++)
            {
                // Positions snap to a 1e-5 grid, so corners equal up to float noise share a group.
                var key = Vector3Int.RoundToInt(corners[i].pos * 100000f);   // 10 micron grid
                if (!groups.TryGetValue(key, out var list)) groups[key] = list = new List<int>(6);
                list.Add(i);
            }
            var smoothed = new Vector3[corners.Length];
            foreach (var list in groups.Values)
                foreach (var i in list)
                {
                    var mine = corners[i].faceNormal.normalized;
                    var sum = Vector3.zero;
                    foreach (var j in list)
                        if (Vector3.Dot(mine, corners[j].faceNormal.normalized) >= cos) sum += corners[j].faceNormal;
                    // A near-zero sum, as from a zero-area face, keeps the face's own normal.
                    smoothed[i] = sum.sqrMagnitude > 1e-20f ? sum.normalized : mine;
                }
            for (int i = 0; i < corners.Length; i++) corners[i].normal = smoothed[i];
        }
    }
}
