/*
 * Builds one trumpet template from GLB bytes, gives each colour group a material cloned from the
 * game's Gold bar material or a plain HDRP/Lit one, and measures the model's length and bell. The
 * result is parked under an inactive holder that survives scene loads. Create clones that template
 * and attaches a TrumpetBehaviour, so only the first Create pays the build cost. The measured
 * ModelLength and BellRadius replace their defaults at build time and feed TrumpetSpace's size and
 * placement maths. After a failed build, Create always returns null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace TootForTat.Trumpet
{
    // Trompeta: model GLB (extern o embegut) amb materials fets a partir
    // del del lingot d'or.
    internal static class TrumpetFactory
    {
        /// <summary>
        /// Default used until the template is built, so placement worked out before the first
        /// Create uses 0.58 m instead of the measured length.
        /// </summary>
        public static float ModelLength { get; private set; } = 0.58f;
        public static float BellRadius { get; private set; } = 0.08f;

        private static GameObject _template;
        /// <summary>
        /// Set once a build throws, so the error is logged a single time and EnsureTemplate never
        /// retries.
        /// </summary>
        private static bool _failed;

        /// <summary>
        /// Returns null when the template cannot be built. The clone starts inactive like its
        /// template, so TrumpetBehaviour is added and given its Scale before the object is switched
        /// on.
        /// </summary>
        public static TrumpetBehaviour Create(Vector3 position, Quaternion rotation, float scale, Transform parent = null)
        {
            if (!EnsureTemplate()) return null;
            SoundBank.EnsureInit();
            var go = Object.Instantiate(_template, position, rotation, parent);
            go.name = "TootForTat_Trumpet";
            var b = go.AddComponent<TrumpetBehaviour>();
            b.Scale = scale;
            go.SetActive(true);
            return b;
        }

        /// <summary>El parent que mou el jugador: el physicsParent, o bé la
        /// nau si el jugador hi és.</summary>
        public static Transform MovingParentFor(PlayerControllerB player)
        {
            if (player == null) return null;
            // physicsParent wins over the ship check; null means no moving parent was found.
            if (player.physicsParent != null) return player.physicsParent;
            if ((player.isInElevator || player.isInHangarShipRoom) && StartOfRound.Instance != null)
                return StartOfRound.Instance.elevatorTransform;
            return null;
        }

        private static bool EnsureTemplate()
        {
            if (_template != null) return true;
            if (_failed) return false;
            try
            {
                _template = BuildTemplate();
                return true;
            }
            catch (Exception e)
            {
                _failed = true;
                Plugin.Log.LogError("Could not build the trumpet model: " + e);
                return false;
            }
        }

        private static GameObject BuildTemplate()
        {
            // A missing model, a bad GLB, empty meshes or a missing shader all throw out of here,
            // and EnsureTemplate catches them.
            byte[] bytes = LoadModelBytes(out string source);
            GlbLoader.Result r = GlbLoader.Load(bytes, "Model");
            Material baseMat = BaseMaterial();
            Material[] mats = r.slots
                .Select((s, i) => MakeMaterial(baseMat, s, i))
                .ToArray();

            // Each renderer lists one slot index per material entry, so swapping in the cloned
            // materials keeps the GLB's submesh-to-colour matching.
            foreach (KeyValuePair<Renderer, int[]> e in r.SlotOfRendererMaterial)
                e.Key.sharedMaterials = e.Value.Select(i => mats[i]).ToArray();

            FindBell(r.root, out Vector3 bell, out float lengthM, out float bellM);
            ModelLength = lengthM;
            BellRadius = bellM;

            // Plantilla inactiva: no processa Update
            var holder = new GameObject("TootForTat_TrumpetTemplate");
            holder.SetActive(false);
            // Keeping the holder across scene loads keeps _template alive; a destroyed template
            // would compare equal to null and trigger a rebuild.
            Object.DontDestroyOnLoad(holder);
            r.root.transform.SetParent(holder.transform, false);
            // The -90° yaw turns model +X, where FindBell puts the bell, into the holder's +Z. The
            // offset then moves the bell centre onto the holder origin, so a clone's position is
            // the bell centre and the body trails along its local -Z.
            var fix = Quaternion.Euler(0f, -90f, 0f);
            r.root.transform.localRotation = fix;
            r.root.transform.localPosition = -(fix * bell);
            Plugin.Log.LogInfo(
                $"Trumpet model loaded from {source}: {r.nodeCount} nodes, {r.submeshCount} submeshes, " +
                $"{r.vertexCount} vertices, {r.slots.Count} colour groups, length {lengthM:0.000} m, " +
                $"bell radius {bellM:0.000} m, bell centre {bell}");
            if (Plugin.Cfg.DebugEnabled.Value)
                for (int i = 0; i < r.slots.Count; i++)
                    Plugin.Log.LogInfo($"  colour group {i}: gltf material {r.slots[i].gltfMaterial}, " +
                                       $"colour {r.slots[i].linearColor}, metallic {r.slots[i].metallic}, " +
                                       $"roughness {r.slots[i].roughness}");
            return holder;
        }

        /// <summary>El trumpet.glb de la carpeta del plugin si hi és; si no,
        /// la còpia embeguda.</summary>
        private static byte[] LoadModelBytes(out string source)
        {
            // With no PluginDir the path collapses to a bare trumpet.glb, looked up relative to
            // the working directory.
            string external = System.IO.Path.Combine(Plugin.PluginDir ?? "", "trumpet.glb");
            if (System.IO.File.Exists(external))
            {
                source = external;
                return System.IO.File.ReadAllBytes(external);
            }
            source = "embedded resource";
            using System.IO.Stream s = typeof(TrumpetFactory).Assembly
                .GetManifestResourceStream("TootForTat.trumpet.glb");
            if (s == null) throw new System.IO.FileNotFoundException("Embedded trumpet.glb missing");
            var buf = new byte[s.Length];
            int off = 0;
            while (off < buf.Length) off += s.Read(buf, off, buf.Length - off);
            return buf;
        }

        /// <summary>La campana és l'extrem de +X del model; el seu centre és la
        /// mitjana de la franja final i el radi, el màxim d'aquesta franja.</summary>
        private static void FindBell(GameObject root, out Vector3 center,
                                     out float length, out float radius)
        {
            // Every vertex, including those under inactive children, is brought into root's local
            // space so the measurements match the frame the holder uses. With no vertices, Min
            // throws and the build fails.
            List<Vector3> pts = root.GetComponentsInChildren<MeshFilter>(true)
                .SelectMany(mf => mf.sharedMesh.vertices
                    .Select(v => root.transform.InverseTransformPoint(
                        mf.transform.TransformPoint(v))))
                .ToList();
            float minX = pts.Min(p => p.x);
            float maxX = pts.Max(p => p.x);
            float len = maxX - minX;
            length = len;
            // The lip is the last 0.8% of the length: for a 0.58 m model, the vertices with x
            // above maxX - 0.00464. Its centre keeps x at maxX and averages y and z; the radius is
            // the farthest lip vertex from that centre in the YZ plane.
            var lip = pts.Where(p => p.x > maxX - len * 0.008f).ToList();
            center = new Vector3(maxX,
                lip.Average(p => p.y),
                lip.Average(p => p.z));
            Vector3 c = center;
            radius = lip.Max(p => new Vector2(p.y - c.y, p.z - c.z).magnitude);
        }

        /// <summary>
        /// Blanking these maps and their keywords leaves the cloned gold material driven only by
        /// the colour, metallic and smoothness values set in MakeMaterial.
        /// </summary>
        private static readonly string[] TexturesToClear =
        {
            "_BaseColorMap", "_NormalMap", "_MaskMap", "_DetailMap",
            "_EmissiveColorMap", "_BentNormalMap", "_CoatMaskMap", "_SpecularColorMap"
        };
        private static readonly string[] KeywordsToClear =
        {
            "_NORMALMAP", "_MASKMAP", "_DETAIL_MAP", "_EMISSIVE_COLOR_MAP",
            "_BENTNORMALMAP", "_SPECULARCOLORMAP"
        };

        private static Material BaseMaterial()
        {
            Material gold = null;
            StartOfRound round = StartOfRound.Instance;
            List<Item> items = round != null && round.allItemsList != null
                ? round.allItemsList.itemsList
                : null;
            // The first item named exactly Gold bar is used. A missing StartOfRound or item list
            // goes straight to the fallback, and whichever material wins stays with the cached
            // template for the rest of the session.
            Item lingot = items?.FirstOrDefault(i => i != null && i.itemName == "Gold bar");
            if (lingot != null && lingot.spawnPrefab != null)
            {
                MeshRenderer mr = lingot.spawnPrefab.GetComponentInChildren<MeshRenderer>(true);
                if (mr != null) gold = mr.sharedMaterial;
            }
            Material m;
            if (gold != null)
            {
                m = new Material(gold);
            }
            else
            {
                Shader s = Shader.Find("HDRP/Lit");
                if (s == null) throw new InvalidOperationException("Neither the Gold bar material nor HDRP/Lit is available");
                m = new Material(s);
                Plugin.Log.LogWarning("Gold bar material not found, using a plain HDRP/Lit material.");
            }
            foreach (string p in TexturesToClear)
                if (m.HasProperty(p)) m.SetTexture(p, null);
            foreach (string kw in KeywordsToClear) m.DisableKeyword(kw);
            return m;
        }

        /// <summary>Un material per cada grup de color del GLB.</summary>
        private static Material MakeMaterial(Material baseMat, GlbLoader.MaterialSlot slot, int index)
        {
            var m = new Material(baseMat);
            m.name = "TootForTat_Trumpet_" + index;
            // glTF colours are linear; .gamma converts them before they are set, and alpha is
            // forced opaque.
            Color col = slot.linearColor.gamma;
            col.a = 1f;
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", col);
            if (m.HasProperty("_Color")) m.SetColor("_Color", col);
            float boost = Mathf.Clamp01(Plugin.Cfg.MetalBoost.Value);
            float metallic = slot.metallic;
            float smoothness = 1f - slot.roughness;
            // MetalBoost, clamped to 0..1, pulls metallic toward 1 and smoothness toward 0.9. For
            // example, metallic 0.5, roughness 0.4 and boost 0.5 give metallic 0.75 and smoothness
            // 0.75. Slots at or below 0.01 metallic are left as given.
            if (metallic > 0.01f) // el difós pur es queda difós pur
            {
                metallic = Mathf.Lerp(metallic, 1f, boost);
                smoothness = Mathf.Lerp(smoothness, 0.9f, boost);
            }
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", metallic);
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", smoothness);
            return m;
        }
    }
}
