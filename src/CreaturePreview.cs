using System.Collections.Generic;
using UnityEngine;

namespace Disguise
{
    // The tooltip's self-driving picture of the shifted creature. The
    // creature is built by the same GhostFactory.BuildInert that makes the
    // ghost. It stands on a private little stage far below the world: the
    // preview camera's culling mask lets only the stage's layer through, and
    // every other camera and directional light that covered that layer loses
    // it while the stage exists.
    internal static class CreaturePreview
    {
        /// <summary>
        /// The picture is 420 x 300, an aspect of 1.4. The render texture takes its pixel size from
        /// these, and FramedDistance widens the horizontal field of view by their ratio.
        /// </summary>
        internal const float PictureWidth = 420f;
        internal const float PictureHeight = 300f;

        private const float KeyIntensity = 1.1f;
        private const float FillIntensity = 0.4f;

        private const float VerticalFov = 35f;

        /// <summary>
        /// The camera looks down on the creature by this many degrees. FramedDistance uses the same
        /// tilt to work out how tall the creature shows.
        /// </summary>
        private const float Tilt = 14f;

        // One full turn every 14.4 seconds.
        private const float TurnDegreesPerSecond = 25f;

        /// <summary>
        /// Leaves 20% of headroom around the framed box.
        /// </summary>
        private const float FrameMargin = 1.2f;

        // How far a baked pose box may stick out of the renderer's culling
        // box, as a fraction of the culling box's size.
        private const float PoseSlack = 0.02f;

        /// <summary>
        /// The floor for the framed distance and for the radius. It keeps a creature too small to
        /// measure from dividing by zero in Frame.
        /// </summary>
        private const float MinFramedDistance = 0.05f;
        /// <summary>
        /// A creature whose framed distance falls short of this is scaled up until the camera
        /// stands this far off. A framed distance of 4 m gives a growth of 10x.
        /// </summary>
        private const float MinCameraDistance = 40f;
        /// <summary>
        /// s_layer holds this until the first search and NoFreeLayer once a search has failed. The
        /// search is never repeated, and Forget does not reset it.
        /// </summary>
        private const int NotSearched = -2;
        private const int NoFreeLayer = -1;

        private static bool s_layerWarned;

        private static int s_layer = NotSearched;

        /// <summary>
        /// The stage stands 20 km below the world origin.
        /// </summary>
        private static readonly Vector3 s_stageOrigin = new Vector3(0f, -20000f, 0f);
        private static readonly Vector3 s_keyAngles = new Vector3(28f, 22f, 0f);
        private static readonly Vector3 s_fillAngles = new Vector3(20f, -135f, 0f);

        // Restored by Render() once the picture is captured.
        private static readonly Color s_previewAmbient = new Color(0.42f, 0.42f, 0.47f);

        private static GameObject s_root;
        private static Camera s_camera;
        private static RenderTexture s_texture;
        private static GameObject s_creature;
        private static Mesh s_bake;
        private static readonly List<Vector3> s_bakeVertices = new List<Vector3>();
        /// <summary>
        /// These are tried only once every layer from 31 down to 8 is named.
        /// </summary>
        private static readonly int[] s_spareLayers = { 7, 6, 3 };
        private static readonly List<KeyValuePair<Camera, int>> s_hiddenCameras = new List<KeyValuePair<Camera, int>>();
        private static readonly List<KeyValuePair<Light, int>> s_hiddenLights = new List<KeyValuePair<Light, int>>();
        private static Vector3 s_center;
        private static float s_radius;
        private static float s_distance;
        private static float s_yaw;
        /// <summary>
        /// False while the texture still shows an old creature. This lets Render draw the empty
        /// stage once, which clears the picture to the transparent background.
        /// </summary>
        private static bool s_pictureFresh = true;

        internal static RenderTexture Texture => s_texture;

