using HarmonyLib;

namespace Disguise
{
    /// <summary>
    /// On the server, while a costumed object's data goes out, its health reads
    /// as the prefab's full maximum; <see cref="End"/> puts the real value back.
    /// Both writes are silent, so nothing is marked changed.
    /// </summary>
    internal static class HealthMask
    {
        /// <summary>
        /// The ZDO key is the stable hash of the name "health".
        /// </summary>
        private static readonly int s_healthKey = StringExtensionMethods.GetStableHashCode("health");

        // The components whose m_health gives the prefab's maximum; a Humanoid's
        // maximum grows with the star level.
        private static readonly string[] s_healthOwners = { "WearNTear", "Humanoid" };
        /// <summary>
        /// Maximum health per prefab hash. A prefab found with no positive m_health is cached as 0;
        /// a prefab missing from the scene is not cached.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<int, float> s_maximum
            = new System.Collections.Generic.Dictionary<int, float>();
        private static readonly System.Collections.Generic.HashSet<int> s_creatureCostumes
            = new System.Collections.Generic.HashSet<int>();

        /// <summary>
        /// Only one mask can be active at a time. Every true from BeginOutgoingHealth must be
        /// followed by End.
        /// </summary>
        private static ZDO s_activeZdo;
        private static float s_saved;

        internal static bool BeginOutgoingHealth(ZDO zdo)
        {
            // Refuse while another ZDO is masked, because its saved health would be lost.
            if (s_activeZdo != null || zdo == null || !zdo.IsValid())
                return false;

            if (!DisguiseApplier.HasMarker(zdo))
                return false;

            if (ZNet.instance == null || !ZNet.instance.IsServer())
                return false;

            // A missing key reads as -1. Missing, zero or negative health is never masked.
            float health = zdo.GetFloat(s_healthKey, -1f);
            if (health <= 0f)
                return false;

            // Nothing to mask while the maximum is unknown or already reached.
            float maximum = Maximum(zdo);
            if (maximum <= 0f || health >= maximum)
                return false;

            // Record the ZDO and its health before writing, so End in the catch can put the value
            // back.
            s_activeZdo = zdo;
            s_saved = health;
            try
            {
                GameAccess.SetZdoFloatSilent(zdo, s_healthKey, maximum);
            }
            catch (System.Exception ex)
            {
                End();
                Disguise.LogError($"Health mask (outgoing): {ex}");
                return false;
            }
            // True means the caller owns the mask and must call End.
            return true;
        }

        // Puts the real health back.
        internal static void End()
        {
            ZDO zdo = s_activeZdo;
            float health = s_saved;
            // Clear the state before writing back, so a failed restore still frees the mask for
            // the next Begin.
            s_activeZdo = null;
            s_saved = 0f;

            if (zdo == null)
                return;

            try
            {
                GameAccess.SetZdoFloatSilent(zdo, s_healthKey, health);
            }
            catch (System.Exception ex)
            {
                Disguise.LogError($"Health mask (restore): {ex}");
            }
        }

        /// <summary>
        /// The prefab's maximum health, cached per prefab; for a creature it is
        /// multiplied by the object's star level.
        /// </summary>
        private static float Maximum(ZDO zdo)
        {
            int prefab = zdo.GetPrefab();
            if (!s_maximum.TryGetValue(prefab, out float maximum))
            {
                ZNetScene scene = ZNetScene.instance;
                UnityEngine.GameObject prefabObject = scene != null ? scene.GetPrefab(prefab) : null;
                if (prefabObject == null)
                    return 0f;
                maximum = ReadMaximum(prefabObject, out bool scalesWithLevel);
                s_maximum[prefab] = maximum;
                if (scalesWithLevel)
                    s_creatureCostumes.Add(prefab);
            }
            if (!s_creatureCostumes.Contains(prefab))
                return maximum;

            // The level is read from the ZDO and is at least 1. For example, m_health 100 at level
            // 3 gives 300.
            return maximum * System.Math.Max(1, zdo.GetInt(PrefabResolver.LevelHash, 1));
        }

        /// <summary>
        /// The first positive m_health among the owner components, zero when
        /// the prefab carries none; a Humanoid's scales with the level.
        /// </summary>
        private static float ReadMaximum(UnityEngine.GameObject prefab, out bool scalesWithLevel)
        {
            scalesWithLevel = false;
            foreach (string owner in s_healthOwners)
            {
                // The component is looked up by type name.
                UnityEngine.Component component = prefab.GetComponent(owner);
                if (component == null)
                    continue;
                // GetField with only a name finds public instance or static fields; the field must
                // also be a float.
                System.Reflection.FieldInfo field = component.GetType().GetField("m_health");
                if (field == null || field.FieldType != typeof(float))
                    continue;
                if (field.GetValue(component) is float maximum && maximum > 0f)
                {
                    // Only a Humanoid's maximum scales with the level.
                    scalesWithLevel = owner == "Humanoid";
                    return maximum;
                }
            }
            return 0f;
        }
    }
}
