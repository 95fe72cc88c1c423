/*
 * Builds one report in a StringBuilder and writes it to the log in a single call. The ragdoll loop
 * prints a line for each prefab, and for selected ones it recurses through Hierarchy, which turns
 * each component into text with Describe. The item section filters the game's item list by exact
 * name and prints noisemaker audio settings and renderer materials. Mixer, Prop and Float return
 * "-" for anything missing, so absent parts still fit the report format.
 */
using System.Linq;
using System.Text;
using UnityEngine;

namespace TootForTat.DebugTools
{
    // Dumps the game facts this mod depends on to the log, once: the ragdoll prefabs'
    // hierarchies, the item list, the noisemaker items' audio settings and the material
    // properties of their renderers. Debug only.
    internal static class GameInfoDump
    {
        /// <summary>
        /// Names are matched exactly, case included, against itemName, so an item whose name
        /// differs even slightly is left out of the detailed section without any warning.
        /// </summary>
        private static readonly string[] InterestingItems = { "Airhorn", "Clown horn", "Gold bar", "Golden cup", "Brass bell" };

        /// <summary>
        /// Static and set before any work is done, so Run produces at most one report per process,
        /// even if a later step throws part way through.
        /// </summary>
        private static bool _done;

        public static void Run(StartOfRound sor)
        {
            if (_done) return;
            _done = true;

            var sb = new StringBuilder();
            sb.AppendLine("==== TootForTat game info ====");

            var ragdolls = sor.playerRagdolls;
            for (int k = 0; k < ragdolls.Count; k++)
            {
                var body = ragdolls[k];
                // A null slot still gets its index logged, so the indices in the report keep
                // matching the positions in playerRagdolls.
                if (body == null) { sb.AppendLine($"ragdoll[{k}] = null"); continue; }
                var info = body.GetComponent<DeadBodyInfo>();
                // With no DeadBodyInfo on the body, the null-conditional makes detachedHead print
                // as empty, and the head object prints "-".
                sb.AppendLine($"ragdoll[{k}] = {body.name}  detachedHead={info?.detachedHead} detachedHeadObject={(info?.detachedHeadObject ? info.detachedHeadObject.name : "-")}");
                // Full hierarchies only for ragdolls 0 and 2 and those with a spring.
                if (k != 0 && k != 2 && !HasSpring(body.transform)) continue;
                Hierarchy(sb, body.transform, 1);
            }

            // If either the list container or its items are null, the whole item section is
            // skipped, but the end marker is still written.
            var items = sor.allItemsList != null ? sor.allItemsList.itemsList : null;
            if (items != null)
            {
                sb.AppendLine("items: " + string.Join(", ", items.Where(it => it != null).Select(it => it.itemName)));
                foreach (var item in items.Where(it => it != null && InterestingItems.Contains(it.itemName)))
                {
                    sb.AppendLine($"item '{item.itemName}' prefab={(item.spawnPrefab ? item.spawnPrefab.name : "-")} syncUse={item.syncUseFunction}");
                    if (item.spawnPrefab == null) continue;
                    var noisemaker = item.spawnPrefab.GetComponent<NoisemakerProp>();
                    if (noisemaker != null)
                    {
                        sb.AppendLine($"  noiseRange={noisemaker.noiseRange} loud={noisemaker.minLoudness}-{noisemaker.maxLoudness} pitch={noisemaker.minPitch}-{noisemaker.maxPitch}");
                        // Null clips print as "-", and each clip's length is rounded to two
                        // decimals.
                        sb.AppendLine("  sfx=[" + string.Join(", ", noisemaker.noiseSFX.Select(c => c ? $"{c.name} {c.length:0.00}s" : "-")) + "] far=[" + string.Join(", ", (noisemaker.noiseSFXFar ?? new AudioClip[0]).Select(c => c ? c.name : "-")) + "]");
                        sb.AppendLine($"  noiseAudio mixer={Mixer(noisemaker.noiseAudio)} maxDist={noisemaker.noiseAudio?.maxDistance} rolloff={noisemaker.noiseAudio?.rolloffMode}; far mixer={Mixer(noisemaker.noiseAudioFar)} maxDist={noisemaker.noiseAudioFar?.maxDistance}");
                    }
                    // Material properties of the model's renderers.
                    foreach (var renderer in item.spawnPrefab.GetComponentsInChildren<Renderer>(true))
                        foreach (var mat in renderer.sharedMaterials.Where(m => m != null))
                            sb.AppendLine($"  renderer {renderer.name}: material {mat.name} shader {mat.shader.name} baseColor={Prop(mat, "_BaseColor")} metallic={Float(mat, "_Metallic")} smooth={Float(mat, "_Smoothness")}");
                }
            }

            sb.AppendLine("==== end game info ====");
            Plugin.Log.LogInfo(sb.ToString());
        }