        // An empty creature name, or a creature that cannot be built or
        // framed, leaves the picture empty.
        internal static void Show(string creature)
        {
            // Marks the picture stale up front, so even a failed build clears the old picture on
            // the next Render.
            s_pictureFresh = false;

            GameObject clone = Build(creature);
            // The old creature goes whether or not the new one was built, so a failed build leaves
            // the stage empty.
            DropCreature();

            if (clone == null)
            {
                return;
            }

            s_creature = clone;
            clone.SetActive(true);
            // The pose is settled before Frame measures it, so the box matches the pose that is
            // drawn.
            Settle(clone);

            if (!Frame(clone))
            {
                DropCreature();
            }
        }

        // A fresh inert clone on the stage's layer at the stage's origin.
        private static GameObject Build(string creature)
        {
            // A null name throws here, and an empty name returns null. Ensure has to run first,
            // because the clone is parented to s_root.
            if (creature.Length == 0 || !Ensure())
            {
                return null;
            }

            ZNetScene scene = ZNetScene.instance;
            GameObject prefab = scene != null ? scene.GetPrefab(creature) : null;

            if (scene == null || prefab == null)
            {
                Disguise.LogDebug($"Preview: no prefab named \"{creature}\".");
                return null;
            }

            int hash = scene.GetPrefabHash(prefab);

            GameObject clone = GhostFactory.BuildInert(
                hash,
                true,
                GearSkin.Seed(GameAccess.GetLocalPlayerZDO()));

            if (clone == null)
            {
                return null;
            }

            // worldPositionStays is false, so the zeroed local position puts the clone at the
            // stage origin.
            clone.transform.SetParent(s_root.transform, false);
            clone.transform.localPosition = Vector3.zero;
            clone.transform.localRotation = Quaternion.identity;
            // The preview camera's culling mask sees only this layer.
            SetLayer(clone.transform, s_layer);

            // A breathing body can wander off camera between frames and the
            // renderer would stop drawing at all.
            foreach (SkinnedMeshRenderer skinned in
                     clone.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (skinned != null)
                {
                    skinned.updateWhenOffscreen = true;
                }
            }

            LevelSkin.Apply(clone, prefab, DisguiseConfig.ConfigCreatureLevel.Value);

            return clone;
        }

        // Freeze the animators: one Update(0) settles those with a controller
        // into their default state, then they are switched off without root
        // motion or events.
        private static void Settle(GameObject clone)
        {
            foreach (Animator animator in clone.GetComponentsInChildren<Animator>(true))
            {
                // Animators that are inactive or disabled are skipped entirely and stay as they
                // are.
                if (animator == null || !animator.isActiveAndEnabled)
                {
                    continue;
                }

                animator.applyRootMotion = false;
                animator.fireEvents = false;

                if (animator.runtimeAnimatorController != null)
                {
                    animator.Update(0f);
                }

                // With the animator off, the pose never changes again, so the box that was
                // measured stays valid.
                animator.enabled = false;
            }
        }

        // Measured at the creature's natural scale, then grown so the camera
        // never sits closer than MinCameraDistance, with the centre and the
        // distance grown along with it.
        private static bool Frame(GameObject clone)
        {
            Renderer[] renderers = clone.GetComponentsInChildren<Renderer>(true);

            bool hasBox = false;
            Bounds natural = default;
            int measured = 0;
            int posed = 0;

            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer renderer = renderers[i];

                if (!DrawsMesh(renderer))
                {
                    continue;
                }

                Bounds region = DrawnBounds(renderer, out bool fromPose);

                measured++;
                if (fromPose) posed++;

                // The first box is taken as it is. Encapsulating into a default Bounds would also
                // pull in the world origin.
                if (!hasBox)
                {
                    natural = region;
                    hasBox = true;
                }
                else
                {
                    natural.Encapsulate(region);
                }
            }

            if (!hasBox)
            {
                Disguise.LogWarning($"Preview: {clone.name} has no mesh to show.");
                return false;
            }

            Camera cam = s_camera;
            if (cam == null) return false;

            // FramedDistance never returns less than MinFramedDistance, so the division is safe
            // and grow is at most 800.
            float naturalDistance = FramedDistance(natural);
            float grow = Mathf.Max(1f, MinCameraDistance / naturalDistance);

            if (grow > 1f)
            {
                clone.transform.localScale *= grow;
            }

