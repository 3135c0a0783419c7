using System.Collections.Generic;
using Jotunn.Configs;
using UnityEngine;

namespace Disguise
{
    /// <summary>
    /// Reads the height of the terrain under a position by building the zone's own terrain
    /// object where none is loaded, and asking its heightmap.
    /// </summary>
    internal static class GroundProbe
    {
        /// <summary>A zone nothing asked for in longer than this gives up its clone.</summary>
        private const float ProbeSeconds = 10f;

        /// <summary>A maintenance trim runs at most this often, whatever the game's update rate.</summary>
        private const float TrimSeconds = 5f;

        /// <summary>A terrain build gets at most this long; past it the sample says it failed.</summary>
        private const float BuildWaitSeconds = 0.1f;

        /// <summary>When the next trim may run.</summary>
        private static float s_nextTrim;

        /// <summary>When the terrain build may have another turn.</summary>
        private static float s_waitUntil;

        /// <summary>True once the first zone build has been logged.</summary>
        private static bool s_announced;

        /// <summary>Why the last sample found nothing.</summary>
        private static string s_lastFailure;

        /// <summary>
        /// Refreshes the last-touched time of the zone under `position`, dropping its entry when
        /// the clone is gone, and runs the sweep.
        /// </summary>
        internal static void Touch(Vector3 position)
        {
            Vector2Int zone = Zone(position);
            // Touch only refreshes a zone that is already built and never builds one.
            if (s_zones.TryGetValue(zone, out (GameObject clone, Component heightmap, float touched) entry))
            {
                // A clone destroyed elsewhere reads as null under Unity's ==, so its entry is
                // dropped rather than kept alive.
                if (entry.clone == null || entry.heightmap == null)
                {
                    s_zones.Remove(zone);
                }
                else
                {
                    // realtimeSinceStartup keeps running while the game is paused or time-scaled,
                    // so ages are real seconds.
                    s_zones[zone] = (entry.clone, entry.heightmap, UnityEngine.Time.realtimeSinceStartup);
                }
            }

            Sweep();
        }

        /// <summary>
        /// The terrain height under `position`, building the zone's clone when there is none.
        /// </summary>
        internal static bool TryGetHeight(Vector3 position, out float height)
        {
            height = 0f;

            Vector2Int zone = Zone(position);
            (GameObject clone, Component heightmap, float touched) entry;
            if (!s_zones.TryGetValue(zone, out entry) || entry.clone == null || entry.heightmap == null)
            {
                // The dead or missing entry is cleared before the rebuild. Remove is a no-op when
                // the key is absent.
                s_zones.Remove(zone);
                if (!TryBuild(zone, out entry))
                {
                    return false;
                }
            }

            // A failed read keeps the built zone, so the next call tries the read again without
            // rebuilding.
            if (!GameAccess.TryGetHeightmapHeight(entry.heightmap, position, out height))
            {
                s_lastFailure = "height read failed";
                return false;
            }

            s_lastFailure = null;
            return true;
        }

        /// <summary>Why the last sample found nothing, or "not asked".</summary>
        internal static string LastFailure()
        {
            return s_lastFailure ?? "not asked";
        }

        /// <summary>Instantiates the zone prefab at the zone's position once its terrain is ready, and records it.</summary>
        private static bool TryBuild(Vector2Int zone, out (GameObject clone, Component heightmap, float touched) built)
        {
            built = default;

            if (!GameAccess.HasZoneTerrainAccess())
            {
                s_lastFailure = "reflection unresolved";
                return false;
            }

            GameObject prefab = GameAccess.GetZonePrefab();
            if (prefab == null)
            {
                s_lastFailure = "zone prefab unresolved";
                return false;
            }

            Vector3 zonePosition = ZonePosition(zone);
            Component prefabHeightmap = GameAccess.GetHeightmap(prefab);
            if (prefabHeightmap == null)
            {
                s_lastFailure = "zone has no heightmap";
                return false;
            }

            // The zone prefab is instantiated only once its terrain is ready. A wait that fails
            // builds nothing.
            if (!WaitForTerrain(zonePosition, prefabHeightmap))
            {
                return false;
            }

            GameObject clone = UnityEngine.Object.Instantiate(prefab, zonePosition, Quaternion.identity);
            Component heightmap = GameAccess.GetHeightmap(clone);
            if (heightmap == null)
            {
                // The clone is destroyed, so no heightmap-less object is left standing or
                // recorded.
                UnityEngine.Object.Destroy(clone);
                s_lastFailure = "zone has no heightmap";
                return false;
            }

            built = (clone, heightmap, UnityEngine.Time.realtimeSinceStartup);
            s_zones[zone] = built;

            if (!s_announced)
            {
                s_announced = true;
                Disguise.LogInfo(
                    "Ground rest: no terrain instance stands where the costume is read, "
                    + $"so the zone at ({zonePosition.x:F0}, {zonePosition.z:F0}) is built to read it.");
            }

            return true;
        }