        /// <summary>
        /// Case-insensitive substring match over the whole subtree, inactive objects and the root
        /// itself included, so names such as "SpringBone" or "spring_01" both qualify.
        /// </summary>
        private static bool HasSpring(Transform t) => t.GetComponentsInChildren<Transform>(true).Any(c => c.name.ToLowerInvariant().Contains("spring"));

        /// <summary>
        /// Depth-first and indented two spaces per level, so a node at depth 3 is preceded by 6
        /// spaces. Scale is printed only when it differs from exactly one.
        /// </summary>
        private static void Hierarchy(StringBuilder sb, Transform t, int depth)
        {
            // Transform is left out because every node has one, and null entries (components with
            // missing scripts) are skipped. The Select is only run when string.Join consumes it.
            var comps = t.GetComponents<Component>().Where(c => c != null && !(c is Transform)).Select(Describe);
            sb.Append(' ', depth * 2).Append(t.name);
            if (t.localScale != Vector3.one) sb.Append($" scale={t.localScale}");
            string joined = string.Join(", ", comps);
            if (joined.Length > 0) sb.Append(" [").Append(joined).Append(']');
            sb.AppendLine();
            for (int i = 0; i < t.childCount; i++) Hierarchy(sb, t.GetChild(i), depth + 1);
        }

        private static string Describe(Component c)
        {
            switch (c)
            {
                case SkinnedMeshRenderer s:
                    return $"SkinnedMeshRenderer mesh={(s.sharedMesh ? s.sharedMesh.name : "-")} bones={s.bones.Length} root={(s.rootBone ? s.rootBone.name : "-")} mats={string.Join("/", s.sharedMaterials.Where(m => m).Select(m => m.name))} enabled={s.enabled}";
                case MeshRenderer r:
                    var f = r.GetComponent<MeshFilter>();
                    return $"MeshRenderer mesh={(f && f.sharedMesh ? f.sharedMesh.name : "-")} mats={string.Join("/", r.sharedMaterials.Where(m => m).Select(m => m.name))} enabled={r.enabled}";
                case Rigidbody rb: return $"Rigidbody kinematic={rb.isKinematic}";
                // Matches any Joint subclass, so the concrete type name (for example
                // CharacterJoint) is printed instead of "Joint".
                case Joint j: return $"{j.GetType().Name} connected={(j.connectedBody ? j.connectedBody.name : "-")}";
                case AudioSource a: return $"AudioSource clip={(a.clip ? a.clip.name : "-")} mixer={Mixer(a)}";
                default: return c.GetType().Name;
            }
        }

        /// <summary>
        /// Returns "-" both for a null source and for one that is not routed to any mixer group.
        /// </summary>
        private static string Mixer(AudioSource a) => (a != null && a.outputAudioMixerGroup != null) ? a.outputAudioMixerGroup.name : "-";
        /// <summary>
        /// Checking HasProperty first means a shader without the property shows "-" instead of a
        /// default value that could be mistaken for real data.
        /// </summary>
        private static string Prop(Material m, string name) => m.HasProperty(name) ? m.GetColor(name).ToString() : "-";
        private static string Float(Material m, string name) => m.HasProperty(name) ? m.GetFloat(name).ToString("0.00") : "-";
    }
}
