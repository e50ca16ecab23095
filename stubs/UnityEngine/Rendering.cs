// Stand-in for the Unity engine: renderers, materials, shaders, lines, LOD groups, lights, audio and particles as value holders.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
}

namespace UnityEngine
{
    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> Known = new Dictionary<string, Shader>();

        /// <summary>The shader with that name, one shared object per name; null for an empty name.</summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            lock (Known)
            {
                // Any non-empty name yields a shader here and later calls return the same one;
                // Unity's Shader.Find returns null for a name it has no shader for.
                if (!Known.TryGetValue(name, out Shader s) || s == null) Known[name] = s = new Shader { name = name };
                return s;
            }
        }
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> _properties = new Dictionary<string, object>();
        public Shader shader;
        public Material(Shader shader) { this.shader = shader; name = shader == null ? "" : shader.name; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name;
            _properties = new Dictionary<string, object>(source._properties);
        }
        public Color color { get { return GetColor("_Color"); } set { SetColor("_Color", value); } }
        /// <summary>
        /// True only for properties set on this material; Unity asks the shader for the properties
        /// it declares.
        /// </summary>
        public bool HasProperty(string property) => _properties.ContainsKey(property);
        public void SetColor(string property, Color value) => _properties[property] = value;
        public Color GetColor(string property) => _properties.TryGetValue(property, out object v) && v is Color c ? c : Color.white;
        public void SetFloat(string property, float value) => _properties[property] = value;
        public float GetFloat(string property) => _properties.TryGetValue(property, out object v) && v is float f ? f : 0f;
    }

    public class Renderer : Component
    {
        bool _enabled = true;
        Material[] _materials = new Material[0];
        public bool enabled { get { return _enabled; } set { _enabled = value; } }
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;
        public bool receiveShadows = true;
        /// <summary>Box of the drawn geometry in the renderer's local space.</summary>
        public Bounds localBounds;

        /// <summary>World-space box around localBounds placed by the Transform.</summary>
        public Bounds bounds
        {
            get
            {
                Vector3 lo = localBounds.min, hi = localBounds.max;
                Bounds world = default;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 p = transform.TransformPoint(new Vector3((i & 1) == 0 ? lo.x : hi.x, (i & 2) == 0 ? lo.y : hi.y, (i & 4) == 0 ? lo.z : hi.z));
                    if (i == 0) world = new Bounds(p, Vector3.zero); else world.Encapsulate(p);
                }
                return world;
            }
        }

        public Material[] sharedMaterials { get { return (Material[])_materials.Clone(); } set { _materials = value == null ? new Material[0] : (Material[])value.Clone(); } }
        public Material sharedMaterial
        {
            get { return _materials.Length > 0 ? _materials[0] : null; }
            set { if (_materials.Length == 0) _materials = new Material[1]; _materials[0] = value; }
        }
        public Material[] materials { get { return sharedMaterials; } set { sharedMaterials = value; } }
        /// <summary>
        /// Returns the shared material itself; Unity's getter first gives the renderer its own
        /// copy, so edits here reach every renderer sharing it.
        /// </summary>
        public Material material { get { return sharedMaterial; } set { sharedMaterial = value; } }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
        public Mesh mesh { get { return sharedMesh; } set { sharedMesh = value; } }
    }

    public class LineRenderer : Renderer
    {
        Vector3[] _positions = new Vector3[0];
        public bool useWorldSpace = true;
        public bool loop;
        public float widthMultiplier = 1f;
        public float startWidth = 1f, endWidth = 1f;
        public int numCapVertices, numCornerVertices;
        public Color startColor = Color.white, endColor = Color.white;

        public int positionCount
        {
            get { return _positions.Length; }
            set { Array.Resize(ref _positions, Math.Max(0, value)); }
        }
        public void SetPosition(int index, Vector3 position) => _positions[index] = position;
        public Vector3 GetPosition(int index) => _positions[index];
        public void SetPositions(Vector3[] positions)
        {
            for (int i = 0; i < positions.Length && i < _positions.Length; i++) _positions[i] = positions[i];
        }
    }

    public class LODGroup : Component
    {
        bool _enabled = true;
        public bool enabled { get { return _enabled; } set { _enabled = value; } }
        /// <summary>Size of the group in local space, used for switching levels by screen size.</summary>
        public float size = 1f;
        public Vector3 localReferencePoint;
    }

    public class Light : Behaviour
    {
        public Color color = Color.white;
        public float intensity = 1f;
        public float range = 10f;
    }

    public class AudioSource : Behaviour
    {
        public float volume = 1f;
        public bool loop;
        public bool isPlaying { get; private set; }
        /// <summary>
        /// Only sets the flag: no sound plays, and isPlaying stays true until Stop, where Unity
        /// clears it when a non-looping clip ends.
        /// </summary>
        public void Play() { isPlaying = true; }
        public void Stop() { isPlaying = false; }
    }

    public class ParticleSystem : Component
    {
        public bool isPlaying { get; private set; }
        public void Play() { isPlaying = true; }
        public void Stop() { isPlaying = false; }
    }
}
