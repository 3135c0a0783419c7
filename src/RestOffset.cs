/*
 * Computes how far to lift a relayed, physics-driven prefab so its lowest collider clears the
 * ground, and a surface normal to lean it by. On the server send path, BeginSend opens a window.
 * Raise then measures one ZDO, adds the lift to its outgoing position and leaves the normal
 * pending. BeginOutgoingRotation writes a leaned rotation into that same ZDO's rotation field, and
 * EndRotation puts the saved value back, so these calls must come in that order for one ZDO at a
 * time. The local view path (ViewOffset, ViewRotation) reuses the same measurement through a
 * short-lived cache. Per-prefab collider measurements are cached for the process lifetime.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Disguise
{
    // Lowers or raises the relayed copy so its colliders rest on the ground, and leans it onto the
    // local slope when the prefab synchronises its rotation.
    internal static class RestOffset
    {
        /// <summary>
        /// Number of ground samples Fit takes on a ring around the object, one every 45 degrees;
        /// the three sample arrays are sized by it.
        /// </summary>
        private const int RingSamples = 8;
        /// <summary>
        /// Ground found more than this far above the position is ignored by Rest, and leaning is
        /// allowed only when the ground is within this distance either way.
        /// </summary>
        private const float GroundBand = 0.5f;
        /// <summary>
        /// Upper bound on the part of the lift that comes from ground under the footprint standing
        /// above the position.
        /// </summary>
        private const float MaxFootprintRise = 0.5f;
        /// <summary>
        /// Gradient cap for the fitted plane; a gradient of 1 is a 45 degree slope.
        /// </summary>
        private const float MaxSlope = 1f;
        /// <summary>
        /// Objects whose flat-bottomed footprint reaches no farther than this are lifted by
        /// collider depth alone, with no ground sampling.
        /// </summary>
        private const float MinReach = 0.05f;
        /// <summary>
        /// Fixed gap added to every non-zero lift.
        /// </summary>
        private const float Clearance = 0.05f;
        /// <summary>
        /// Cap on the collider-depth part of the lift.
        /// </summary>
        private const float MaxLift = 2.5f;
        /// <summary>
        /// Downward rays start at this height and run the length below, so they cover heights from
        /// 6000 down to -4000.
        /// </summary>
        private const float GroundRayTop = 6000f;
        private const float GroundRayLength = 10000f;
        /// <summary>
        /// Identifiers of the ground source that answered, used only for log text through
        /// SourceName.
        /// </summary>
        private const int RaySource = 0;
        private const int ProbeSource = 1;
        private const int HeightmapSource = 2;
        private const int ZoneSource = 3;
        /// <summary>
        /// Size of the shared hit buffer; DescribeProbe treats a full buffer as possibly cut short.
        /// </summary>
        private const int ProbeCapacity = 48;

        /// <summary>
        /// True only between BeginSend and EndSend on a server; Raise does nothing otherwise, and
        /// TryGround uses the zone source only while it is set.
        /// </summary>
        private static bool s_sending;
        /// <summary>
        /// The ZDO that Raise last measured; BeginOutgoingRotation consumes it and uses the pending
        /// normal only when it is handed this same ZDO.
        /// </summary>
        private static ZDO s_pendingZdo;
        private static Vector3 s_savedRotation;
        /// <summary>
        /// Non-null while a leaned rotation sits in this ZDO; it blocks a second
        /// BeginOutgoingRotation until EndRotation restores s_savedRotation.
        /// </summary>
        private static ZDO s_activeZdo;
        /// <summary>
        /// Cache for the local view: measured prefab, position, expiry time and results.
        /// </summary>
        private static bool s_hasView;
        private static int s_viewHash;
        private static Vector3 s_viewPosition;
        private static float s_viewNext;
        private static float s_viewLift;
        private static string s_lastReport;
        private static float s_nextReport;
        private static float s_nextNoGround;
        private static float s_nextSwapLog;

        private static readonly int s_terrainMask = LayerMask.GetMask(new string[] { "terrain" });
        private static readonly RaycastHit[] s_probeHits = new RaycastHit[ProbeCapacity];
        /// <summary>
        /// Per prefab hash: x is the lowest collider point in prefab space (never above 0), y is
        /// the horizontal reach of the flat-bottomed colliders.
        /// </summary>
        private static readonly Dictionary<int, Vector2> s_footprints = new Dictionary<int, Vector2>();
        /// <summary>
        /// Prefab hashes found not to need a rest offset, so they are not looked up again.
        /// </summary>
        private static readonly HashSet<int> s_leftAlone = new HashSet<int>();
        /// <summary>
        /// Prefabs that do not synchronise rotation; they are lifted but never leaned.
        /// </summary>
        private static readonly HashSet<int> s_upright = new HashSet<int>();
        /// <summary>
        /// Exactly Vector3.up means no lean is pending.
        /// </summary>
        private static Vector3 s_pendingNormal = Vector3.up;
        private static readonly float[] s_sampleX = new float[RingSamples];
        private static readonly float[] s_sampleZ = new float[RingSamples];
        private static readonly float[] s_sampleH = new float[RingSamples];
        private static Vector3 s_viewNormal = Vector3.up;
        /// <summary>
        /// Last logged lean angle; NaN so the first one is always eligible to be logged.
        /// </summary>
        private static float s_writtenDegrees = float.NaN;

        /// <summary>
        /// Clears any measurement left from an earlier send so it cannot be applied to a ZDO in
        /// this one.
        /// </summary>
        internal static void BeginSend()
        {
            s_sending = ZNet.instance != null && ZNet.instance.IsServer();
            s_pendingZdo = null;
            s_pendingNormal = Vector3.up;
        }

        internal static void EndSend()
        {
            s_sending = false;
            s_pendingZdo = null;
            s_pendingNormal = Vector3.up;
        }

        /// <summary>
        /// Adds the rest lift to an outgoing position. The pending state is cleared first, so a ZDO
        /// that is skipped leaves nothing for BeginOutgoingRotation to apply.
        /// </summary>
        internal static void Raise(ZDO zdo, ref Vector3 position)
        {
            s_pendingZdo = null;
            s_pendingNormal = Vector3.up;
            if (!s_sending)
            {
                return;
            }

            try
            {
                int prefabHash = zdo.GetPrefab();
                // The player prefab and the ZDO currently being refreshed for observers keep their
                // position unchanged.
                if (prefabHash == PrefabResolver.PlayerPrefabHash || ObserverRefresh.s_refreshZdo == zdo)
                {
                    return;
                }
                if (!DisguiseApplier.HasMarker(zdo))
                {
                    return;
                }

                // Example: a prefab hanging 0.3 m below its origin, upright, with 0.1 m of
                // footprint rise gives lift 0.3 + 0.1 + 0.05 = 0.45.
                Rest(prefabHash, position, out float lift, out Vector3 normal, out float rise, out float groundDelta,
                    out int source);
                // The normal is recorded even when no lift is applied; lift is positive exactly
                // when the prefab has a cached footprint, since Clearance is then always added.
                s_pendingZdo = zdo;
                s_pendingNormal = normal;
                if (lift > 0f)
                {
                    // groundDelta stays NaN when ground was not sampled, either because the
                    // footprint is too narrow or because no source found ground.
                    if (float.IsNaN(groundDelta))
                    {
                        ReportNoGround(prefabHash, position);
                    }
                    Report(prefabHash, lift, normal, rise, groundDelta, source);
                    position.y += lift;
                }
            }
            catch (Exception error)
            {
                Disguise.LogError($"Ground rest (outgoing position): {error}");
            }
        }

        /// <summary>
        /// Returns true only after writing a leaned rotation into the ZDO, and the caller must then
        /// call EndRotation. It works only when Raise has just measured this same ZDO with a normal
        /// other than straight up.
        /// </summary>
        internal static bool BeginOutgoingRotation(ZDO zdo)
        {
            if (s_activeZdo != null || zdo == null || !zdo.IsValid() || GameAccess.s_zdoRotationField == null)
            {
                return false;
            }

            ZDO pending = s_pendingZdo;
            // A measurement taken for a different ZDO is discarded, with the log limited to once a
            // second.
            if (pending != zdo)
            {
                if (pending != null && DisguiseConfig.ConfigLogs.Value && Time.realtimeSinceStartup >= s_nextSwapLog)
                {
                    s_nextSwapLog = Time.realtimeSinceStartup + 1f;
                    Disguise.LogInfo($"Ground rest: tilt measured for " +
                                     $"{PrefabResolver.PrefabName(pending.GetPrefab())} was dropped: " +
                                     "ZDO.Serialize ran for another ZDO.");
                }
                return false;
            }
            // Consumed here so one measurement is applied at most once.
            s_pendingZdo = null;
            if (s_pendingNormal == Vector3.up)
            {
                return false;
            }
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return false;
            }

            // The synchronised rotation is stored as euler angles.
            Vector3 euler = (Vector3)GameAccess.s_zdoRotationField.GetValue(zdo);
            Quaternion original = Quaternion.Euler(euler);
            // Smallest rotation taking the object's current up axis onto the measured normal;
            // multiplying it on the left applies it in world space.
            Quaternion lean = Quaternion.FromToRotation(original * Vector3.up, s_pendingNormal);
            // Nothing is written when the object already points along the normal, so EndRotation
            // has nothing to restore.
            if (lean == Quaternion.identity)
            {
                return false;
            }

            // The original euler angles are saved before the write so EndRotation can put back the
            // exact stored value.
            s_activeZdo = zdo;
            s_savedRotation = euler;
            GameAccess.s_zdoRotationField.SetValue(zdo, (lean * original).eulerAngles);
            ReportWritten(zdo, Vector3.Angle(original * Vector3.up, s_pendingNormal));
            return true;
        }

        /// <summary>
        /// Clears the active ZDO before restoring, so a failed restore does not block later
        /// rotations. It does nothing when no rotation was written.
        /// </summary>
        internal static void EndRotation()
        {
            ZDO zdo = s_activeZdo;
            Vector3 euler = s_savedRotation;
            s_activeZdo = null;
            if (zdo is null || GameAccess.s_zdoRotationField is null)
            {
                return;
            }

            try
            {
                GameAccess.s_zdoRotationField.SetValue(zdo, euler);
            }
            catch (Exception error)
            {
                Disguise.LogError($"Ground rest (rotation restore): {error}");
            }
        }

        /// <summary>
        /// Lift for the local player's own view of the disguise, as a vertical offset; zero if
        /// measuring throws.
        /// </summary>
        internal static Vector3 ViewOffset(int prefabHash, Vector3 position)
        {
            try
            {
                RefreshView(prefabHash, position);
                return Vector3.up * s_viewLift;
            }
            catch (Exception error)
            {
                Disguise.LogError($"Ground rest (own view): {error}");
                return Vector3.zero;
            }
        }

        /// <summary>
        /// Leans the given rotation onto the cached normal. When the normal is straight up, as for
        /// upright prefabs, the result is the rotation turned so its up axis is world up.
        /// </summary>
        internal static Quaternion ViewRotation(int prefabHash, Vector3 position, Quaternion rotation)
        {
            try
            {
                RefreshView(prefabHash, position);
                return Quaternion.FromToRotation(rotation * Vector3.up, s_viewNormal) * rotation;
            }
            catch (Exception error)
            {
                Disguise.LogError($"Ground rest (own view rotation): {error}");
                return rotation;
            }
        }

        /// <summary>
        /// Re-measures when the prefab changes, after 0.1 s, or after moving 0.2 m (0.04 is that
        /// distance squared). A 0.15 m step within 0.1 s reuses the cached lift and normal.
        /// </summary>
        private static void RefreshView(int prefabHash, Vector3 position)
        {
            if (!s_hasView || prefabHash != s_viewHash ||
                Time.unscaledTime >= s_viewNext || (position - s_viewPosition).sqrMagnitude >= 0.04f)
            {
                s_hasView = true;
                s_viewHash = prefabHash;
                s_viewPosition = position;
                s_viewNext = Time.unscaledTime + 0.1f;
                // Outside a send window this runs with s_sending false, so the zone source is not
                // consulted.
                Rest(prefabHash, position, out s_viewLift, out s_viewNormal, out _, out _, out _);
            }
        }

        /// <summary>
        /// Works out the lift for one prefab at one position: collider measurement, ground height
        /// at the centre, a plane fit around the footprint, then depth plus rise plus clearance. It
        /// returns zero lift and an upright normal for prefabs that need no offset.
        /// </summary>
        private static void Rest(int prefabHash, Vector3 position, out float lift, out Vector3 normal,
            out float rise, out float groundDelta, out int groundSource)
        {
            normal = Vector3.up;
            lift = 0f;
            rise = 0f;
            groundDelta = float.NaN;
            groundSource = RaySource;

            if (!Footprint(prefabHash, out Vector2 footprint))
            {
                return;
            }

            // Defaults to the position's own height, so rise is 0 whenever ground is not used.
            float reference = position.y;
            if (footprint.y > MinReach && TryGround(position, out float height, out groundSource))
            {
                // Positive when the ground is above the given position.
                groundDelta = height - position.y;
                // Ground far above is ignored, while ground any distance below still passes this
                // test; Fit then runs upright when the ground is beyond the band.
                if (groundDelta <= GroundBand)
                {
                    bool leans = Mathf.Abs(groundDelta) <= GroundBand && !s_upright.Contains(prefabHash);
                    reference = Fit(position, footprint.y, height, !leans, out normal);
                }
            }

            // How far the highest ground under the footprint stands above the position, held to
            // 0..0.5. Example: Fit returning position.y + 0.8 gives a rise of 0.5.
            rise = Mathf.Clamp(reference - position.y, 0f, MaxFootprintRise);
            // Collider depth shortened by the cosine of the tilt, which is normal.y. Example:
            // hanging 0.4 m below at 30 degrees of lean gives 0.4 × 0.866 = 0.346.
            float depth = Mathf.Max(0f, -footprint.x * normal.y);
            lift = (depth > MaxLift ? MaxLift : depth) + rise + Clearance;
        }

        /// <summary>
        /// Tries four sources in a fixed order, the terrain-layer ray, the heightmap-collider
        /// probe, the heightmap lookup and the zone probe, and the first that succeeds wins. On
        /// failure the height is 0 and the source is reported as the ray.
        /// </summary>
        private static bool TryGround(Vector3 position, out float height, out int source)
        {
            GroundProbe.Touch(position);
            if (TryLayerRay(position, out height))
            {
                source = RaySource;
                return true;
            }
            if (TryProbe(position, out height))
            {
                source = ProbeSource;
                return true;
            }
            if (GameAccess.TryGetTerrainHeight(position, out height))
            {
                source = HeightmapSource;
                return true;
            }
            if (s_sending && GroundProbe.TryGetHeight(position, out height))
            {
                source = ZoneSource;
                return true;
            }

            source = RaySource;
            height = 0f;
            return false;
        }

        /// <summary>
        /// Height of the first terrain-layer hit straight below the point.
        /// </summary>
        private static bool TryLayerRay(Vector3 position, out float height)
        {
            Vector3 origin = position;
            origin.y = GroundRayTop;
            if (Physics.Raycast(origin, Vector3.down, out RaycastHit hit, GroundRayLength, s_terrainMask))
            {
                height = hit.point.y;
                return true;
            }

            height = 0f;
            return false;
        }

        // The nearest collider below the point that carries a heightmap component.
        private static bool TryProbe(Vector3 position, out float height)
        {
            height = 0f;
            Type heightmapType = GameAccess.s_heightmapType;
            if (heightmapType == null)
            {
                return false;
            }

            Vector3 origin = position;
            origin.y = GroundRayTop;
            int count = Physics.RaycastNonAlloc(origin, Vector3.down, s_probeHits, GroundRayLength,
                Physics.AllLayers, QueryTriggerInteraction.Ignore);
            bool found = false;
            float nearest = float.MaxValue;
            for (int i = 0; i < count; i++)
            {
                if (s_probeHits[i].distance >= nearest)
                {
                    continue;
                }
                Collider collider = s_probeHits[i].collider;
                if (collider == null || collider.GetComponent(heightmapType) == null)
                {
                    continue;
                }
                nearest = s_probeHits[i].distance;
                height = s_probeHits[i].point.y;
                found = true;
            }

            return found;
        }

        /// <summary>
        /// Logs why no ground was found, at most once every 30 s and only with logs enabled. A
        /// heightmap count of -1 means Heightmap.GetHeight was not resolved.
        /// </summary>
        private static void ReportNoGround(int prefabHash, Vector3 position)
        {
            if (!DisguiseConfig.ConfigLogs.Value || Time.realtimeSinceStartup < s_nextNoGround)
            {
                return;
            }
            s_nextNoGround = Time.realtimeSinceStartup + 30f;
            int layer = LayerMask.NameToLayer("terrain");
            int heightmaps = GameAccess.s_heightmapGetHeight == null ? -1 : GameAccess.CountHeightmaps();
            Disguise.LogInfo($"Ground rest: no ground under {PrefabResolver.PrefabName(prefabHash)} at " +
                             $"({position.x:F1}, {position.y:F1}, {position.z:F1}) | terrain mask {s_terrainMask} " +
                             $"(layer {layer}) | {DescribeProbe(position)} | heightmaps {heightmaps}, Heightmap.GetHeight " +
                             (GameAccess.s_heightmapGetHeight == null ? "not resolved" : "resolved") +
                             " | zone probe " + GroundProbe.LastFailure());
        }

        /// <summary>
        /// Names the nearest collider straight below, overwriting the shared hit buffer. When the
        /// buffer is full the result may be cut short, so no nearest hit is named.
        /// </summary>
        private static string DescribeProbe(Vector3 position)
        {
            Vector3 origin = position;
            origin.y = GroundRayTop;
            int count = Physics.RaycastNonAlloc(origin, Vector3.down, s_probeHits, GroundRayLength,
                Physics.AllLayers, QueryTriggerInteraction.Ignore);
            if (count == 0)
            {
                return "ray meets nothing in 10000 m";
            }
            if (count >= s_probeHits.Length)
            {
                return $"ray meets {count}+ colliders (buffer full)";
            }

            int named = 0;
            float nearest = float.MaxValue;
            for (int i = 0; i < count; i++)
            {
                if (s_probeHits[i].distance < nearest)
                {
                    nearest = s_probeHits[i].distance;
                    named = i;
                }
            }
            Collider collider = s_probeHits[named].collider;
            return collider == null
                ? "ray meets an unnamed collider"
                : $"ray meets \"{collider.name}\" [{LayerMask.LayerToName(collider.gameObject.layer)}] at " +
                  $"{s_probeHits[named].point.y:F1} m";
        }

        /// <summary>
        /// Fits a plane through the centre, from ground heights sampled on a ring of radius reach.
        /// It returns the highest sample height once the plane is taken out, seen at the centre.
        /// When upright, no plane is taken out and the result is just the highest sample.
        /// </summary>
        private static float Fit(Vector3 position, float reach, float height, bool upright, out Vector3 normal)
        {
            normal = Vector3.up;

            float sumXX = 0f;
            float sumZZ = 0f;
            float sumXD = 0f;
            float sumZD = 0f;
            for (int i = 0; i < RingSamples; i++)
            {
                // Sample i sits at i × 45 degrees around the centre.
                float angle = i * Mathf.PI * 2f / RingSamples;
                float offsetX = Mathf.Cos(angle) * reach;
                float offsetZ = Mathf.Sin(angle) * reach;
                Vector3 sample = position;
                sample.x += offsetX;
                sample.z += offsetZ;
                // A sample with no ground takes the centre height, so it adds nothing to the slope
                // sums.
                float terrain = TryGround(sample, out float h, out _) ? h : height;
                s_sampleX[i] = offsetX;
                s_sampleZ[i] = offsetZ;
                s_sampleH[i] = terrain;
                sumXX += offsetX * offsetX;
                sumZZ += offsetZ * offsetZ;
                // Least-squares gradient of each axis. The symmetric ring makes the cross terms
                // cancel, so the two axes are fitted on their own. Example: ground rising 0.2 per
                // metre along x with reach 1 gives sumXX 4 and sumXD 0.8, so slopeX is 0.2.
                sumXD += offsetX * (terrain - height);
                sumZD += offsetZ * (terrain - height);
            }

            float slopeX = 0f;
            float slopeZ = 0f;
            if (!upright)
            {
                slopeX = sumXX > 0f ? sumXD / sumXX : 0f;
                slopeZ = sumZZ > 0f ? sumZD / sumZZ : 0f;
                float slope = Mathf.Sqrt(slopeX * slopeX + slopeZ * slopeZ);
                if (slope > 0.0001f)
                {
                    // Scales the gradient down to length 1, keeping its direction; a gradient of 2
                    // is halved.
                    if (slope > MaxSlope)
                    {
                        slopeX *= MaxSlope / slope;
                        slopeZ *= MaxSlope / slope;
                    }
                    // The upward normal of the plane y = slopeX·x + slopeZ·z.
                    normal = new Vector3(-slopeX, 1f, -slopeZ).normalized;
                }
                else
                {
                    slopeX = 0f;
                    slopeZ = 0f;
                }
            }

            float highest = height;
            for (int i = 0; i < RingSamples; i++)
            {
                // Sample height minus the fitted plane at that offset. On a perfectly even slope
                // every value equals the centre height, so the rise is 0.
                float h = s_sampleH[i] - (s_sampleX[i] * slopeX + s_sampleZ[i] * slopeZ);
                if (h > highest)
                {
                    highest = h;
                }
            }
            return highest;
        }

        // ---- footprint ------------------------------------------------------------------

        private static bool Footprint(int prefabHash, out Vector2 footprint)
        {
            if (s_footprints.TryGetValue(prefabHash, out footprint))
            {
                return true;
            }
            if (s_leftAlone.Contains(prefabHash))
            {
                return false;
            }

            ZNetScene scene = ZNetScene.instance;
            GameObject prefab = scene != null ? scene.GetPrefab(prefabHash) : null;
            if (prefab == null || !FightsTheGround(prefab))
            {
                s_leftAlone.Add(prefabHash);
                return false;
            }

            // Prefabs that do not synchronise rotation are kept upright, since a leaned rotation
            // would not reach observers.
            bool upright = !SyncsRotation(prefab);
            if (upright)
            {
                s_upright.Add(prefabHash);
            }
            footprint = Measure(prefab, out float meshLowest);
            s_footprints[prefabHash] = footprint;

            string name = PrefabResolver.PrefabName(prefabHash);
            // Logged once per prefab, because the result is cached above.
            Disguise.LogInfo($"Ground rest: {name} hangs {-footprint.x:F3} m below its colliders, " +
                $"{-meshLowest:F3} m below its meshes, flat bottom {footprint.y:F2} m wide, " +
                (upright ? "kept upright." : "laid on the ground."));
            if (-footprint.x > MaxLift)
            {
                Disguise.LogWarning($"Ground rest: {name} hangs more than {MaxLift:F1} m below its colliders - " +
                                    $"the lift is capped at {MaxLift:F1} m, so it may still dig in.");
            }
            return true;
        }

        /// <summary>
        /// Reads the public m_syncRotation field by reflection; a missing component, a missing
        /// field or a non-bool field all count as not synchronising.
        /// </summary>
        private static bool SyncsRotation(GameObject prefab)
        {
            Component sync = prefab.GetComponent("ZSyncTransform");
            if (sync == null)
            {
                return false;
            }
            FieldInfo declared = sync.GetType().GetField("m_syncRotation");
            if (declared == null || declared.FieldType != typeof(bool))
            {
                return false;
            }

            return declared.GetValue(sync) is bool syncRotation && syncRotation;
        }

        /// <summary>
        /// Only objects with a ZSyncTransform, a non-kinematic Rigidbody and no Character component
        /// are adjusted.
        /// </summary>
        private static bool FightsTheGround(GameObject prefab)
        {
            if (prefab.GetComponent("ZSyncTransform") == null)
            {
                return false;
            }
            Rigidbody body = prefab.GetComponent<Rigidbody>();
            return body != null && !body.isKinematic && prefab.GetComponent<Character>() == null;
        }

        // The lowest point of the enabled colliders in the prefab's own space, the footprint
        // radius of the flat-bottomed ones, and the lowest point of any mesh.
        private static Vector2 Measure(GameObject prefab, out float meshLowest)
        {
            // Starting at 0 means the result never lies above the prefab origin. Reach stays 0
            // when there is no box or mesh collider, and Rest then skips ground sampling.
            float lowest = 0f;
            meshLowest = 0f;
            float reach = 0f;

            Matrix4x4 toLocal = prefab.transform.worldToLocalMatrix;
            Transform[] transforms = prefab.GetComponentsInChildren<Transform>(true);
            for (int t = 0; t < transforms.Length; t++)
            {
                Transform transform = transforms[t];
                // Transforms that CreaturePreview.SwitchedOn rejects add neither colliders nor
                // meshes.
                if (!CreaturePreview.SwitchedOn(transform))
                {
                    continue;
                }
                // Maps this child's local space into the prefab root's space, so all bottoms and
                // reaches share one frame.
                Matrix4x4 toThisSpace = toLocal * transform.localToWorldMatrix;

                Collider[] colliders = transform.GetComponents<Collider>();
                for (int i = 0; i < colliders.Length; i++)
                {
                    if (!colliders[i].enabled || !TryShape(colliders[i], out Vector3 centre, out Vector3 half, out bool flat))
                    {
                        continue;
                    }

                    float bottom = Lowest(toThisSpace, centre, half);
                    if (bottom < lowest)
                    {
                        lowest = bottom;
                    }

                    if (flat)
                    {
                        float flatReach = Reach(toThisSpace, centre, half);
                        if (flatReach > reach)
                        {
                            reach = flatReach;
                        }
                    }
                }

                MeshFilter[] meshes = transform.GetComponents<MeshFilter>();
                for (int i = 0; i < meshes.Length; i++)
                {
                    Mesh mesh = meshes[i].sharedMesh;
                    if (mesh == null)
                    {
                        continue;
                    }
                    // Mesh bounds are in the mesh's own space, so they go through the same matrix
                    // as collider shapes.
                    float bottom = Lowest(toThisSpace, mesh.bounds.center, mesh.bounds.extents);
                    if (bottom < meshLowest)
                    {
                        meshLowest = bottom;
                    }
                }
            }

            return new Vector2(lowest, reach);
        }

        /// <summary>
        /// Gives each collider's bounding box in its local space and says whether its bottom is
        /// flat. Box and mesh colliders count as flat, spheres and capsules do not, and any other
        /// collider type or a mesh collider without a mesh is skipped.
        /// </summary>
        private static bool TryShape(Collider collider, out Vector3 centre, out Vector3 half, out bool flatBottom)
        {
            switch (collider)
            {
                case BoxCollider box:
                    centre = box.center;
                    half = box.size * 0.5f;
                    flatBottom = true;
                    return true;
                case MeshCollider mesh when mesh.sharedMesh != null:
                    Bounds bounds = mesh.sharedMesh.bounds;
                    centre = bounds.center;
                    half = bounds.extents;
                    flatBottom = true;
                    return true;
                case SphereCollider sphere:
                    centre = sphere.center;
                    half = Vector3.one * sphere.radius;
                    flatBottom = false;
                    return true;
                case CapsuleCollider capsule:
                    float radius = capsule.radius;
                    // Half length along the capsule axis, at least the radius; height 2 with
                    // radius 0.5 gives 1. Direction 0, 1 and 2 are the x, y and z axes.
                    float along = Mathf.Max(capsule.height * 0.5f, radius);
                    centre = capsule.center;
                    half = new Vector3(radius, radius, radius);
                    if (capsule.direction == 0)
                    {
                        half.x = along;
                    }
                    else if (capsule.direction == 1)
                    {
                        half.y = along;
                    }
                    else
                    {
                        half.z = along;
                    }

                    flatBottom = false;
                    return true;
                default:
                    centre = default;
                    half = default;
                    flatBottom = false;
                    return false;
            }
        }

        // The lowest of the eight corners is the exact lowest point of a transformed box,
        // whatever the rotation.
        private static float Lowest(Matrix4x4 local, Vector3 centre, Vector3 half)
        {
            // The corners are transformed as points; MultiplyPoint3x4 ignores any projective row.
            float lowest = float.MaxValue;
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = local.MultiplyPoint3x4(Corner(centre, half, i));
                if (corner.y < lowest)
                {
                    lowest = corner.y;
                }
            }

            return lowest;
        }

        // The greatest horizontal distance of a corner from the prefab's origin.
        private static float Reach(Matrix4x4 local, Vector3 centre, Vector3 half)
        {
            // Measured in the x-z plane of prefab space, so height does not count.
            float reach = 0f;
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = local.MultiplyPoint3x4(Corner(centre, half, i));
                float outward = Mathf.Sqrt(corner.x * corner.x + corner.z * corner.z);
                if (outward > reach)
                {
                    reach = outward;
                }
            }

            return reach;
        }

        /// <summary>
        /// Bits 0, 1 and 2 of the index pick the sign on x, y and z; index 5 (binary 101) is +x,
        /// -y, +z, and indices 0 to 7 cover all eight corners.
        /// </summary>
        private static Vector3 Corner(Vector3 centre, Vector3 half, int index)
        {
            return new Vector3(
                centre.x + ((index & 1) == 0 ? -half.x : half.x),
                centre.y + ((index & 2) == 0 ? -half.y : half.y),
                centre.z + ((index & 4) == 0 ? -half.z : half.z));
        }

        // ---- diagnostics ----------------------------------------------------------------

        private static void Report(int prefabHash, float lift, Vector3 normal, float rise, float groundDelta, int source)
        {
            if (!DisguiseConfig.ConfigLogs.Value)
            {
                return;
            }

            if (Time.realtimeSinceStartup < s_nextReport)
            {
                return;
            }
            s_nextReport = Time.realtimeSinceStartup + 2f;

            string name = PrefabResolver.PrefabName(prefabHash);
            float tilt = Vector3.Angle(Vector3.up, normal);
            // Adds an explicit plus sign so a positive delta reads as ground above the feet.
            string measured = groundDelta < 0f ? $"{groundDelta:F2} m" : $"+{groundDelta:F2} m";
            string read = float.IsNaN(groundDelta)
                ? "no terrain read"
                : $"ground {measured} vs feet ({SourceName(source)})";
            string line =
                $"Ground rest: {name} is relayed {lift:F3} m above its player, laid {tilt:F1} degrees off upright | " +
                $"{read}, rise {rise:F2} m";
            if (line == s_lastReport)
            {
                return; // log each distinct summary once
            }
            s_lastReport = line;
            Disguise.LogInfo(line);
        }

        /// <summary>
        /// Any unknown identifier is named as the ray.
        /// </summary>
        private static string SourceName(int source)
        {
            return source == ProbeSource
                ? "probe"
                : source == HeightmapSource ? "heightmap" : source == ZoneSource ? "zone" : "ray";
        }

        /// <summary>
        /// Shares its one-second limit with the dropped-tilt log in BeginOutgoingRotation, and
        /// skips angles within 0.05 degrees of the last one logged.
        /// </summary>
        private static void ReportWritten(ZDO zdo, float degrees)
        {
            if (!DisguiseConfig.ConfigLogs.Value || Time.realtimeSinceStartup < s_nextSwapLog)
            {
                return;
            }
            if (!float.IsNaN(s_writtenDegrees) && Mathf.Abs(degrees - s_writtenDegrees) < 0.05f)
            {
                return;
            }
            s_writtenDegrees = degrees;

            s_nextSwapLog = Time.realtimeSinceStartup + 1f;
            Disguise.LogInfo($"Ground rest: {PrefabResolver.PrefabName(zdo.GetPrefab())} rotation written into " +
                             $"the packet: {degrees:F1} degrees off upright.");
        }
    }
}