            // The scale grows about the clone's pivot, so the centre moves away from that pivot by
            // the same factor. A centre 1 m above the pivot, grown 5x, ends up 5 m above it.
            Vector3 pivot = clone.transform.position;

            s_center = pivot + (natural.center - pivot) * grow;
            s_radius = Mathf.Max(natural.extents.magnitude, MinFramedDistance) * grow;
            s_distance = naturalDistance * grow;
            s_yaw = 0f;

            // The near plane sits at 1% of the distance, but never closer than 0.1. At a distance
            // of 40 it is 0.4.
            cam.nearClipPlane = Mathf.Max(0.1f, s_distance * 0.01f);
            // The far plane reaches past the whole creature: its distance, plus three radii, plus
            // 50 m of slack.
            cam.farClipPlane = s_distance + s_radius * 3f + 50f;

            Disguise.LogDebug(
                $"Preview: {clone.name} measures {natural.size.x:0.##} x {natural.size.y:0.##} x {natural.size.z:0.##} m"
                + $" ({posed} of {measured} meshes measured from their pose),"
                + $" framed at {naturalDistance:0.##} m, grown {grow:0.#}x.");

            return true;
        }

        // Only enabled, switched-on mesh renderers that draw more than a
        // shadow count.
        internal static bool DrawsMesh(Renderer renderer)
        {
            return renderer != null
                   && renderer.enabled
                   && !renderer.forceRenderingOff
                   && SwitchedOn(renderer.transform)
                   && renderer.shadowCastingMode != UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly
                   && (renderer is MeshRenderer || renderer is SkinnedMeshRenderer);
        }

        // renderer.enabled only speaks for the renderer itself; an inactive
        // object anywhere above it hides it too.
        internal static bool SwitchedOn(Transform transform)
        {
            for (Transform up = transform; up != null; up = up.parent)
            {
                if (!up.gameObject.activeSelf)
                {
                    return false;
                }
            }

            return true;
        }

        // A skinned renderer is measured from its baked pose when that box is
        // sound, otherwise from the renderer's own bounds.
        internal static Bounds DrawnBounds(Renderer renderer, out bool fromPose)
        {
            fromPose = false;
            Bounds natural = renderer.bounds;

            if (renderer is SkinnedMeshRenderer skinned
                && TryPoseBounds(skinned, natural, out Bounds posed))
            {
                fromPose = true;
                return posed;
            }

            return natural;
        }

        // The baked vertices are boxed both with the renderer's full matrix
        // and without its scale. A box that strays outside the culling bounds
        // is rejected; of two sound boxes the larger one wins.
        private static bool TryPoseBounds(SkinnedMeshRenderer skinned, Bounds culling, out Bounds bounds)
        {
            bounds = default;

            if (skinned.sharedMesh == null || !Bake(skinned))
            {
                return false;
            }

            Transform transform = skinned.transform;
            Matrix4x4 localSpace = transform.localToWorldMatrix;
            Matrix4x4 rootSpace = Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one);

            bool localClean = BoxOf(localSpace, out Bounds localBox) && Inside(localBox, culling);
            bool rootClean = BoxOf(rootSpace, out Bounds rootBox) && Inside(rootBox, culling);

            if (localClean && rootClean)
            {
                // When both boxes are sound, the one with the longer diagonal wins, so the
                // creature is never cut off.
                bounds = rootBox.size.sqrMagnitude > localBox.size.sqrMagnitude ? rootBox : localBox;
                return true;
            }

            if (localClean || rootClean)
            {
                bounds = localClean ? localBox : rootBox;
                return true;
            }

