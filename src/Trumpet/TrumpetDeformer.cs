/*
 * Clones every mesh under the model root once and records each vertex in the root's space, along
 * with the model's extent along x and the centre of the bell mouth. Apply maps those stored
 * positions through a piecewise rule along x (bell, shaft, rear), converts them back into each
 * mesh's own space and writes them, skipping calls whose inputs barely changed. TrumpetBehaviour
 * calls Apply every frame and Destroy when it is destroyed, which frees the clones.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TootForTat.Trumpet
{
    /// <summary>
    /// Deforms the trumpet's meshes for the blowing animation. <see cref="Apply"/> stretches the
    /// shaft (the part between the shaft start and the bell start) and lengthens and flares the
    /// bell about its axis; everything behind the bell start is scaled along the length by
    /// <see cref="RearScale"/>. The deformation is always derived from the original vertex
    /// positions, so there's no drift to undo.
    /// </summary>
    internal sealed class TrumpetDeformer
    {
        /// <summary>
        /// Measured back from the front end (max x): the bell is the last 13% of the length, and
        /// the shaft runs from 24% to 13%.
        /// </summary>
        private const float ShaftStartFraction = 0.24f;
        internal const float BellStartFraction = 0.13f;

        private readonly float _xMax;
        private readonly float _x0;
        private readonly float _x1;
        private readonly float _length;
        private readonly Vector2 _bellAxis;          // the bell's cross-section center (y, z)
        private readonly List<Part> _parts = new List<Part>();

        private float _lastShaft;
        private float _lastBell = 1f;
        private float _lastRear = 1f;

        /// <summary>Length scale for everything behind the bell start (1 = unchanged).</summary>
        public float RearScale { get; set; } = 1f;

        public TrumpetDeformer(Transform modelRoot)
        {
            var meshes = modelRoot.GetComponentsInChildren<MeshFilter>(true);

            // First pass: bounds of the whole model in model space.
            float minX = float.MaxValue, maxX = float.MinValue;
            foreach (var mf in meshes)
            {
                if (mf.sharedMesh == null) continue;
                var m = RelativeMatrix(mf.transform, modelRoot);
                // Each mesh gets its own clone so the shared asset is never edited; MarkDynamic
                // because its vertices are rewritten often.
                var clone = Object.Instantiate(mf.sharedMesh);
                clone.name = mf.sharedMesh.name;
                clone.MarkDynamic();
                mf.sharedMesh = clone;

                var verts = clone.vertices;
                var part = new Part { mesh = clone, modelPos = new Vector3[verts.Length], work = new Vector3[verts.Length],
                    modelToNode = m.inverse };
                for (int i = 0; i < verts.Length; i++)
                {
                    var p = m.MultiplyPoint3x4(verts[i]);
                    part.modelPos[i] = p;
                    if (p.x < minX) minX = p.x;
                    if (p.x > maxX) maxX = p.x;
                }
                _parts.Add(part);
            }

            _xMax = maxX;
            // The floor avoids dividing by zero for a model with no length.
            _length = Mathf.Max(0.001f, maxX - minX);
            _x0 = maxX - _length * ShaftStartFraction;
            _x1 = maxX - _length * BellStartFraction;

            // Bell axis in the cross-section: centroid of the vertices at the very end of the bell.
            float sy = 0f, sz = 0f; int n = 0;
            foreach (var p in _parts)
                for (int i = 0; i < p.modelPos.Length; i++)
                    if (p.modelPos[i].x > maxX - _length * 0.008f) { sy += p.modelPos[i].y; sz += p.modelPos[i].z; n++; }
            _bellAxis = n > 0 ? new Vector2(sy / n, sz / n) : Vector2.zero;

        }

        /// <summary>
        /// shaftStretch: extra fraction of body length added across the shaft (0 = none).
        /// bellScale: radial flare factor for the bell (1 = rest); also lengthens the bell, moving its start back.
        /// Repeated calls with values within 1e-4 of the last are no-ops (LateUpdate runs every frame, so
        /// the mesh is only rewritten when something changed).
        /// </summary>
        public void Apply(float shaftStretch, float bellScale)
        {
            float rear = RearScale;
            if (Mathf.Abs(shaftStretch - _lastShaft) < 1e-4f && Mathf.Abs(bellScale - _lastBell) < 1e-4f
                && Mathf.Abs(rear - _lastRear) < 1e-4f) return;
            _lastShaft = shaftStretch;
            _lastBell = bellScale;
            _lastRear = rear;

            // Extra shaft length in model units.
            float du = shaftStretch * _length;

            // The bell lengthens about its far end, so its start moves back to g.
            float L = _xMax - _x1;
            // The bell lengthens by 40% of its flare: a bellScale of 1.5 gives f = 1.2.
            float f = 1f + 0.4f * (bellScale - 1f);

            // The stretched shaft fills the gap behind the bell exactly.
            float den = Mathf.Max(0.001f, _x1 - _x0);
            float g = _xMax - L * f;                 // bell's new start
            float k = 1f + du / den;
            // With length 1 and _xMax at 0: den is 0.11 and L is 0.13. Stretch 0.1 and bellScale
            // 1.5 give k ≈ 1.909, g = -0.156 and shaftStart ≈ -0.366, so the shaft spans 0.21
            // (0.11 + 0.1) and the rear shifts back by 0.126.
            float shaftStart = g - den * k;

            foreach (var part in _parts)
            {
                var pos = part.modelPos;
                var work = part.work;
                for (int i = 0; i < pos.Length; i++)
                {
                    var p = pos[i];
                    float x;
                    // A bell point's distance from the mouth grows by f, so the mouth stays fixed
                    // and the bell start moves back to g.
                    if (p.x >= _x1) { x = _xMax - (_xMax - p.x) * f; // bell: point moves toward the rear end
                        float w = (p.x - _x1) / L;
                        // The flare grows as w^1.5: 1 at the bell start, so the bell still meets
                        // the shaft, and the full bellScale at the mouth.
                        float s = 1f + (bellScale - 1f) * w * Mathf.Sqrt(w);
                        p.y = _bellAxis.x + (p.y - _bellAxis.x) * s;
                        p.z = _bellAxis.y + (p.z - _bellAxis.y) * s;
                    }
                    else if (p.x >= _x0) x = g - (_x1 - p.x) * k; // shaft: compressed/expanded into the new gap
                    else x = shaftStart - (_x0 - p.x);            // rear: shifted along with the shaft
                    // Everything that lands behind the new bell start, shaft included, is scaled
                    // along x away from g by rear; a rear of 1 leaves it unchanged.
                    if (x < g) x = g - (g - x) * rear;
                    p.x = x;
                    work[i] = part.modelToNode.MultiplyPoint3x4(p);
                }
                part.mesh.vertices = work;
                // Bounds are recomputed so culling follows the stretched shape.
                part.mesh.RecalculateBounds();
            }
        }

        public void Destroy()
        {
            foreach (var part in _parts)
                if (part.mesh != null) Object.Destroy(part.mesh);
            _parts.Clear();
        }

        private static Matrix4x4 RelativeMatrix(Transform node, Transform root)
        {
            var m = Matrix4x4.identity;
            // Multiplies local transforms from the node up to, but not including, the root.
            for (var t = node; t != null && t != root; t = t.parent)
                m = Matrix4x4.TRS(t.localPosition, t.localRotation, t.localScale) * m;
            return m;
        }

        private sealed class Part
        {
            public Mesh mesh;
            public Vector3[] modelPos, work;
            public Matrix4x4 modelToNode;
        }
    }
}
