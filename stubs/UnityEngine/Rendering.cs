/*
 * Stand-in for Unity's rendering types (UnityEngine.Mesh, MeshFilter, Renderer, MeshRenderer,
 * SkinnedMeshRenderer, Material, Shader, Texture, Camera, UnityEngine.Rendering.IndexFormat).
 * Nothing is drawn: meshes and materials only hold their data.
 */
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
}

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        Vector3[] _vertices = new Vector3[0];
        Vector3[] _normals = new Vector3[0];
        List<int[]> _triangles = new List<int[]> { new int[0] };
        public Rendering.IndexFormat indexFormat;

        public Mesh() { name = ""; }

        public Vector3[] vertices { get => (Vector3[])_vertices.Clone(); set => _vertices = (Vector3[])value.Clone(); }
        public void SetVertices(List<Vector3> v) => _vertices = v.ToArray();
        public void SetNormals(List<Vector3> n) => _normals = n.ToArray();

        public int subMeshCount
        {
            get => _triangles.Count;
            set => _triangles = Enumerable.Range(0, value).Select(i => i < _triangles.Count ? _triangles[i] : new int[0]).ToList();
        }

        public void SetTriangles(int[] triangles, int submesh) => _triangles[submesh] = (int[])triangles.Clone();
        public int[] GetTriangles(int submesh) => (int[])_triangles[submesh].Clone();
        public void RecalculateBounds() { }
        public void MarkDynamic() { }

        internal override Object CloneAsset()
        {
            var m = (Mesh)MemberwiseClone();
            m._triangles = _triangles.ToList();
            return m;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material[] sharedMaterials = new Material[0];
        public Material sharedMaterial
        {
            get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
            set => sharedMaterials = new[] { value };
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public Transform[] bones = new Transform[0];
        public Transform rootBone;
    }

    public class Texture : Object
    {
    }

    public sealed class Shader : Object
    {
        internal string[] properties;

        /// <summary>The shaders this stand-in knows, with the properties their materials have.</summary>
        public static Shader Find(string name) => name == "HDRP/Lit"
            ? new Shader
            {
                name = name,
                properties = new[] { "_BaseColor", "_Metallic", "_Smoothness", "_BaseColorMap", "_NormalMap", "_MaskMap", "_DetailMap",
                    "_EmissiveColorMap", "_BentNormalMap", "_CoatMaskMap", "_SpecularColorMap" }
            }
            : null;
    }

    public sealed class Material : Object
    {
        readonly Dictionary<string, object> _values = new Dictionary<string, object>();
        readonly HashSet<string> _keywords = new HashSet<string>();
        public Shader shader;

        public Material(Shader shader) { this.shader = shader; name = ""; }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            _values = new Dictionary<string, object>(source._values);
            _keywords = new HashSet<string>(source._keywords);
        }

        public bool HasProperty(string property) => shader != null && shader.properties.Contains(property);
        public void SetColor(string property, Color c) => _values[property] = c;
        public Color GetColor(string property) => _values.TryGetValue(property, out var v) && v is Color c ? c : default;
        public void SetFloat(string property, float f) => _values[property] = f;
        public float GetFloat(string property) => _values.TryGetValue(property, out var v) && v is float f ? f : 0f;
        public void SetTexture(string property, Texture t) => _values[property] = t;
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
        public void DisableKeyword(string keyword) => _keywords.Remove(keyword);
    }

    public class Camera : Behaviour
    {
    }
}
