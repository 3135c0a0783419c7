/*
 * Copies a synced creature's animation state from its ZDO onto a local copy's Animator. Capture
 * stores the Animator hashes of the bool, float and int parameters the source ZSyncAnimation
 * syncs; Bind, which must follow it, stores the copy's Animator and reads its current values as
 * defaults. Apply then sets each parameter from the ZDO, falling back to those defaults, and sets
 * the animation speed. All state is static, so one copy is driven at a time, and Reset clears it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Disguise
{
    /// <summary>
    /// The copy's animation params driven from the original's synced animation ZDO values.
    /// </summary>
    internal static class GhostAnimation
    {
        private static int[] s_boolHashes = Array.Empty<int>();
        private static int[] s_floatHashes = Array.Empty<int>();
        private static int[] s_intHashes = Array.Empty<int>();
        private static bool[] s_boolDefaults = Array.Empty<bool>();
        private static float[] s_floatDefaults = Array.Empty<float>();
        private static int[] s_intDefaults = Array.Empty<int>();

        private static readonly int s_forwardSpeedHash = Animator.StringToHash("forward_speed");
        private static readonly int s_sidewaySpeedHash = Animator.StringToHash("sideway_speed");
        private static bool s_smoothSpeeds;
        private static Animator s_animator;

        internal static void Capture(ZSyncAnimation source)
        {
            // Reset runs first so a null source leaves no parameters from an earlier capture.
            Reset();
            if (source == null)
            {
                return;
            }
            s_smoothSpeeds = source.m_smoothCharacterSpeeds;
            s_boolHashes = Hashes(source.m_syncBools);
            s_floatHashes = Hashes(source.m_syncFloats);
            s_intHashes = Hashes(source.m_syncInts);
        }

        internal static void Bind(Animator animator)
        {
            // Call after Capture: the default arrays are sized from the hashes Capture stored, so
            // binding first would leave them empty.
            s_animator = animator;
            s_boolDefaults = new bool[s_boolHashes.Length];
            s_floatDefaults = new float[s_floatHashes.Length];
            s_intDefaults = new int[s_intHashes.Length];
            if (animator == null)
            {
                Disguise.LogWarning("Own view: the creature prefab has no Animator.");
                return;
            }
            animator.logWarnings = false;
            // Root motion is turned off so the animation clips do not move the copy's transform.
            animator.applyRootMotion = false;
            for (int i = 0; i < s_boolHashes.Length; i++)
            {
                s_boolDefaults[i] = animator.GetBool(s_boolHashes[i]);
            }
            for (int i = 0; i < s_floatHashes.Length; i++)
            {
                s_floatDefaults[i] = animator.GetFloat(s_floatHashes[i]);
            }
            for (int i = 0; i < s_intHashes.Length; i++)
            {
                s_intDefaults[i] = animator.GetInteger(s_intHashes[i]);
            }
        }

        internal static void SetTrigger(string name)
        {
            Animator animator = s_animator;
            // The second test catches a destroyed Animator that is not null as a C# reference.
            if (animator == null || !animator || string.IsNullOrEmpty(name))
            {
                return;
            }
            animator.SetTrigger(name);
        }

        internal static void Apply(ZDO zdo)
        {
            Animator animator = s_animator;
            if (animator == null || !animator)
            {
                return;
            }
            // ZSyncAnimation keeps each parameter under this base plus the parameter's hash.
            const int idBase = 438569;
            for (int i = 0; i < s_boolHashes.Length; i++)
            {
                int hash = s_boolHashes[i];
                // Bools are kept in the ZDO as ints, so the default is written as 1 or 0 and any
                // nonzero value reads as true.
                animator.SetBool(hash, zdo.GetInt(idBase + hash, s_boolDefaults[i] ? 1 : 0) != 0);
            }
            for (int i = 0; i < s_floatHashes.Length; i++)
            {
                int hash = s_floatHashes[i];
                float value = zdo.GetFloat(idBase + hash, s_floatDefaults[i]);
                // Only the two speed parameters are eased, as the game itself does when smoothing is on.
                if (s_smoothSpeeds && (hash == s_forwardSpeedHash || hash == s_sidewaySpeedHash))
                {
                    // The damped SetFloat moves the value toward the target over about 0.2 seconds
                    // per fixed step instead of jumping.
                    animator.SetFloat(hash, value, 0.2f, Time.fixedDeltaTime);
                }
                else
                {
                    animator.SetFloat(hash, value);
                }
            }
            for (int i = 0; i < s_intHashes.Length; i++)
            {
                int hash = s_intHashes[i];
                animator.SetInteger(hash, zdo.GetInt(idBase + hash, s_intDefaults[i]));
            }
            // A missing speed value reads as 1, the normal playback speed.
            animator.speed = zdo.GetFloat(ZDOVars.s_animationSpeed, 1f);
        }

        internal static void Reset()
        {
            s_animator = null;
            s_smoothSpeeds = false;
            s_boolHashes = Array.Empty<int>();
            s_floatHashes = Array.Empty<int>();
            s_intHashes = Array.Empty<int>();
            s_boolDefaults = Array.Empty<bool>();
            s_floatDefaults = Array.Empty<float>();
            s_intDefaults = Array.Empty<int>();
        }

        private static int[] Hashes(List<string> names)
        {
            // A null or empty list yields an empty array, so the loops in Bind and Apply simply do
            // nothing.
            if (names == null || names.Count == 0)
            {
                return Array.Empty<int>();
            }
            int[] hashes = new int[names.Count];
            for (int i = 0; i < names.Count; i++)
            {
                hashes[i] = Animator.StringToHash(names[i]);
            }
            return hashes;
        }
    }
}