        /// <summary>
        /// Waits up to BuildWaitSeconds for the zone's terrain to be ready; a caller arriving while
        /// another one's wait is still running gets no wait of its own.
        /// </summary>
        private static bool WaitForTerrain(Vector3 zonePosition, Component prefabMap)
        {
            float now = UnityEngine.Time.realtimeSinceStartup;
            // Only one wait runs per window. A call at t=5.00 owns the window until 5.10, while a
            // call at 5.03 gets a single readiness check and fails unless the terrain is already
            // ready.
            bool owned = now >= s_waitUntil;
            if (owned)
            {
                s_waitUntil = now + BuildWaitSeconds;
            }

            float deadline = owned ? s_waitUntil : now;
            while (true)
            {
                bool? ready = GameAccess.IsZoneTerrainReady(zonePosition, prefabMap);
                if (!ready.HasValue)
                {
                    s_lastFailure = "reflection unresolved";
                    return false;
                }

                if (ready.Value)
                {
                    return true;
                }

                if (UnityEngine.Time.realtimeSinceStartup >= deadline)
                {
                    s_lastFailure = owned ? "terrain build timed out" : "another zone is building";
                    return false;
                }

                // This blocks the calling thread, in 1 ms steps, for at most BuildWaitSeconds.
                System.Threading.Thread.Sleep(1);
            }
        }

        /// <summary>
        /// Removes every clone whose zone nothing has touched for ProbeSeconds.
        /// </summary>
        private static void Sweep()
        {
            float now = UnityEngine.Time.realtimeSinceStartup;
            if (now < s_nextTrim)
            {
                return;
            }

            // Trims are spaced TrimSeconds apart, so a zone can live up to ProbeSeconds plus
            // TrimSeconds (about 15 s) after its last touch.
            s_nextTrim = now + TrimSeconds;
            // Keys are collected first, because removing from a Dictionary while enumerating it
            // throws.
            s_stale.Clear();
            foreach (KeyValuePair<Vector2Int, (GameObject clone, Component heightmap, float touched)> entry in s_zones)
            {
                if (now - entry.Value.touched > ProbeSeconds)
                {
                    s_stale.Add(entry.Key);
                }
            }

            for (int i = 0; i < s_stale.Count; i++)
            {
                if (s_zones.TryGetValue(s_stale[i], out (GameObject clone, Component heightmap, float touched) entry))
                {
                    s_zones.Remove(s_stale[i]);
                    if (entry.clone != null)
                    {
                        UnityEngine.Object.Destroy(entry.clone);
                    }
                }
            }

            s_stale.Clear();
        }

        /// <summary>
        /// Destroys every clone and empties the table.
        /// </summary>
        internal static void Cleanup()
        {
            foreach (KeyValuePair<Vector2Int, (GameObject clone, Component heightmap, float touched)> entry in s_zones)
            {
                if (entry.Value.clone != null)
                {
                    UnityEngine.Object.Destroy(entry.Value.clone);
                }
            }

            // Destroy is deferred to the end of the frame, but the table is emptied at once.
            s_zones.Clear();
        }

        /// <summary>The zone a position stands in: 64 m zones centred on multiples of 64.</summary>
        private static Vector2Int Zone(Vector3 position)
        {
            // The + 32 centres zone 0 on the origin. For example, x = 31.9 gives floor(63.9 / 64)
            // = 0, x = 32 gives 1, and x = -32.1 gives floor(-0.1 / 64) = -1.
            return new Vector2Int(
                Mathf.FloorToInt((float)((position.x + 32d)
                    / 64d)),
                Mathf.FloorToInt((float)((position.z + 32d)
                    / 64d)));
        }

        /// <summary>Where a zone's clone stands, at height 0.</summary>
        private static Vector3 ZonePosition(Vector2Int zone)
        {
            // For example, zone (1, -2) stands at (64, 0, -128).
            return new Vector3(zone.x * 64f, 0f, zone.y * 64f);
        }

        /// <summary>Clone and heightmap and the UnityEngine.Time of the last touch, per zone.</summary>
        private static readonly Dictionary<Vector2Int, (GameObject clone, Component heightmap, float touched)>
            s_zones = new Dictionary<Vector2Int, (GameObject clone, Component heightmap, float touched)>();

        /// <summary>Scratch list the sweep collects its expired keys into before it deletes them.</summary>
        private static readonly List<Vector2Int> s_stale = new List<Vector2Int>();
    }
}
