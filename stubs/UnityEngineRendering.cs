// Stand-in for UnityEngine's rendering, animation and physics modules. There is no renderer:
// cameras render nothing and meshes are small boxes (blank placeholders), but the flags, bounds,
// layers and animator values src/ reads back are real. Physics meets the colliders in the world
// by their bounds.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine
{
    public class Mesh : Object
    {
        public void Clear() => vertices = new Vector3[0];

        public void GetVertices(List<Vector3> into) => into.AddRange(vertices);

        /// <summary>
        /// A new mesh here starts as the eight corners of a unit box centred on the origin, where
        /// Unity's new Mesh has no vertices.
        /// </summary>
        public Vector3[] vertices { get; set; } = Box(new Vector3(0.5f, 0.5f, 0.5f));

        /// <summary>The box the vertices span.</summary>
        public Bounds bounds
        {
            get
            {
                if (vertices.Length == 0)
                    return new Bounds();
                var b = new Bounds(vertices[0], Vector3.zero);
                foreach (Vector3 v in vertices)
                    b.Encapsulate(v);
                return b;
            }
        }

        public static Vector3[] Box(Vector3 half)
        {
            var corners = new Vector3[8];
            for (int i = 0; i < 8; i++)
                corners[i] = new Vector3((i & 1) == 0 ? -half.x : half.x, (i & 2) == 0 ? -half.y : half.y, (i & 4) == 0 ? -half.z : half.z);
            return corners;
        }
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
    }

    public enum RenderTextureFormat { ARGB32 }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width;
            this.height = height;
        }

        public int antiAliasing { get; set; } = 1;

        /// <summary>
        /// Create always reports success and allocates nothing, and the constructor ignores depth
        /// and format; Unity's Create makes the texture on the graphics device.
        /// </summary>
        public bool Create() => true;

        public void Release()
        {
        }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

        /// <summary>The world box of what it draws.</summary>
        public virtual Bounds bounds => WorldBounds(transform, LocalMesh()?.bounds ?? new Bounds());

        internal virtual Mesh LocalMesh() => GetComponent<MeshFilter>()?.sharedMesh;

        internal static Bounds WorldBounds(Transform t, Bounds local)
        {
            Matrix4x4 m = t.localToWorldMatrix;
            var b = new Bounds(m.MultiplyPoint3x4(local.center), Vector3.zero);
            foreach (Vector3 corner in Mesh.Box(local.extents))
                b.Encapsulate(m.MultiplyPoint3x4(local.center + corner));
            return b;
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public bool updateWhenOffscreen { get; set; }

        internal override Mesh LocalMesh() => sharedMesh;

        /// <summary>
        /// Copies the shared mesh's rest vertices and ignores useScale, and leaves the mesh
        /// untouched when there is no shared mesh; Unity bakes the current skinned pose.
        /// </summary>
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            if (sharedMesh != null)
                mesh.vertices = (Vector3[])sharedMesh.vertices.Clone();
        }
    }

    public class ParticleSystemRenderer : Renderer
    {
        /// <summary>
        /// With no mesh, the bounds are a point at the transform's position, whereas Unity's
        /// particle renderer bounds enclose the live particles.
        /// </summary>
        internal override Mesh LocalMesh() => null;
    }

    public class ParticleSystem : Component
    {
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Cloth : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class LODGroup : Component
    {
    }

    public enum LightType { Spot, Directional, Point }

    public enum LightShadows { None, Hard, Soft }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public float intensity { get; set; } = 1f;
        public int cullingMask { get; set; } = -1;
        public LightShadows shadows { get; set; }
    }

    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }

    public class Camera : Behaviour
    {
        public int cullingMask { get; set; } = -1;
        public RenderTexture targetTexture { get; set; }
        public Color backgroundColor { get; set; }
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool allowHDR { get; set; }
        public bool allowMSAA { get; set; }
        public bool useOcclusionCulling { get; set; }

        public static Camera[] allCameras => FindObjectsByType<Camera>(FindObjectsSortMode.None).Where(c => c.enabled).ToArray();

        /// <summary>Draws nothing: there is no renderer.</summary>
        public void Render()
        {
        }
    }

    public static class RenderSettings
    {
        public static Color ambientLight { get; set; } = new Color(0.2f, 0.2f, 0.2f);
        public static Color ambientSkyColor { get; set; }
        public static Color ambientEquatorColor { get; set; }
        public static Color ambientGroundColor { get; set; }
        public static bool fog { get; set; }
    }

    public struct LayerMask
    {
        /// <summary>The game's layers, by index.</summary>
        private static readonly string[] s_names = new string[32];

        /// <summary>
        /// Layer names here are fixed in code; Unity reads them from the project's tag and layer
        /// settings.
        /// </summary>
        static LayerMask()
        {
            s_names[0] = "Default";
            s_names[2] = "Ignore Raycast";
            s_names[5] = "UI";
            s_names[9] = "character";
            s_names[10] = "piece";
            s_names[11] = "terrain";
            s_names[12] = "item";
            s_names[13] = "ghost";
            s_names[15] = "static_solid";
            s_names[16] = "Default_small";
            s_names[22] = "vehicle";
            s_names[31] = "Hidden";
        }

        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? s_names[layer] ?? string.Empty : string.Empty;

        public static int NameToLayer(string name) => Array.IndexOf(s_names, name);

        public static int GetMask(params string[] names)
        {
            int mask = 0;
            foreach (string name in names)
            {
                int layer = NameToLayer(name);
                if (layer >= 0)
                    mask |= 1 << layer;
            }
            return mask;
        }
    }

    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public class AnimatorControllerParameter
    {
        public string name;
        public AnimatorControllerParameterType type;
    }

    public class RuntimeAnimatorController : Object
    {
    }

    /// <summary>The animator's parameters and their values; no clip plays.</summary>
    public class Animator : Behaviour
    {
        public AnimatorControllerParameter[] m_parameters = new AnimatorControllerParameter[0];
        private Dictionary<int, float> m_floats = new Dictionary<int, float>();
        private Dictionary<int, int> m_ints = new Dictionary<int, int>();
        private Dictionary<int, bool> m_bools = new Dictionary<int, bool>();
        /// <summary>The triggers set, in order, as the host reads them back.</summary>
        public List<string> m_firedTriggers = new List<string>();

        public float speed { get; set; } = 1f;
        public bool applyRootMotion { get; set; }
        public bool fireEvents { get; set; } = true;
        public bool logWarnings { get; set; } = true;
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }

        public AnimatorControllerParameter[] parameters => m_parameters;

        /// <summary>
        /// Hashes with GetStableHashCode rather than Unity's own hash, so the ids need not equal
        /// Unity's.
        /// </summary>
        public static int StringToHash(string name) => name.GetStableHashCode();

        /// <summary>
        /// Values are kept by id alone and never checked against m_parameters, so an unknown id
        /// reads as zero without the warning Unity logs.
        /// </summary>
        public float GetFloat(int id) => m_floats.TryGetValue(id, out float v) ? v : 0f;
        public void SetFloat(int id, float value) => m_floats[id] = value;

        /// <summary>Eases toward the value over the damp time.</summary>
        public void SetFloat(int id, float value, float dampTime, float deltaTime)
            => m_floats[id] = GetFloat(id) + (value - GetFloat(id)) * Mathf.Clamp01(dampTime > 0f ? deltaTime / dampTime : 1f);
        public int GetInteger(int id) => m_ints.TryGetValue(id, out int v) ? v : 0;
        public void SetInteger(int id, int value) => m_ints[id] = value;
        public bool GetBool(int id) => m_bools.TryGetValue(id, out bool v) && v;
        public void SetBool(int id, bool value) => m_bools[id] = value;
        /// <summary>
        /// A trigger only appends its name to m_firedTriggers and is never consumed; in Unity it
        /// stays set until a transition uses it.
        /// </summary>
        public void SetTrigger(string name) => m_firedTriggers.Add(name);

        public void Update(float deltaTime)
        {
        }
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;

        /// <summary>The world box of the collider.</summary>
        public Bounds bounds => Renderer.WorldBounds(transform, LocalBounds());

        internal virtual Bounds LocalBounds() => new Bounds(Vector3.zero, Vector3.one);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal override Bounds LocalBounds() => new Bounds(center, size);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        internal override Bounds LocalBounds() => new Bounds(center, Vector3.one * radius * 2f);
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;

        internal override Bounds LocalBounds()
        {
            Vector3 size = Vector3.one * radius * 2f;
            size[direction] = Mathf.Max(height, radius * 2f);
            return new Bounds(center, size);
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }

        internal override Bounds LocalBounds() => sharedMesh != null ? sharedMesh.bounds : new Bounds();
    }

    public class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
    }

    public static class Physics
    {
        public const int AllLayers = -1;

        /// <summary>
        /// A downward or any-direction ray against every active collider's box, nearest first.
        /// A collider with a height function (terrain) answers the height at the point.
        /// </summary>
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            // The trigger setting is ignored, and results come sorted nearest first, which Unity
            // does not promise.
            List<RaycastHit> hits = Cast(origin, direction, maxDistance, layerMask);
            int count = Math.Min(hits.Count, results.Length);
            for (int i = 0; i < count; i++)
                results[i] = hits[i];
            return count;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            List<RaycastHit> hits = Cast(origin, direction, maxDistance, layerMask);
            hitInfo = hits.FirstOrDefault();
            return hits.Count > 0;
        }

        /// <summary>A surface that answers its own height under a point (the terrain).</summary>
        public interface IHeightSurface
        {
            bool TryGetSurfaceHeight(Vector3 point, out float height);
        }

        private static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask)
        {
            var hits = new List<RaycastHit>();
            Vector3 dir = direction.normalized;
            foreach (Collider collider in Object.FindObjectsByType<Collider>(FindObjectsSortMode.None))
            {
                if (!collider.enabled || (layerMask & (1 << collider.gameObject.layer)) == 0)
                    continue;
                if (!Intersect(collider, origin, dir, maxDistance, out RaycastHit hit))
                    continue;
                hits.Add(hit);
            }
            return hits.OrderBy(h => h.distance).ToList();
        }

        private static bool Intersect(Collider collider, Vector3 origin, Vector3 dir, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            foreach (Component c in collider.gameObject.m_components)
            {
                if (c is IHeightSurface surface && Mathf.Abs(dir.x) < 1E-4f && Mathf.Abs(dir.z) < 1E-4f && dir.y < 0f)
                {
                    if (!surface.TryGetSurfaceHeight(origin, out float height) || height > origin.y || origin.y - height > maxDistance)
                        return false;
                    hit = new RaycastHit { point = new Vector3(origin.x, height, origin.z), distance = origin.y - height, collider = collider };
                    return true;
                }
            }
            // Every collider without a height surface is tested as its axis-aligned world box, not
            // its real shape as in Unity.
            Bounds b = collider.bounds;
            // Because tMin starts at zero, a ray whose origin is inside a box hits it at distance
            // zero; Unity skips colliders that contain the origin.
            float tMin = 0f;
            float tMax = maxDistance;
            for (int axis = 0; axis < 3; axis++)
            {
                float o = origin[axis];
                float d = dir[axis];
                float lo = b.min[axis];
                float hi = b.max[axis];
                if (Mathf.Abs(d) < 1E-8f)
                {
                    if (o < lo || o > hi)
                        return false;
                    continue;
                }
                float t1 = (lo - o) / d;
                float t2 = (hi - o) / d;
                if (t1 > t2)
                    (t1, t2) = (t2, t1);
                tMin = Mathf.Max(tMin, t1);
                tMax = Mathf.Min(tMax, t2);
                if (tMin > tMax)
                    return false;
            }
            hit = new RaycastHit { point = origin + dir * tMin, distance = tMin, collider = collider };
            return true;
        }
    }
}
