using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Disguise
{
    /// <summary>
    /// The checkboxes of the selection window deciding which prefabs the creature list offers:
    /// Favorites, All, and one box per kind. While Favorites is on the kind boxes stop applying
    /// and the list is favorites only.
    /// </summary>
    internal static class GuiCategories
    {
        /// <summary>The side of the square checkbox.</summary>
        private const float BoxSize = 20f;

        /// <summary>Height of a label.</summary>
        private const float LabelHeight = 24f;

        /// <summary>Font size of the labels.</summary>
        private const int LabelFontSize = 16;

        /// <summary>The gap between a box and its label.</summary>
        private const float InnerGap = 8f;

        /// <summary>The space kept between consecutive pairs.</summary>
        private const float ItemGap = 18f;

        /// <summary>Width added to a label's measured text so its last letter is not clipped.</summary>
        private const float LabelPadding = 4f;

        /// <summary>
        /// This counts Favorites, All and the six kinds, and must match the length of s_applied.
        /// </summary>
        private const int BoxCount = 8;

        /// <summary>Order of the kind boxes: Building, Creature, Item, Nature, Other, Static.</summary>
        private static readonly PrefabKind[] s_kinds = new[]
        {
            PrefabKind.Building,
            PrefabKind.Creature,
            PrefabKind.Item,
            PrefabKind.Nature,
            PrefabKind.Other,
            PrefabKind.Static,
        };

        /// <summary>
        /// The parent's top-left corner, which every widget is positioned from.
        /// </summary>
        private static readonly Vector2 s_anchor = new Vector2(0f, 1f);

        /// <summary>Centre pivot of a checkbox.</summary>
        private static readonly Vector2 s_centre = new Vector2(0.5f, 0.5f);

        /// <summary>Built checkbox widgets; Favorites first, then "All", then s_kinds.</summary>
        private static readonly List<Toggle> s_toggles = new List<Toggle>();

        /// <summary>
        /// The applied state of every checkbox, in the order of s_toggles - what the list is known
        /// to be filtered by, so Sync acts only on a change.
        /// </summary>
        private static readonly bool[] s_applied = new bool[BoxCount];

        /// <summary>The favorites setting last applied, to notice that it changed.</summary>
        private static string s_appliedFavorites = string.Empty;

        /// <summary>
        /// Builds one checkbox + label pair at cursor and advances cursor past it, so the caller
        /// can start the next pair right after it. The label gets a button that flips the box, so
        /// clicking the text is clicking the box.
        /// </summary>
        internal static Toggle BuildBox(
            Transform parent,
            ref float cursor,
            float y,
            string title,
            string help,
            bool value,
            Action<bool> onToggled)
        {
            GUIManager gui = GUIManager.Instance;

            GameObject box = gui.CreateToggle(parent, BoxSize, BoxSize);
            RectTransform boxRect = box.GetComponent<RectTransform>();
            if (boxRect != null)
            {
                boxRect.anchorMin = s_anchor;
                boxRect.anchorMax = s_anchor;
                boxRect.pivot = s_centre;
                // With a centred pivot the box is offset by half its side, so its left edge sits
                // at cursor.
                boxRect.anchoredPosition = new Vector2(cursor + BoxSize / 2f, y);
            }

            cursor += BoxSize + InnerGap;

            GameObject labelObject = GuiWindow.Label(
                gui,
                title,
                parent,
                s_anchor,
                new Vector2(cursor, y),
                gui.AveriaSerif,
                LabelFontSize,
                gui.ValheimBeige,
                40f,
                LabelHeight);

            Text label = labelObject.GetComponent<Text>();

            // The label is sized to its text so the next pair starts right after it.
            float width = 40f;
            if (label != null)
            {
                label.raycastTarget = true;
                // An empty title still gets a clickable width of 8 plus padding.
                width = Mathf.Max(label.preferredWidth, 8f) + LabelPadding;
                var labelRect = labelObject.GetComponent<RectTransform>();
                if (labelRect != null)
                {
                    labelRect.SetSizeWithCurrentAnchors(UnityEngine.RectTransform.Axis.Horizontal, width);
                    // The label is positioned by its centre, hence the half width, which puts its
                    // left edge at cursor.
                    labelRect.anchoredPosition = new Vector2(cursor + width / 2f, y);
                }
            }

            cursor += width + ItemGap;

            // The same words on both, since either one is the whole box as far as the eye knows.
            GuiHelp.Watch(box, help);
            GuiHelp.Watch(labelObject, help);

            Toggle toggle = box.GetComponent<Toggle>();
            // By now cursor has advanced and the widgets exist. The null is stored in s_toggles,
            // and Sync and BoxAt skip over it.
            if (toggle == null)
            {
                return null;
            }

            toggle.isOn = value;
            toggle.onValueChanged.AddListener(on => onToggled(on));
            var button = labelObject.AddComponent<Button>();
            button.transition = Selectable.Transition.None;
            // Flipping isOn fires onValueChanged, so a click on the label runs the same handler as
            // a click on the box. Transition.None keeps the text from tinting.
            button.onClick.AddListener(() => toggle.isOn = !toggle.isOn);
            return toggle;
        }
        /// <summary>
        /// Builds the panel's widgets into parent at (x, y), packing the pairs side by side.
        /// </summary>
        internal static void Build(Transform parent, float x, float y)
        {
            // s_toggles must start empty. Eight more entries on top of an old set would break the
            // count check that Sync and BoxAt rely on.
            Forget();

            // This is the baseline Sync compares against, so opening the panel does not count as a
            // favorites change.
            s_appliedFavorites = DisguiseConfig.ConfigFavorites.Value ?? string.Empty;

            float cursor = x;
            for (int i = 0; i < s_applied.Length; i++)
            {
                bool value = ShownAt(i);
                s_applied[i] = value;

                // The loop variable is shared by every lambda in a for loop. Without this copy
                // every box would report index 8.
                int captured = i;
                s_toggles.Add(BuildBox(
                    parent,
                    ref cursor,
                    y,
                    TitleAt(i),
                    HelpAt(i),
                    value,
                    on => OnToggled(captured, on)));
            }
        }

        /// <summary>What one of the boxes decides, in its own words.</summary>
        private static string HelpAt(int index)
        {
            if (index == 0)
            {
                return "Show the marked prefabs only - the six boxes are ignored while this one is on, "
                    + "so the list becomes a favorites list.";
            }

            if (index == 1)
            {
                return "All six categories at once: tick it to switch every one of them on, untick it to "
                    + "switch them all off - it stands ticked only while all six are.";
            }

            return $"Filter the list to {TitleAt(index)}: every box can be on at once, and "
                + "\"disguise list\" in the console prints every category whatever the boxes say.";
        }

        /// <summary>
        /// Forgets every built widget, for a panel that is being torn down under them.
        /// </summary>
        internal static void Forget()
        {
            s_toggles.Clear();
        }

        /// <summary>
        /// Brings the widgets and the filter into line with the config when it changed while the
        /// panel is open. Refilters only when something here actually moved; SetIsOnWithoutNotify
        /// keeps a moved box from feeding its change back.
        /// </summary>
        internal static void Sync()
        {
            int count = s_toggles.Count;
            // Nothing happens until a full set of eight is built, and nothing happens after
            // Forget.
            if (count != s_applied.Length)
            {
                return;
            }

            bool changed = false;
            for (int i = 0; i < count; i++)
            {
                bool stored = ShownAt(i);
                if (stored == s_applied[i])
                {
                    continue;
                }

                s_applied[i] = stored;
                Toggle toggle = s_toggles[i];
                if (toggle != null)
                {
                    // Without notify, OnToggled would write the value straight back into the
                    // config entry it came from.
                    toggle.SetIsOnWithoutNotify(stored);
                }

                changed = true;
            }

            string favorites = DisguiseConfig.ConfigFavorites.Value ?? string.Empty;
            bool favoritesChanged = !string.Equals(favorites, s_appliedFavorites, StringComparison.Ordinal);
            if (favoritesChanged)
            {
                s_appliedFavorites = favorites;

                GuiCreatureList.SyncFavoriteStars();
            }

            // A full refilter already covers a favorites change, so the in-place pass runs only
            // when no box moved.
            if (changed)
            {
                GuiCreatureList.Refilter();
            }
            else if (favoritesChanged)
            {
                GuiCreatureList.RefilterInPlace();
            }
        }

        /// <summary>Whether a kind is currently checked.</summary>
        internal static bool Shown(PrefabKind kind)
        {
            return KindEntry(kind).Value;
        }

        /// <summary>Whether the favorites filter is on.</summary>
        internal static bool FavoritesOn()
        {
            return DisguiseConfig.ConfigShowFavorites.Value;
        }

        /// <summary>
        /// The rule the creature list is rendered by: the favorites filter decides alone while it
        /// is on, and the kind box while it is off.
        /// </summary>
        internal static bool ShowRow(string name, PrefabKind kind)
        {
            // While favorites is on, the kind is ignored entirely, and an unticked kind still
            // shows a favorite.
            return FavoritesOn() ? PrefabFavorites.Contains(name) : Shown(kind);
        }

        private static bool ShownAt(int index)
        {
            if (index == 0)
            {
                return FavoritesOn();
            }

            // Index 0 is Favorites, 1 is All, and 2 to 7 are s_kinds[0] to s_kinds[5].
            return index == 1 ? AllOn() : Shown(s_kinds[index - 2]);
        }

        private static string TitleAt(int index)
        {
            if (index == 0)
            {
                return "Favorites";
            }

            return index == 1 ? "All" : Title(s_kinds[index - 2]);
        }

        /// <summary>
        /// "All" sets every kind entry and box to its state; any other box writes its own entry,
        /// and a kind box also updates "All". The list is refiltered either way.
        /// </summary>
        private static void OnToggled(int index, bool on)
        {
            // All has no config entry of its own, so it must return here. Entry(1) would index
            // s_kinds[-1] and throw.
            if (index == 1)
            {
                s_applied[1] = on;
                for (int i = 0; i < s_kinds.Length; i++)
                {
                    KindEntry(s_kinds[i]).Value = on;
                    s_applied[2 + i] = on;
                    BoxAt(2 + i)?.SetIsOnWithoutNotify(on);
                }

                GuiCreatureList.Refilter();
                return;
            }

            s_applied[index] = on;
            Entry(index).Value = on;

            // "All" stands ticked only while every kind is.
            if (index > 1)
            {
                // This is set without notify, so the All handler does not rewrite every kind to
                // this box's state.
                bool all = AllOn();
                s_applied[1] = all;
                BoxAt(1)?.SetIsOnWithoutNotify(all);
            }

            GuiCreatureList.Refilter();
        }

        /// <summary>Whether every kind box is checked - what the "All" box stands for.</summary>
        private static bool AllOn()
        {
            for (int i = 0; i < s_kinds.Length; i++)
            {
                if (!KindEntry(s_kinds[i]).Value)
                {
                    return false;
                }
            }

            return true;
        }

        private static Toggle BoxAt(int index)
        {
            // This returns null unless a full set is built, so handlers that run after Forget move
            // no widget.
            return s_toggles.Count == s_applied.Length && index >= 0 && index < s_applied.Length
                ? s_toggles[index]
                : null;
        }

        private static BepInEx.Configuration.ConfigEntry<bool> Entry(int index)
        {
            return index == 0 ? DisguiseConfig.ConfigShowFavorites : KindEntry(s_kinds[index - 2]);
        }

        private static BepInEx.Configuration.ConfigEntry<bool> KindEntry(PrefabKind kind)
        {
            switch (kind)
            {
                case PrefabKind.Static:
                    return DisguiseConfig.ConfigShowStatic;

                case PrefabKind.Creature:
                    return DisguiseConfig.ConfigShowCreatures;

                case PrefabKind.Item:
                    return DisguiseConfig.ConfigShowItems;

                case PrefabKind.Building:
                    return DisguiseConfig.ConfigShowBuildings;

                case PrefabKind.Nature:
                    return DisguiseConfig.ConfigShowNature;

                // Other and any kind not listed above share the Other entry.
                default:
                    return DisguiseConfig.ConfigShowOther;
            }
        }

        private static string Title(PrefabKind kind)
        {
            string name = PrefabCatalog.Label(kind);
            // Only the first letter is upper-cased, so "nature" becomes "Nature", and an empty
            // label stays empty.
            return name.Length == 0 ? name : char.ToUpperInvariant(name[0]) + name.Substring(1);
        }
    }
}
