/*
 * Gives the rest of the mod typed access to non-public game members by resolving reflection
 * handles once, in static field initializers, and wrapping them in small helpers. Each wrapper
 * checks whether its handle resolved and whether its arguments are null. When a handle is missing,
 * an argument is null or a call fails, it returns a sentinel (-1, null or false) rather than
 * throwing. Several wrappers log only their first failure through one-shot flags. The terrain
 * helpers reuse static argument arrays, so they must not be called concurrently. The ZDO writers
 * change networked object data without going through ZDO.Set, and BumpDataRevision is there to
 * mark such changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using VisSlot = VisEquipment.VisSlot;

namespace Disguise
{
    internal static class GameAccess
    {
        /// <summary>
        /// Every lookup uses Instance, Public and NonPublic, so it resolves whether the member is
        /// public or private; GetField and GetMethod return null when the member is absent, and
        /// each wrapper checks for that null.
        /// </summary>
        internal static readonly FieldInfo s_zdoPrefabField = typeof(ZDO).GetField("m_prefab", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        internal static readonly FieldInfo s_characterNViewField = typeof(Character).GetField("m_nview", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        internal static readonly MethodInfo s_increaseDataRevisionMethod = typeof(ZDO).GetMethod("IncreaseDataRevision", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        internal static readonly FieldInfo s_zdoPositionField = typeof(ZDO).GetField("m_position", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        internal static readonly FieldInfo s_zdoRotationField = typeof(ZDO).GetField("m_rotation", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        internal static readonly FieldInfo s_visEquipmentNViewField = typeof(VisEquipment).GetField("m_nview", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        /// <summary>
        /// Types are looked up by name in the assembly that defines VisEquipment; nested types use
        /// the CLR '+' separator, and GetType yields null when the name is not found.
        /// </summary>
        internal static readonly Type s_humanoidGearType = typeof(VisEquipment).Assembly.GetType("Humanoid");
        internal static readonly Type s_itemSetType = typeof(VisEquipment).Assembly.GetType("Humanoid+ItemSet");
        internal static readonly Type s_randomItemType = typeof(VisEquipment).Assembly.GetType("Humanoid+RandomItem");
        internal static readonly Type s_itemDropType = typeof(VisEquipment).Assembly.GetType("ItemDrop");
        internal static readonly Type s_itemDataType = typeof(VisEquipment).Assembly.GetType("ItemDrop+ItemData");
        internal static readonly Type s_sharedDataType = typeof(VisEquipment).Assembly.GetType("ItemDrop+ItemData+SharedData");
        internal static readonly Type s_itemTypeEnum = typeof(VisEquipment).Assembly.GetType("ItemDrop+ItemData+ItemType");
        /// <summary>
        /// These go through Field so that a missing declaring type gives a null FieldInfo instead
        /// of an exception inside the static initializer, which would make the whole class
        /// unusable.
        /// </summary>
        internal static readonly FieldInfo s_defaultItemsField = Field(s_humanoidGearType, "m_defaultItems");
        internal static readonly FieldInfo s_randomWeaponField = Field(s_humanoidGearType, "m_randomWeapon");
        internal static readonly FieldInfo s_randomArmorField = Field(s_humanoidGearType, "m_randomArmor");
        internal static readonly FieldInfo s_randomShieldField = Field(s_humanoidGearType, "m_randomShield");
        internal static readonly FieldInfo s_randomSetsField = Field(s_humanoidGearType, "m_randomSets");
        internal static readonly FieldInfo s_randomItemsField = Field(s_humanoidGearType, "m_randomItems");
        internal static readonly FieldInfo s_itemSetItemsField = Field(s_itemSetType, "m_items");
        internal static readonly FieldInfo s_randomItemPrefabField = Field(s_randomItemType, "m_prefab");
        internal static readonly FieldInfo s_randomItemChanceField = Field(s_randomItemType, "m_chance");
        internal static readonly FieldInfo s_itemDropItemDataField = Field(s_itemDropType, "m_itemData");
        internal static readonly FieldInfo s_itemDataSharedField = Field(s_itemDataType, "m_shared");
        internal static readonly FieldInfo s_itemDataVariantField = Field(s_itemDataType, "m_variant");
        internal static readonly FieldInfo s_itemDataQualityField = Field(s_itemDataType, "m_quality");
        internal static readonly FieldInfo s_sharedItemTypeField = Field(s_sharedDataType, "m_itemType");
        internal static readonly FieldInfo s_sharedNameField = Field(s_sharedDataType, "m_name");
        internal static readonly FieldInfo s_sharedDescriptionField = Field(s_sharedDataType, "m_description");
        internal static readonly FieldInfo s_visLeftItemField = Field(typeof(VisEquipment), "m_leftItem");
        internal static readonly FieldInfo s_visRightItemField = Field(typeof(VisEquipment), "m_rightItem");
        internal static readonly FieldInfo s_visChestItemField = Field(typeof(VisEquipment), "m_chestItem");
        internal static readonly FieldInfo s_visLegItemField = Field(typeof(VisEquipment), "m_legItem");
        internal static readonly FieldInfo s_visHelmetItemField = Field(typeof(VisEquipment), "m_helmetItem");
        internal static readonly FieldInfo s_visShoulderItemField = Field(typeof(VisEquipment), "m_shoulderItem");
        internal static readonly FieldInfo s_visUtilityItemField = Field(typeof(VisEquipment), "m_utilityItem");
        internal static readonly FieldInfo s_visTrinketItemField = Field(typeof(VisEquipment), "m_trinketItem");
        internal static readonly FieldInfo s_visLeftItemVariantField = Field(typeof(VisEquipment), "m_leftItemVariant");
        internal static readonly FieldInfo s_visLeftItemQualityField = Field(typeof(VisEquipment), "m_leftItemQuality");
        internal static readonly FieldInfo s_visRightItemQualityField = Field(typeof(VisEquipment), "m_rightItemQuality");
        internal static readonly FieldInfo s_visShoulderItemVariantField = Field(typeof(VisEquipment), "m_shoulderItemVariant");
        internal static readonly FieldInfo s_visShoulderItemQualityField = Field(typeof(VisEquipment), "m_shoulderItemQuality");
        /// <summary>
        /// A static dictionary on ZDOExtraData, so it is read with a null target in SetSaveInt.
        /// </summary>
        internal static readonly FieldInfo s_saveIntsField = typeof(ZDOExtraData).GetField("s_saveInts", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        internal static readonly MethodInfo s_footStepFindBestMethod = typeof(FootStep).GetMethod("FindBestStepEffect", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        internal static readonly Type s_heightmapType = typeof(ZoneSystem).Assembly.GetType("Heightmap");
        /// <summary>
        /// MakeByRefType matches the out float parameter, which picks the (Vector3, out float)
        /// overload exactly; the ?. leaves the handle null if the Heightmap type was not found.
        /// </summary>
        internal static readonly MethodInfo s_heightmapGetHeight = s_heightmapType?.GetMethod("GetHeight", BindingFlags.Static | BindingFlags.Public, null, new Type[] { typeof(Vector3), typeof(float).MakeByRefType() }, null);
        internal static readonly MethodInfo s_heightmapAllMethod = s_heightmapType?.GetMethod("GetAllHeightmaps", BindingFlags.Static | BindingFlags.Public, null, Type.EmptyTypes, null);
        internal static readonly PropertyInfo s_zoneSystemInstanceProperty = typeof(ZoneSystem).GetProperty("instance", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        internal static readonly FieldInfo s_zonePrefabField = typeof(ZoneSystem).GetField("m_zonePrefab", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        internal static readonly Type s_heightmapBuilderType = typeof(ZoneSystem).Assembly.GetType("HeightmapBuilder");
        internal static readonly Type s_worldGeneratorType = typeof(ZoneSystem).Assembly.GetType("WorldGenerator");
        internal static readonly PropertyInfo s_heightmapBuilderInstanceProperty = s_heightmapBuilderType?.GetProperty("instance", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        internal static readonly PropertyInfo s_worldGeneratorInstanceProperty = s_worldGeneratorType?.GetProperty("instance", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        /// <summary>
        /// Static initializers run in text order, so this call sees the builder and generator types
        /// resolved just above; moved above them, it would always return null.
        /// </summary>
        internal static readonly MethodInfo s_isTerrainReadyMethod = ResolveIsTerrainReady();
        internal static readonly FieldInfo s_heightmapWidthField = s_heightmapType?.GetField("m_width", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        internal static readonly FieldInfo s_heightmapScaleField = s_heightmapType?.GetField("m_scale", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        internal static readonly PropertyInfo s_heightmapDistantLodProperty = s_heightmapType?.GetProperty("IsDistantLod", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        internal static readonly MethodInfo s_heightmapGetWorldHeightMethod = s_heightmapType?.GetMethod("GetWorldHeight", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new Type[] { typeof(Vector3), typeof(float).MakeByRefType() }, null);
        /// <summary>
        /// One slot per IsTerrainReady parameter (position, width, scale, distant-LOD flag, world
        /// generator), refilled on each call to avoid allocating a new array.
        /// </summary>
        private static readonly object[] s_terrainReadyArgs = new object[5];
        /// <summary>
        /// Slot 0 holds the query position; after Invoke, reflection copies the out float back into
        /// slot 1, which is where the height is read from.
        /// </summary>
        private static readonly object[] s_worldHeightArgs = new object[] { Vector3.zero, 0f };
        private static readonly object[] s_heightArgs = new object[] { Vector3.zero, 0f };
        internal static readonly FieldInfo s_menuSettingsButtonField = typeof(Menu).GetField("m_settingsButton", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        internal static readonly MethodInfo s_menuHideMethod = typeof(Menu).GetMethod("Hide", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
        /// <summary>
        /// One-shot flags: the first failure of each call site is logged and later ones stay
        /// silent, so an error that repeats on every call is reported once.
        /// </summary>
        private static bool s_zonePrefabErrorLogged;
        private static bool s_terrainReadyErrorLogged;
        private static bool s_worldHeightErrorLogged;
        private static bool s_heightErrorLogged;
        private static bool s_heightCountErrorLogged;

        /// <summary>
        /// Returns null rather than throwing when the type is null, so a chain of lookups collapses
        /// quietly to null.
        /// </summary>
        private static FieldInfo Field(Type type, string name)
        {
            return type == null ? null : type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        }

        /// <summary>
        /// Returns the number of live heightmaps, or -1 when the method is missing, the result is
        /// not an ICollection, or the call throws; -1 stays distinct from a genuine empty count of
        /// 0.
        /// </summary>
        internal static int CountHeightmaps()
        {
            var getAll = s_heightmapAllMethod;
            if (getAll == null)
            {
                return -1;
            }

            try
            {
                return getAll.Invoke(null, null) is ICollection heightmaps ? heightmaps.Count : -1;
            }
            catch (Exception ex)
            {
                if (!s_heightCountErrorLogged)
                {
                    s_heightCountErrorLogged = true;
                    Disguise.LogError("Cannot call Heightmap.GetAllHeightmaps: " + ex.Message);
                }

                return -1;
            }
        }

        /// <summary>
        /// Returns null when the character is null, the field is missing, or the read fails; unlike
        /// the terrain helpers, this one logs every failure.
        /// </summary>
        internal static ZNetView GetNView(Character character)
        {
            if (character == null || s_characterNViewField == null)
            {
                return null;
            }

            try
            {
                return s_characterNViewField.GetValue(character) as ZNetView;
            }
            catch (Exception ex)
            {
                Disguise.LogError("Cannot read Character.m_nview: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// With no local player, GetNView receives null and returns null, so this yields null
        /// instead of throwing.
        /// </summary>
        internal static ZDO GetLocalPlayerZDO()
        {
            var nview = GetNView(Player.m_localPlayer);
            return nview != null ? nview.GetZDO() : null;
        }

        /// <summary>
        /// Same pattern as GetNView, but reached through the VisEquipment's own m_nview; the ?.
        /// also gives null when that view is null.
        /// </summary>
        internal static ZDO GetZDO(VisEquipment visEquipment)
        {
            if (visEquipment == null || s_visEquipmentNViewField == null)
            {
                return null;
            }

            try
            {
                return (s_visEquipmentNViewField.GetValue(visEquipment) as ZNetView)?.GetZDO();
            }
            catch (Exception ex)
            {
                Disguise.LogError("Cannot read VisEquipment.m_nview: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// The args array is passed through unchanged, so its length and element types must match
        /// the method's parameters; any by-ref results are written back into it. A missing method,
        /// a non-int result or an exception all give -1.
        /// </summary>
        internal static int FindBestStepEffect(FootStep step, object[] args)
        {
            if (step == null || s_footStepFindBestMethod == null)
            {
                return -1;
            }

            try
            {
                object result = s_footStepFindBestMethod.Invoke(step, args);
                return result is int value ? value : -1;
            }
            catch (Exception ex)
            {
                Disguise.LogError("Cannot call FootStep.FindBestStepEffect: " + ex.Message);
                return -1;
            }
        }

        /// <summary>
        /// Static lookup that needs no heightmap component; height is 0 whenever this returns
        /// false.
        /// </summary>
        internal static bool TryGetTerrainHeight(Vector3 position, out float height)
        {
            height = 0f;
            var getHeight = s_heightmapGetHeight;
            if (getHeight == null)
            {
                return false;
            }

            var args = s_heightArgs;
            args[0] = position;
            try
            {
                // Both a non-bool result and false mean no height; in either case slot 1 is
                // ignored.
                if (!(getHeight.Invoke(null, args) is bool found) || !found)
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                if (!s_heightErrorLogged)
                {
                    s_heightErrorLogged = true;
                    Disguise.LogError("Cannot call Heightmap.GetHeight: " + ex.Message);
                }

                return false;
            }

            // Unboxes the out value that reflection wrote back into the shared array.
            height = (float)args[1];
            return true;
        }
        /// <summary>
        /// True only when every handle that IsZoneTerrainReady and TryGetHeightmapHeight rely on
        /// has resolved; it checks handles only, not whether the builder or generator instances
        /// exist yet.
        /// </summary>
        internal static bool HasZoneTerrainAccess()
        {
            return s_heightmapType != null
                && s_heightmapBuilderInstanceProperty != null
                && s_worldGeneratorInstanceProperty != null
                && s_isTerrainReadyMethod != null
                && s_heightmapWidthField != null
                && s_heightmapScaleField != null
                && s_heightmapDistantLodProperty != null
                && s_heightmapGetWorldHeightMethod != null;
        }

        /// <summary>
        /// Reads the prefab from the current ZoneSystem instance and gives null when there is no
        /// instance, a handle is missing, or the value is not a GameObject.
        /// </summary>
        internal static GameObject GetZonePrefab()
        {
            var instanceProperty = s_zoneSystemInstanceProperty;
            var prefabField = s_zonePrefabField;
            if (instanceProperty == null || prefabField == null)
            {
                return null;
            }

            try
            {
                object zoneSystem = instanceProperty.GetValue(null);
                return zoneSystem == null ? null : prefabField.GetValue(zoneSystem) as GameObject;
            }
            catch (Exception ex)
            {
                if (!s_zonePrefabErrorLogged)
                {
                    s_zonePrefabErrorLogged = true;
                    Disguise.LogError("Cannot read ZoneSystem.m_zonePrefab: " + ex.Message);
                }

                return null;
            }
        }

        /// <summary>
        /// Passing true includes inactive children, so a heightmap under a disabled object is still
        /// found; the first match is returned.
        /// </summary>
        internal static Component GetHeightmap(GameObject root)
        {
            var heightmapType = s_heightmapType;
            return root == null || heightmapType == null ? null : root.GetComponentInChildren(heightmapType, true);
        }

        /// <summary>
        /// Tri-state result: null means readiness could not be determined (a missing handle, a null
        /// heightmap, no builder or generator instance, or an exception); false means the call ran
        /// and returned false or a non-bool; true means ready.
        /// </summary>
        internal static bool? IsZoneTerrainReady(Vector3 zonePosition, Component heightmap)
        {
            var builderProperty = s_heightmapBuilderInstanceProperty;
            var worldProperty = s_worldGeneratorInstanceProperty;
            var readyMethod = s_isTerrainReadyMethod;
            var widthField = s_heightmapWidthField;
            var scaleField = s_heightmapScaleField;
            var distantLodProperty = s_heightmapDistantLodProperty;
            if (builderProperty == null || worldProperty == null || readyMethod == null
                || widthField == null || scaleField == null || distantLodProperty == null || heightmap == null)
            {
                return null;
            }

            try
            {
                object builder = builderProperty.GetValue(null);
                object world = worldProperty.GetValue(null);
                if (builder == null || world == null)
                {
                    return null;
                }

                var args = s_terrainReadyArgs;
                args[0] = zonePosition;
                // Width, scale and the distant-LOD flag come from the given heightmap, and the
                // boxed values line up with the int, float and bool parameters of the resolved
                // signature.
                args[1] = widthField.GetValue(heightmap);
                args[2] = scaleField.GetValue(heightmap);
                args[3] = distantLodProperty.GetValue(heightmap);
                args[4] = world;
                // Invoked on the builder instance, with the world generator as the final argument.
                return readyMethod.Invoke(builder, args) is bool ready && ready;
            }
            catch (Exception ex)
            {
                if (!s_terrainReadyErrorLogged)
                {
                    s_terrainReadyErrorLogged = true;
                    Disguise.LogError("Cannot call HeightmapBuilder.IsTerrainReady: " + ex.Message);
                }

                return null;
            }
        }

        /// <summary>
        /// Instance counterpart of TryGetTerrainHeight that samples one specific heightmap
        /// component; it shares the out-slot pattern and the one-shot logging.
        /// </summary>
        internal static bool TryGetHeightmapHeight(Component heightmap, Vector3 position, out float height)
        {
            height = 0f;
            var method = s_heightmapGetWorldHeightMethod;
            if (method == null || heightmap == null)
            {
                return false;
            }

            var args = s_worldHeightArgs;
            args[0] = position;
            try
            {
                if (!(method.Invoke(heightmap, args) is bool found) || !found)
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                if (!s_worldHeightErrorLogged)
                {
                    s_worldHeightErrorLogged = true;
                    Disguise.LogError("Cannot call Heightmap.GetWorldHeight: " + ex.Message);
                }

                return false;
            }

            height = (float)args[1];
            return true;
        }

        /// <summary>
        /// The world generator type is part of the exact parameter list, so if either type is
        /// missing, no overload can be matched and null is returned.
        /// </summary>
        private static MethodInfo ResolveIsTerrainReady()
        {
            var builderType = s_heightmapBuilderType;
            var worldType = s_worldGeneratorType;
            return builderType == null || worldType == null ? null : builderType.GetMethod(
                "IsTerrainReady",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null,
                new Type[] { typeof(Vector3), typeof(int), typeof(float), typeof(bool), worldType },
                null);
        }
        /// <summary>
        /// Writes straight to the ZDOExtraData store under zdo.m_uid and calls nothing on the ZDO
        /// itself; zdo must not be null.
        /// </summary>
        internal static void SetZdoIntSilent(ZDO zdo, int key, int value)
        {
            ZDOExtraData.Set(zdo.m_uid, key, value);
        }

        /// <summary>
        /// Float counterpart of SetZdoIntSilent, with the same uid-keyed write and the same
        /// non-null requirement.
        /// </summary>
        internal static void SetZdoFloatSilent(ZDO zdo, int key, float value)
        {
            ZDOExtraData.Set(zdo.m_uid, key, value);
        }

        /// <summary>
        /// Does nothing when the field is missing or its value is not a dictionary of that exact
        /// type; otherwise hands the dictionary, uid, key and value to ZDOHelper.InitAndSet. There
        /// is no try block, so reflection exceptions propagate to the caller.
        /// </summary>
        internal static void SetSaveInt(ZDO zdo, int key, int value)
        {
            if (s_saveIntsField == null)
            {
                return;
            }

            if (s_saveIntsField.GetValue(null) is Dictionary<ZDOID, BinarySearchDictionary<int, int>> saveInts)
            {
                ZDOHelper.InitAndSet(saveInts, zdo.m_uid, key, value);
            }
        }

        /// <summary>
        /// Returns null on a null menu, a missing field, a non-Button value or a failed read, and
        /// logs that failure.
        /// </summary>
        internal static Button GetMenuSettingsButton(Menu menu)
        {
            var field = s_menuSettingsButtonField;
            if (menu == null || field == null)
            {
                return null;
            }

            try
            {
                return field.GetValue(menu) as Button;
            }
            catch (Exception ex)
            {
                Disguise.LogError("Cannot read Menu.m_settingsButton: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// A no-op on a null menu or a missing method; an exception from Hide is logged and
        /// swallowed.
        /// </summary>
        internal static void HideMenu(Menu menu)
        {
            var method = s_menuHideMethod;
            if (menu == null || method == null)
            {
                return;
            }

            try
            {
                method.Invoke(menu, null);
            }
            catch (Exception ex)
            {
                Disguise.LogError("Cannot call Menu.Hide: " + ex.Message);
            }
        }

        /// <summary>
        /// Prefers the game's own revision bump and returns right after it; exceptions from Invoke
        /// are not caught here. When the method is unavailable, it writes 0 under
        /// PrefabResolver.MarkerHash through the ZDO's public Set instead. zdo must not be null on
        /// either path.
        /// </summary>
        internal static void BumpDataRevision(ZDO zdo)
        {
            if (s_increaseDataRevisionMethod != null)
            {
                s_increaseDataRevisionMethod.Invoke(zdo, null);
                return;
            }

            zdo.Set(PrefabResolver.MarkerHash, 0, false);
        }
    }
}
