// Stand-in for UnityEngine rendering (renderers, meshes, materials, shaders): keeps what is set on them, draws nothing.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
}

namespace UnityEngine
{
    public class Renderer : Component
    {
        private Material[] mats = new Material[0];
        public bool enabled { get; set; } = true;
        public int sortingOrder { get; set; }

        public Material sharedMaterial
        {
            get => mats.Length > 0 ? mats[0] : null;
            set { if (mats.Length == 0) mats = new Material[1]; mats[0] = value; }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])mats.Clone();
            set => mats = value != null ? (Material[])value.Clone() : new Material[0];
        }

        // Reading .material gives this renderer its own copy of the shared one, as Unity does.
        public Material material
        {
            get => mats.Length > 0 ? Own(0) : null;
            set => sharedMaterial = value;
        }

        public Material[] materials
        {
            get { for (int i = 0; i < mats.Length; i++) Own(i); return (Material[])mats.Clone(); }
        }

        private Material Own(int i)
        {
            if (mats[i] != null && mats[i].owner != this)
                mats[i] = new Material(mats[i]) { name = mats[i].name + " (Instance)", owner = this };
            return mats[i];
        }

        // World AABB of the local bounds' eight corners.
        public Bounds bounds
        {
            get
            {
                Bounds? local = LocalBounds();
                if (local == null) return new Bounds(transform.position, Vector3.zero);
                var b = local.Value;
                var m = transform.localToWorldMatrix;
                var res = new Bounds(m.MultiplyPoint3x4(b.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    res.Encapsulate(m.MultiplyPoint3x4(b.center + Vector3.Scale(b.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                return res;
            }
        }

        internal virtual Bounds? LocalBounds()
        {
            var mf = GetComponent<MeshFilter>();
            return mf != null && mf.sharedMesh != null ? mf.sharedMesh.bounds : null;
        }
    }

    public class MeshRenderer : Renderer { }

    /// <summary>
    /// This stub has no sharedMesh here, so its bounds come only from a MeshFilter on the same
    /// object. Unity's skinned renderer uses its own mesh and needs no MeshFilter.
    /// </summary>
    public class SkinnedMeshRenderer : Renderer { }

    public class ParticleSystemRenderer : Renderer { }

    public class SpriteRenderer : Renderer
    {
        private static Material spritesDefault;
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;

        public SpriteRenderer()
        {
            spritesDefault ??= new Material(Shader.Find("Sprites/Default")) { name = "Sprites-Default" };
            sharedMaterial = spritesDefault;
        }

        internal override Bounds? LocalBounds() => sprite != null ? sprite.bounds : null;
    }

    public class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public bool emitting { get; set; } = true;
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }

        // Like .material: the first read gives this filter its own copy.
        public Mesh mesh
        {
            get
            {
                if (sharedMesh != null && sharedMesh.owner != this)
                    sharedMesh = new Mesh(sharedMesh) { name = sharedMesh.name + " Instance", owner = this };
                return sharedMesh;
            }
            set => sharedMesh = value;
        }
    }

    public class Mesh : Object
    {
        internal object owner;
        private Vector3[] v = new Vector3[0], n = new Vector3[0];
        private Vector2[] uv0 = new Vector2[0];
        private int[] tri = new int[0];
        private bool readable = true;

        public Mesh() { }

        internal Mesh(Mesh src)
        {
            v = src.v; n = src.n; uv0 = src.uv0; tri = src.tri;
            indexFormat = src.indexFormat;
            bounds = src.bounds;
        }

        public Rendering.IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }
        public int vertexCount => v.Length;

        // After UploadMeshData(true) the CPU copy is gone: Unity then hands out empty arrays.
        public Vector3[] vertices { get => readable ? (Vector3[])v.Clone() : new Vector3[0]; set => v = (Vector3[])value.Clone(); }
        public Vector3[] normals { get => readable ? (Vector3[])n.Clone() : new Vector3[0]; set => n = (Vector3[])value.Clone(); }
        public Vector2[] uv { get => readable ? (Vector2[])uv0.Clone() : new Vector2[0]; set => uv0 = (Vector2[])value.Clone(); }

        // Assigning triangles recalculates the bounds, as in Unity.
        public int[] triangles
        {
            get => readable ? (int[])tri.Clone() : new int[0];
            set { tri = (int[])value.Clone(); RecalculateBounds(); }
        }

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        public void SetNormals(List<Vector3> inNormals) => normals = inNormals.ToArray();
        /// <summary>
        /// Every channel other than 0 is silently dropped here, while Unity stores UVs for each
        /// channel.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) uv = uvs.ToArray(); }
        /// <summary>
        /// The submesh argument is ignored, so this always replaces the whole index list and
        /// recalculates bounds. Unity sets only that submesh.
        /// </summary>
        public void SetTriangles(List<int> triangles, int submesh) => this.triangles = triangles.ToArray();

        public void RecalculateBounds()
        {
            if (v.Length == 0) { bounds = default; return; }
            var b = new Bounds(v[0], Vector3.zero);
            foreach (var p in v) b.Encapsulate(p);
            bounds = b;
        }

        // Area-weighted face normals summed per vertex.
        public void RecalculateNormals()
        {
            var sum = new Vector3[v.Length];
            for (int t = 0; t + 2 < tri.Length; t += 3)
            {
                var f = Vector3.Cross(v[tri[t + 1]] - v[tri[t]], v[tri[t + 2]] - v[tri[t]]);
                for (int k = 0; k < 3; k++) sum[tri[t + k]] += f;
            }
            n = sum.Select(s => s.normalized).ToArray();
        }

        /// <summary>
        /// This is empty in this stub, so no tangents are ever computed, unlike Unity.
        /// </summary>
        public void RecalculateTangents() { }

        public void UploadMeshData(bool markNoLongerReadable)
        {
            if (markNoLongerReadable) readable = false;
        }
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();
        private static readonly Dictionary<string, string[]> known = new Dictionary<string, string[]>
        {
            ["Standard"] = new[] { "_MainTex _BumpMap", "_Color _EmissionColor _Metallic _Glossiness" },
            ["Sprites/Default"] = new[] { "_MainTex", "_Color" },
            ["Unlit/Color"] = new[] { "", "_Color" },
        };
        internal string[] textureProps, otherProps;

        /// <summary>
        /// Only the three names in known resolve here, and any other name gives null. Unity finds
        /// any shader that is included in the build.
        /// </summary>
        public static Shader Find(string name)
        {
            if (found.TryGetValue(name, out var s)) return s;
            if (!known.TryGetValue(name, out var props)) return null;
            s = new Shader
            {
                name = name,
                textureProps = props[0].Split(' ', System.StringSplitOptions.RemoveEmptyEntries),
                otherProps = props[1].Split(' ', System.StringSplitOptions.RemoveEmptyEntries),
            };
            found[name] = s;
            return s;
        }

        internal bool Has(string prop) => textureProps.Contains(prop) || otherProps.Contains(prop);
    }

    public class Material : Object
    {
        internal Renderer owner;
        private readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        private readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        private readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        private readonly HashSet<string> keywords = new HashSet<string>();

        public Material(Shader shader)
        {
            this.shader = shader;
            if (HasProperty("_Color")) colors["_Color"] = Color.white;
        }

        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            textures = new Dictionary<string, Texture>(source.textures);
            colors = new Dictionary<string, Color>(source.colors);
            floats = new Dictionary<string, float>(source.floats);
            keywords = new HashSet<string>(source.keywords);
        }

        public Shader shader { get; set; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        public bool HasProperty(string name) => shader != null && shader.Has(name);
        public string[] GetTexturePropertyNames() => shader != null ? (string[])shader.textureProps.Clone() : new string[0];

        public void SetTexture(string name, Texture value) => textures[name] = value;
        public Texture GetTexture(string name) => textures.TryGetValue(name, out var t) ? t : null;
        public void SetColor(string name, Color value) => colors[name] = value;
        public Color GetColor(string name) => colors.TryGetValue(name, out var c) ? c : default;
        public void SetFloat(string name, float value) => floats[name] = value;

        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
    }
}