            return false;
        }

        // One reused bake target for every skinned renderer the preview
        // measures.
        private static bool Bake(SkinnedMeshRenderer skinned)
        {
            Mesh target = s_bake;
            if (target == null)
            {
                // HideAndDontSave keeps the mesh out of the scene and out of saving. Only Forget
                // destroys it.
                target = new Mesh { name = "Disguise preview pose", hideFlags = HideFlags.HideAndDontSave };
                s_bake = target;
            }
            // Clears what the previous renderer's bake left behind.
            target.Clear();

            skinned.BakeMesh(target, true);

            s_bakeVertices.Clear();
            target.GetVertices(s_bakeVertices);
            return s_bakeVertices.Count > 0;
        }

        private static bool BoxOf(Matrix4x4 matrix, out Bounds bounds)
        {
            bounds = default;
            int count = s_bakeVertices.Count;

            for (int i = 0; i < count; i++)
            {
                Vector3 point = matrix.MultiplyPoint3x4(s_bakeVertices[i]);

                // The first point opens a zero-size box, so the box covers the vertices alone and
                // never the origin.
                if (i == 0)
                {
                    bounds = new Bounds(point, Vector3.zero);
                }
                else
                {
                    bounds.Encapsulate(point);
                }
            }

            return count > 0;
        }

        // Per axis, the inner box may stick out of the outer one by the
        // slack, a fraction of the outer box's size.
        private static bool Inside(Bounds inner, Bounds outer)
        {
            // An outer box 2 m wide on x allows 0.04 m of overhang on each side of x.
            Vector3 slack = outer.size * PoseSlack;
            Vector3 near = inner.min - outer.min;
            Vector3 far = outer.max - inner.max;

            return near.x >= -slack.x && near.y >= -slack.y && near.z >= -slack.z
                && far.x >= -slack.x && far.y >= -slack.y && far.z >= -slack.z;
        }

        // The distance the tilted height needs at the camera's vertical field
        // of view, against the distance the footprint's diagonal needs at the
        // picture's wider horizontal one.
        private static float FramedDistance(Bounds bounds)
        {
            float w = bounds.size.x;
            float h = bounds.size.y;
            float d = bounds.size.z;

            // The footprint's diagonal is the widest the footprint can show as the creature turns.
            float diagonal = Mathf.Sqrt(w * w + d * d);
            float tilt = Tilt * Mathf.Deg2Rad;
            // This is the height seen from a camera tilted down by Tilt. For a box 1 m wide, 1 m
            // deep and 2 m high: 2 x cos 14° + 1.414 x sin 14° = 2.28.
            float seenHeight = h * Mathf.Cos(tilt) + diagonal * Mathf.Sin(tilt);

            float tanHalf = Mathf.Tan(VerticalFov * 0.5f * Mathf.Deg2Rad);
            // tan 17.5° = 0.315. Widened by 420 / 300, it becomes 0.441.
            float tanHalfWide = tanHalf * (PictureWidth / PictureHeight);

            float byHeight = seenHeight * 0.5f / tanHalf;
            float byWidth = diagonal * 0.5f / tanHalfWide;

            // For the same box, the height needs 2.28 x 0.5 / 0.315 = 3.62 and the width needs
            // 1.414 x 0.5 / 0.441 = 1.60. That gives 3.62 x 1.2 = 4.34 m, which Frame then grows
            // about 9.2x to reach 40.
            return Mathf.Max(Mathf.Max(byHeight, byWidth) * FrameMargin, MinFramedDistance);
        }

        // Hidden at once, then destroyed.
        private static void DropCreature()
        {
            GameObject clone = s_creature;
            s_creature = null;

            if (clone == null)
            {
                return;
            }

            // Destroy takes effect only at the end of the frame. Deactivating the clone keeps a
            // Render later in the same frame from drawing it.
            clone.SetActive(false);
            Object.Destroy(clone);
        }

        private static void SetLayer(Transform transform, int layer)
        {
            transform.gameObject.layer = layer;

            for (int i = 0; i < transform.childCount; i++)
            {
                SetLayer(transform.GetChild(i), layer);
            }
        }

        // Puts every object of the clone back on the stage's layer. True when
        // anything actually moved.
        private static bool StageLayer(Transform transform)
        {
            bool moved = false;

            if (transform.gameObject.layer != s_layer)
            {
                transform.gameObject.layer = s_layer;
                moved = true;
            }

            for (int i = 0; i < transform.childCount; i++)
            {
                moved |= StageLayer(transform.GetChild(i));
            }

            return moved;
        }

        // The free layer is searched once. The stage is then built when
        // missing: its root, a disabled camera that sees only the stage's
        // layer, the render texture and two lights.
        private static bool Ensure()
        {
            if (s_layer == NotSearched)
            {
                s_layer = FreeLayer();
            }

            if (s_layer < 0)
            {
                return false;
            }

            if (s_camera != null && s_texture != null)
            {
                return true;
            }

            // A lost camera or texture brings down whatever is left of the stage and gives the
            // layer back before it is rebuilt.
            Forget();

            s_root = new GameObject("Disguise preview stage");
            s_root.transform.position = s_stageOrigin;
            // This runs before the preview camera and lights exist, so they keep the stage's
            // layer.
            HideStage();

            GameObject camObject = new GameObject("Disguise preview camera");
            camObject.transform.SetParent(s_root.transform, false);

            Camera cam = camObject.AddComponent<Camera>();
            // The camera stays disabled so that it draws only when Render calls it.
            cam.enabled = false;
            cam.clearFlags = CameraClearFlags.SolidColor;
            // A zero alpha keeps the background behind the creature transparent.
            cam.backgroundColor = new Color(0f, 0f, 0f, 0f);
            cam.cullingMask = 1 << s_layer;
            cam.fieldOfView = VerticalFov;
            cam.allowHDR = false;
            cam.allowMSAA = true;
            cam.useOcclusionCulling = false;
            s_camera = cam;

            RenderTexture texture = new RenderTexture((int)PictureWidth, (int)PictureHeight, 24, RenderTextureFormat.ARGB32);
            texture.name = "Disguise preview";
            texture.antiAliasing = 4;
            texture.Create();
            s_texture = texture;

            cam.targetTexture = texture;

            // The key light hangs on the camera, so it turns with the camera and keeps the same
            // side of the creature lit. The fill light stays fixed to the stage.
            AddLight(camObject.transform, s_keyAngles, KeyIntensity);
            AddLight(s_root.transform, s_fillAngles, FillIntensity);

            return true;
        }

        private static void AddLight(Transform parent, Vector3 angles, float intensity)
        {
            GameObject lightObject = new GameObject("Disguise preview light");
            lightObject.transform.SetParent(parent, false);
            lightObject.transform.localRotation = Quaternion.Euler(angles);

            Light light = lightObject.AddComponent<Light>();
            light.type = LightType.Directional;
            light.intensity = intensity;
            light.shadows = LightShadows.None;
            // The lights reach only the stage's layer and leave the world's lighting alone.
            light.cullingMask = 1 << s_layer;
        }

        // The highest unnamed layer from 31 down to 8, else the first unnamed
        // spare layer; warns once when every layer is named.
        private static int FreeLayer()
        {
            // Layers 8 to 31 are the user layers.
            for (int layer = 31; layer >= 8; layer--)
            {
                if (string.IsNullOrEmpty(LayerMask.LayerToName(layer)))
                {
                    return layer;
                }
            }

            // Unity leaves layers 3, 6 and 7 unnamed among its built-in slots.
            for (int i = 0; i < s_spareLayers.Length; i++)
            {
                int layer = s_spareLayers[i];

                if (string.IsNullOrEmpty(LayerMask.LayerToName(layer)))
                {
                    return layer;
                }
            }

            if (!s_layerWarned)
            {
                s_layerWarned = true;
                Disguise.LogWarning("GUI: every layer is named (by a mod), so the 3D preview has nowhere to stand and stays off.");
            }

            return NoFreeLayer;
        }

        // Every camera and every directional light that covers the stage's
        // layer loses it; the old masks are kept for GiveLayerBack.
        private static void HideStage()
        {
            int bit = 1 << s_layer;

            s_hiddenCameras.Clear();
            foreach (Camera camera in Camera.allCameras)
            {
                if (camera == null || (camera.cullingMask & bit) == 0)
                {
                    continue;
                }

                s_hiddenCameras.Add(new KeyValuePair<Camera, int>(camera, camera.cullingMask));
                camera.cullingMask &= ~bit;
            }

            s_hiddenLights.Clear();
            foreach (Light light in Object.FindObjectsByType<Light>(FindObjectsSortMode.None))
            {
                // Only directional lights are stripped, because they reach the stage wherever it
                // stands.
                if (light == null || light.type != LightType.Directional || (light.cullingMask & bit) == 0)
                {
                    continue;
                }

                s_hiddenLights.Add(new KeyValuePair<Light, int>(light, light.cullingMask));
                light.cullingMask &= ~bit;
            }
        }

        private static void GiveLayerBack()
        {
            for (int i = 0; i < s_hiddenCameras.Count; i++)
            {
                KeyValuePair<Camera, int> saved = s_hiddenCameras[i];

                // Cameras and lights that have been destroyed since are skipped.
                if (saved.Key != null)
                {
                    saved.Key.cullingMask = saved.Value;
                }
            }

            s_hiddenCameras.Clear();

            for (int i = 0; i < s_hiddenLights.Count; i++)
            {
                KeyValuePair<Light, int> saved = s_hiddenLights[i];

                if (saved.Key != null)
                {
                    saved.Key.cullingMask = saved.Value;
                }
            }

            s_hiddenLights.Clear();
        }

        internal static void Render()
        {
            Camera cam = s_camera;
            GameObject clone = s_creature;

            // With no creature and a fresh picture, there is nothing to clear and no work to do.
            if (cam == null || (clone == null && s_pictureFresh))
            {
                return;
            }

            if (clone != null)
            {
                // If any part of the clone has left the stage's layer, it is put back and framed
                // again. An already grown clone measures about MinCameraDistance, so grow stays
                // near 1 and the scale is not grown twice.
                if (StageLayer(clone.transform))
                {
                    Frame(clone);
                }

                // Unscaled time keeps the creature turning while the game is paused.
                s_yaw += TurnDegreesPerSecond * Time.unscaledDeltaTime;

                float yaw = s_yaw * Mathf.Deg2Rad;
                float pitch = Tilt * Mathf.Deg2Rad;
                // This unit vector is raised Tilt above the horizontal and turned s_yaw about the
                // vertical axis. The camera therefore looks down on the centre from s_distance
                // away.
                Vector3 outward = new Vector3(
                    Mathf.Sin(yaw) * Mathf.Cos(pitch),
                    Mathf.Sin(pitch),
                    Mathf.Cos(yaw) * Mathf.Cos(pitch));

                cam.transform.position = s_center + outward * s_distance;
                cam.transform.LookAt(s_center);
            }

            bool fog = RenderSettings.fog;
            Color ambient = RenderSettings.ambientLight;
            Color sky = RenderSettings.ambientSkyColor;
            Color equator = RenderSettings.ambientEquatorColor;
            Color ground = RenderSettings.ambientGroundColor;

            // Fog and ambient are global settings. The finally block hands the world its own
            // values back even when the render throws.
            try
            {
                RenderSettings.fog = false;
                RenderSettings.ambientLight = s_previewAmbient;
                RenderSettings.ambientSkyColor = s_previewAmbient;
                RenderSettings.ambientEquatorColor = s_previewAmbient;
                RenderSettings.ambientGroundColor = s_previewAmbient * 0.7f;
                cam.Render();
            }
            finally
            {
                RenderSettings.fog = fog;
                RenderSettings.ambientLight = ambient;
                RenderSettings.ambientSkyColor = sky;
                RenderSettings.ambientEquatorColor = equator;
                RenderSettings.ambientGroundColor = ground;
            }

            s_pictureFresh = true;
        }

        internal static void Forget()
        {
            if (s_texture == null && s_root == null)
            {
                return;
            }

            // The creature goes first, before the stage root it hangs under is destroyed.
            DropCreature();
            GiveLayerBack();

            if (s_root != null)
            {
                Object.Destroy(s_root);
            }

            s_root = null;
            s_camera = null;

            if (s_texture != null)
            {
                // Release frees the texture's GPU memory right away, because Destroy takes effect
                // only at the end of the frame.
                s_texture.Release();
                Object.Destroy(s_texture);
            }

            s_texture = null;

            if (s_bake != null)
            {
                Object.Destroy(s_bake);
                s_bake = null;
            }

            s_bakeVertices.Clear();
            s_center = Vector3.zero;
            s_radius = 0f;
            s_distance = 0f;
            s_yaw = 0f;
            s_pictureFresh = true;
        }
    }
}
