using System;
using System.Collections.Generic;
using UnityEngine;

namespace Disguise
{
    /// <summary>
    /// Builds the local-only disguise used by own view: a copy of real Valheim prefab visuals.
    /// </summary>
    internal static class GhostFactory
    {
        /// <summary>
        /// Instantiates the prefab and strips every component that is not a transform or a visual.
        /// The clone is returned inactive; a copy that still holds a live component is discarded.
        /// </summary>
        /// <param name="prefabHash">Unity hash of the source prefab.</param>
        /// <param name="keepEquipment">Keep the visual item equipment.</param>
        internal static GameObject BuildInert(int prefabHash, bool keepEquipment, int gearSeed)
        {
            // Prefab has already logged a warning when the hash is unknown, so a null here stays
            // silent.
            GameObject prefab = Prefab(prefabHash);
            if (prefab == null)
            {
                return null;
            }

            GameObject clone = null;
            try
            {
                // Instantiating an active prefab would wake every component of the copy; a disabled
                // prefab yields a dormant tree the strip loop below can empty. The state is always
                // restored: the prefab belongs to the ZNetScene for the whole session and must stay
                // active, and an exception must not strand it switched off.
                bool wasActive = prefab.activeSelf;
                try
                {
                    if (wasActive)
                    {
                        prefab.SetActive(false);
                    }

                    clone = UnityEngine.Object.Instantiate(prefab);
                }
                finally
                {
                    if (wasActive)
                    {
                        prefab.SetActive(true);
                    }
                }

                clone.name = prefab.name + " (Disguise copy)";

                Strip(clone, keepEquipment);
                // The kind is read from the prefab, because the clone has already lost the
                // components the strip removed.
                if (HideSparkle(prefab))
                {
                    HideSparkles(clone);
                }

                // Destroy only takes effect at the end of the frame, but the rejected clone is
                // never activated, so none of its survivors wake.
                if (!IsInert(clone, keepEquipment))
                {
                    UnityEngine.Object.Destroy(clone);
                    return null;
                }

                // The kept equipment gets a placeholder net view, then is dressed from the prefab.
                if (keepEquipment)
                {
                    // The net view is added only after IsInert, which would reject it because it
                    // is not a visual component.
                    clone.AddComponent<GhostNetView>();
                    GearSkin.Dress(clone, prefab, gearSeed);
                }

                return clone;
            }
            catch (Exception ex)
            {
                Disguise.LogError($"Cannot build an inert copy of {prefab.name}: {ex}");
                // Instantiate may have thrown before the clone existed.
                if (clone != null)
                {
                    UnityEngine.Object.Destroy(clone);
                }

                return null;
            }
        }

        /// <summary>Builds the inert copy, places and activates it, binds its animator and applies the level skin.</summary>
        internal static GameObject Create(int prefabHash, Vector3 position, Quaternion rotation, int gearSeed)
        {
            GameObject prefab = Prefab(prefabHash);
            if (prefab == null)
            {
                return null;
            }

            // Captured from the prefab, because the strip removes the clone's own ZSyncAnimation.
            ZSyncAnimation multiplayerAnimation = prefab.GetComponent<ZSyncAnimation>()
                ?? prefab.GetComponentInChildren<ZSyncAnimation>(true);
            GhostAnimation.Capture(multiplayerAnimation);

            GameObject clone = BuildInert(prefabHash, true, gearSeed);
            if (clone == null)
            {
                return null;
            }

            try
            {
                // Placed before activation, so the copy wakes where it belongs and never appears
                // at the prefab's position.
                clone.transform.SetPositionAndRotation(position, rotation);
                clone.SetActive(true);

                // The animator the strip kept drives the copy's motion.
                Animator source = clone.GetComponentInChildren<Animator>(true);
                GhostAnimation.Bind(source);

                LevelSkin.Apply(clone, prefab, DisguiseConfig.ConfigCreatureLevel.Value);
                return clone;
            }
            catch (Exception ex)
            {
                Disguise.LogError($"Own view: cannot build the clone of {clone.name}: {ex}");
                UnityEngine.Object.Destroy(clone);
                return null;
            }
        }

