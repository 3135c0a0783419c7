/*
 * Gives a disguise copy the level look of the creature it imitates. It searches the copy and its
 * inactive children for a component whose type name is LevelEffects, points its private character
 * field at the prefab's Character, then calls its level setup with the level. The field and method
 * lookups are cached on first use, so later calls reuse the members found on the first
 * LevelEffects type seen.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace Disguise
{
    /// <summary>
    /// Shows a disguise copy at the target's creature level. The copy's
    /// LevelEffects component is pointed at the prefab's Character, and
    /// SetupLevelVisualization(level) is called. Both are reached through
    /// reflection. Failures are logged as warnings.
    /// </summary>
    internal static class LevelSkin
    {
        private static FieldInfo s_characterField;
        private static MethodInfo s_setup;

        internal static void Apply(GameObject copy, GameObject prefab, int level)
        {
            // Levels of 1 or lower return early, so the setup only ever runs for level 2 and up;
            // for example, level 3 invokes SetupLevelVisualization(3).
            if (copy == null || prefab == null || level <= 1) return;
            string targetName = prefab.name;
            try
            {
                Component effects = null;
                foreach (Component c in copy.GetComponentsInChildren<Component>(true))
                {
                    if (c != null && c.GetType().Name == "LevelEffects") { effects = c; break; }
                }
                if (effects == null) return;
                Type t = effects.GetType();
                if (s_characterField == null)
                {
                    s_characterField = t.GetField("m_character",
                        BindingFlags.Instance | BindingFlags.NonPublic);
                }
                Component character = prefab.GetComponent("Character");
                // The type check keeps SetValue from throwing when the prefab's Character is
                // missing or does not fit the field; the setup call below still runs without it.
                if (s_characterField != null && character != null
                    && s_characterField.FieldType.IsInstanceOfType(character))
                    s_characterField.SetValue(effects, character);
                if (s_setup == null)
                {
                    s_setup = t.GetMethod("SetupLevelVisualization",
                        new Type[] { typeof(int) });
                }
                if (s_setup != null) s_setup.Invoke(effects, new object[] { level });
            }
            catch (Exception ex)
            {
                Disguise.LogWarning(string.Format(
                    "Level skin of {0} ({1}): {2}", targetName, level, ex.Message));
            }
        }
    }
}