        /// <summary>
        /// Unity refuses to destroy a component that another one still requires. A later pass can
        /// remove what an earlier pass could not, and ten passes bound the loop.
        /// </summary>
        private const int MaxStripPasses = 10;

        /// <summary>The prefab registered under the hash, or null with a warning.</summary>
        internal static GameObject Prefab(int prefabHash)
        {
            ZNetScene scene = ZNetScene.instance;
            GameObject prefab = scene != null ? scene.GetPrefab(prefabHash) : null;
            if (prefab == null)
            {
                Disguise.LogWarning($"Prefab not found ({PrefabResolver.PrefabName(prefabHash)}).");
            }

            return prefab;
        }

        /// <summary>True when a clone of the prefab must have its item sparkle hidden - an item only.</summary>
        internal static bool HideSparkle(GameObject prefab)
        {
            return prefab != null
                && DisguiseConfig.ConfigHideItemSparkle.Value
                && PrefabCatalog.KindOf(prefab) == PrefabKind.Item;
        }

        /// <summary>The same test, by prefab hash.</summary>
        internal static bool HideSparkle(int prefabHash)
        {
            ZNetScene scene = ZNetScene.instance;
            return HideSparkle(scene != null ? scene.GetPrefab(prefabHash) : null);
        }

        internal static bool HideSparkle(string prefabName)
        {
            ZNetScene scene = ZNetScene.instance;
            return HideSparkle(scene != null ? scene.GetPrefab(prefabName) : null);
        }

        /// <summary>
        /// Switches every particle renderer of the clone off.
        /// </summary>
        private static void HideSparkles(GameObject clone)
        {
            // The shared scratch list is emptied before use and after, so it never keeps
            // references to a clone.
            s_sparkles.Clear();
            clone.GetComponentsInChildren(true, s_sparkles);
            foreach (ParticleSystemRenderer sparkle in s_sparkles)
            {
                if (sparkle != null)
                {
                    sparkle.enabled = false;
                }
            }

            s_sparkles.Clear();
        }

        /// <summary>
        /// Destroys every component that is neither a transform nor a visual, last first, and
        /// repeats while a pass still removed something, up to MaxStripPasses.
        /// </summary>
        private static void Strip(GameObject clone, bool keepEquipment)
        {
            for (int pass = 0; pass < MaxStripPasses; pass++)
            {
                Component[] found = clone.GetComponentsInChildren<Component>(true);
                bool removed = false;

                // Walking last first removes dependants, which usually come after the components
                // they need, before those components.
                for (int i = found.Length - 1; i >= 0; i--)
                {
                    Component component = found[i];
                    if (component == null || component is Transform || IsVisual(component, keepEquipment))
                    {
                        continue;
                    }

                    UnityEngine.Object.DestroyImmediate(component);
                    // Unity's overloaded == reports a destroyed component as null, so a refused
                    // destruction does not count as progress.
                    removed |= component == null;
                }

                if (!removed)
                {
                    break;
                }
            }
        }

        /// <summary>True when only transforms and visual components survived the strip.</summary>
        private static bool IsInert(GameObject clone, bool keepEquipment)
        {
            foreach (Component component in clone.GetComponentsInChildren<Component>(true))
            {
                if (component == null || component is Transform || IsVisual(component, keepEquipment))
                {
                    continue;
                }

                Disguise.LogError($"Inert copy: {component.GetType().Name} survived the strip of {clone.name}"
                    + " - discarding it instead of activating a half-alive copy.");
                return false;
            }

            return true;
        }

        /// <summary>The model, its LODs, particles, lights, level effects and, only when asked, its equipment - and nothing else.</summary>
        private static bool IsVisual(Component component, bool keepEquipment)
        {
            return component is Animator
                || component is LODGroup
                || component is Renderer
                || component is ParticleSystem
                || component is MeshFilter
                || component is Light
                || component.GetType().Name == "LevelEffects"
                || (keepEquipment && component.GetType().Name == "VisEquipment");
        }

        /// <summary>
        /// Scratch list HideSparkles collects the particle renderers into.
        /// </summary>
        private static readonly List<ParticleSystemRenderer> s_sparkles = new List<ParticleSystemRenderer>();
    }
}
