using System;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Disguise
{
    /// <summary>
    /// The prefab list: one row per spawnable name, a filter box above it and a clear button beside the box. The rows the category boxes show are built up front, the rest only when the boxes
    /// first shows them (EnsureShownRows). Choosing a row applies that creature with the source "gui".
    /// </summary>
    internal static class GuiCreatureList
    {
        private const float RowHeight = 32f;
        private const float FilterHeight = 36f;   // a touch taller than a row - the box holds a longer string than a prefab name
        private const float Spacing = 2f;

        // A favourite reads on the row itself - the rest of the list stays a plain recolour.
        private const string StarTag = "<color=#FFD700>★</color>";

        private const float ClearWidth = 70f;
        private const float ClearGap = 6f;

        // The scrollbar's handle thickness and its margin from the track's border.
        private const float HandleSize = 10f;
        private const float HandleDistanceToBorder = 2f;

        // How many frames the scroll position is put back once a list has been rebuilt - the first runs before the new list has laid out, the second after.
        private const int RestoreFrames = 2;

        // The list's content and its row width, kept for the rows built later.
        private static Transform s_content;
        private static float s_rowWidth;

        private static InputField s_filter;
        private static ScrollRect s_scroll;
        private static GameObject s_noMatch;
        /// <summary>
        /// Null means no step has been applied to the current scroll rect, so the first
        /// ApplyScrollStep after Forget always writes, whatever the config holds.
        /// </summary>
        private static int? s_lastGuiScrollStep;
        private static float s_offset;
        /// <summary>
        /// Frames still left in the restore countdown; 0 means Sync only remembers the offset.
        /// </summary>
        private static int s_restore;

        // Whether the filter box owns the keyboard - the shortcut bindings stay silent while it does.
        internal static bool FilterFocused => s_filter != null && s_filter.isFocused;

        /// <summary>
        /// With a 300 list, the block is 36 + 2 + 300 = 338 tall.
        /// </summary>
        internal static float BlockHeight(float listHeight)
        {
            return FilterHeight + Spacing + listHeight;   // the filter row with its gap, then the list - as laid out in Build
        }

        internal static void Build(Transform parent, float x, float y, float width, float listHeight)
        {
            // The three lists are appended to below, so rows from an earlier build would otherwise
            // sit behind the new names and break the shared indexes.
            Forget();

            GUIManager gui = GUIManager.Instance;

            // The filter and its clear button share a row: the field takes what the button leaves, and the button sits a gap to its right.
            float filterWidth = width - ClearGap - ClearWidth;
            // The field is pinned by its top-left corner. A 400 wide block gives a 400 - 6 - 70 =
            // 324 wide field.
            GameObject filter = gui.CreateInputField(parent, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(x, y), InputField.ContentType.Standard, "filter (e.g. troll)", 18, filterWidth, FilterHeight);
            s_filter = filter.GetComponent<InputField>();
            if (s_filter != null)
            {
                // Typing starts the list at its top, while rebuilds and Refilter callers choose
                // for themselves.
                s_filter.onValueChanged.AddListener(text => SetFilter(text, true));
            }
            RectTransform filterRect = filter.GetComponent<RectTransform>();   // pinned by its top-left corner
            filterRect.pivot = new Vector2(0f, 1f);
            // The position is written again after the pivot change, so the corner, not the centre,
            // lands on (x, y).
            filterRect.anchoredPosition = new Vector2(x, y);
            GuiHelp.Watch(filter, "Keep only the rows whose name contains what you type - a new list starts at its first row.");

            // The button is placed by its centre. With x 10 and width 400 that is 10 + 324 + 6 +
            // 35 = 375, half a box below y.
            GameObject clear = gui.CreateButton("Clear", parent, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(x + filterWidth + ClearGap + ClearWidth / 2f, y - FilterHeight / 2f), ClearWidth, FilterHeight);
            Button clearButton = clear.GetComponent<Button>();
            if (clearButton != null)
            {
                clearButton.onClick.AddListener(ClearFilter);
            }
            GuiHelp.Watch(clear, "Erase the filter and show every row the boxes allow.");

            float listTop = y - FilterHeight - Spacing;   // a gap between the two boxes, so they cannot be mistaken for one
            GameObject scroll = gui.CreateScrollView(parent, false, true, HandleSize, HandleDistanceToBorder, gui.ValheimScrollbarHandleColorBlock, new Color(0f, 0f, 0f, 0.4f), width, listHeight);
            RectTransform scrollRect = scroll.GetComponent<RectTransform>();
            scrollRect.anchorMin = new Vector2(0f, 1f);   // re-anchored the same way
            scrollRect.anchorMax = new Vector2(0f, 1f);
            scrollRect.pivot = new Vector2(0f, 1f);
            // With both anchors on one point, these calls set the size directly, so the view is
            // exactly width by listHeight.
            scrollRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
            scrollRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, listHeight);
            scrollRect.anchoredPosition = new Vector2(x, listTop);
            s_scroll = scroll.GetComponentInChildren<ScrollRect>();
            if (s_scroll != null)
            {
                // The list stops at its ends instead of rubber-banding past them.
                s_scroll.movementType = ScrollRect.MovementType.Clamped;
            }
            // Applied as soon as the scroll rect exists, so the first frame already scrolls by the
            // configured step.
            ApplyScrollStep();

            // Centred on the list area, with its centre at x + width / 2 and half the list's
            // height below its top.
            GameObject noMatch = GuiWindow.Label(gui, "no prefab matches the filter", parent, new Vector2(0f, 1f), new Vector2(x + width / 2f, listTop - listHeight / 2f), gui.AveriaSerif, 18, gui.ValheimBeige, width, 40f);
            s_noMatch = noMatch;
            noMatch.SetActive(false);

            Transform content = scroll.transform.Find("Scroll View/Viewport/Content");
            if (content == null)
            {
                Disguise.LogWarning("GUI: Jotunn's scroll view has no content, list skipped.");
                return;
            }
            VerticalLayoutGroup layout = content.GetComponent<VerticalLayoutGroup>();
            if (layout != null)
            {
                // The stock list stretches every row across the full width and fills the window.
                layout.childControlWidth = false;
                layout.childForceExpandWidth = false;
                layout.childControlHeight = false;
                layout.childForceExpandHeight = false;
                layout.spacing = Spacing;
            }

            // The rows keep out of the scrollbar's way on the right.
            float rowWidth = width - 2f * HandleDistanceToBorder - HandleSize;

            s_content = content;
            s_rowWidth = rowWidth;
            float catalogStart = Time.realtimeSinceStartup;
            List<string> names = PrefabCatalog.Names(null, null);
            for (int i = 0; i < names.Count; i++)
            {
                string name = names[i];
                // s_names, s_kinds and s_rows stay parallel. Index i in each is the same prefab,
                // and every method here walks them by that shared index.
                s_names.Add(name);
                s_kinds.Add(PrefabCatalog.KindOf(name));
            }
            float catalogMs = (Time.realtimeSinceStartup - catalogStart) * 1000f;

            // Only the rows the category boxes show are built now - the others stay empty slots until EnsureShownRows needs them.
            float rowsStart = Time.realtimeSinceStartup;
            int builtRows = 0;
            for (int i = 0; i < s_names.Count; i++)
            {
                // A hidden kind still gets a null slot, so the row indexes keep matching the
                // names.
                GameObject row = GuiCategories.ShowRow(s_names[i], s_kinds[i]) ? CreateRow(s_names[i], content, rowWidth) : null;
                s_rows.Add(row);
                if (row != null)
                {
                    builtRows++;
                }
            }
            Disguise.LogDebug($"GUI: {s_names.Count} name(s) in {catalogMs:0.0} ms, " +
                              $"{builtRows} of {s_rows.Count} row(s) in " +
                              $"{(Time.realtimeSinceStartup - rowsStart) * 1000f:0.0} ms.");

            // Null slots count, so the count is 0 only when the catalogue itself gave no names.
            if (s_rows.Count == 0)
            {
                Text noMatchText = noMatch.GetComponent<Text>();
                if (noMatchText != null)
                {
                    noMatchText.text = "the prefab list is available in game";
                }
                noMatch.SetActive(true);   // the stock message borrowed for the catalog-unavailable case
            }
            // With no rows, shown stays 0, so the label switched on above stays on. Otherwise this
            // hides the rows the category boxes show that the empty query would not, and paints the
            // highlight.
            SetFilter(string.Empty, false);

            s_restore = RestoreFrames;   // the first runs before the new list has laid out, the second after - both keep the scroll where it was
        }

        private static GameObject CreateRow(string name, Transform content, float rowWidth)
        {
            GUIManager gui = GUIManager.Instance;
            GameObject row = gui.CreateButton(Label(name), content, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, rowWidth, RowHeight);
            Text text = row.GetComponentInChildren<Text>();
            if (text != null)
            {
                // A favourite's star is rich text.
                text.supportRichText = true;
                text.color = gui.ValheimBeige;
            }
            Button button = row.GetComponent<Button>();
            if (button != null)
            {
                string creature = name;
                button.onClick.AddListener(() => Select(creature));
                GuiPreview.WatchRow(row, creature);   // the row's own help is its prefab's model, drawn on hover
            }
            return row;
        }

        private static string Label(string name)
        {
            return PrefabFavorites.Contains(name) ? name + " " + StarTag : name;
        }

        /// <summary>
        /// Puts the favourite star onto - or takes it off - the rows already built, while the window stays open. Only built rows exist to relabel.
        /// </summary>
        internal static void SyncFavoriteStars()
        {
            for (int i = 0; i < s_rows.Count; i++)
            {
                GameObject row = s_rows[i];
                string name = s_names[i];
                // An unbuilt row gets its label from Label when CreateRow builds it, so it is
                // already current.
                if (row == null || string.IsNullOrEmpty(name))
                {
                    continue;
                }
                // Inactive children are included, so rows the filter hides are relabelled too.
                Text text = row.GetComponentInChildren<Text>(true);
                if (text != null)
                {
                    GuiText.Set(text, Label(name));
                }
            }
        }

        /// <summary>
        /// Builds the rows the category boxes show but which do not exist yet - a filter hides rows instead of dropping them, so what it wakes has been built already. Each one goes in
        /// before the already built rows after its own position, which is what keeps the list in catalogue order.
        /// </summary>
        private static void EnsureShownRows()
        {
            Transform content = s_content;
            if (content == null)
            {
                return;
            }
            // Position counts the built rows before i, which is the sibling index the next built
            // row must take. For example, with rows 0 and 2 built, a newly shown row 1 goes in at
            // index 1, between them.
            int position = 0;
            for (int i = 0; i < s_rows.Count; i++)
            {
                if (s_rows[i] != null)
                {
                    position++;
                    continue;
                }
                if (!GuiCategories.ShowRow(s_names[i], s_kinds[i]))
                {
                    // Its slot stays null and does not count toward position.
                    continue;   // a row the category boxes do not show stays unbuilt
                }
                GameObject row = CreateRow(s_names[i], content, s_rowWidth);
                row.transform.SetSiblingIndex(position);
                s_rows[i] = row;
                position++;
            }
        }

        /// <summary>
        /// Drops the list's rows and widgets, so a fresh list cannot carry an earlier one's rows, query, or a "no rows" label that no longer applies. Called at the top of Build and when the
        /// window closes - once the panel is torn down, the next list is built from zero.
        /// </summary>
        internal static void Forget()
        {
            s_names.Clear();
            s_kinds.Clear();
            s_rows.Clear();
            s_filter = null;
            s_scroll = null;
            s_noMatch = null;
            s_content = null;
            s_rowWidth = 0f;
            // Emptied so the next Sync repaints the highlight whenever the config names a
            // creature.
            s_syncedCreature = string.Empty;
            s_restore = 0;
            s_lastGuiScrollStep = null;
        }

        /// <summary>
        /// Called every frame the window is up: re-applies the mouse-wheel step, restores the scroll position after a rebuild, and follows a changed creature with the highlight.
        /// </summary>
        internal static void Sync()
        {
            ApplyScrollStep();
            // The offset is put back before it is remembered, so the jump a rebuild causes never
            // becomes the remembered offset.
            if (s_restore > 0)
            {
                s_restore--;
                PutBackOffset();
            }
            // Taken every frame, so the offset kept is always the one from the frame before a
            // rebuild.
            RememberOffset();
            string creature = DisguiseConfig.ConfigCreature.Value ?? string.Empty;
            // The comparison here is exact, while the highlight ignores case, so a change in case
            // alone still repaints.
            if (string.Equals(creature, s_syncedCreature, StringComparison.Ordinal))
            {
                return;
            }
            s_syncedCreature = creature;
            RefreshHighlight();
            GuiWindow.RefreshState();
        }

        /// <summary>
        /// Applies the configured GUI scroll step to the live scroll rect, only when it differs from the last one applied.
        /// </summary>
        private static void ApplyScrollStep()
        {
            ScrollRect scroll = s_scroll;
            int step = DisguiseConfig.ConfigGuiScrollStep.Value;
            // An int compared with int? is never equal to null, so the write after Forget always
            // happens.
            if (scroll != null && step != s_lastGuiScrollStep)
            {
                scroll.scrollSensitivity = step;
                s_lastGuiScrollStep = step;
            }
        }

        /// <summary>
        /// Re-applies the remembered content offset after a rebuild.
        /// </summary>
        private static void PutBackOffset()
        {
            RectTransform content = Content();
            if (content != null)
            {
                Vector2 position = content.anchoredPosition;
                // Only the vertical offset is restored. The horizontal one is left as the layout
                // set it.
                position.y = s_offset;
                content.anchoredPosition = position;
            }
        }

        /// <summary>
        /// Remembers the content's vertical offset so a later rebuild can put the list back exactly where it was.
        /// </summary>
        private static void RememberOffset()
        {
            RectTransform content = Content();
            if (content != null)
            {
                s_offset = content.anchoredPosition.y;
            }
        }

        private static RectTransform Content()
        {
            return s_content as RectTransform;
        }

        /// <summary>
        /// Shows exactly the built rows the category boxes show whose name contains the text (case-insensitive), reports whether any row is left, and - when asked - returns the scroll to its top.
        /// </summary>
        private static void SetFilter(string text, bool backToTop)
        {
            // A query of spaces alone counts as empty and shows every row the category boxes allow.
            string query = (text ?? string.Empty).Trim();
            int shown = 0;
            for (int i = 0; i < s_rows.Count; i++)
            {
                GameObject row = s_rows[i];
                if (row == null)
                {
                    // Unbuilt rows are neither shown nor counted. Refilter and RefilterInPlace
                    // build them first.
                    continue;
                }
                // The category boxes are asked again because a built row can belong to a kind they have
                // since hidden.
                bool match = GuiCategories.ShowRow(s_names[i], s_kinds[i]) && (query.Length == 0 || s_names[i].IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0);
                // The row is written only when its state changes.
                if (row.activeSelf != match)
                {
                    row.SetActive(match);
                }
                if (match)
                {
                    shown++;
                }
            }
            if (s_noMatch != null)
            {
                s_noMatch.SetActive(shown == 0);
            }
            if (backToTop && s_scroll != null)
            {
                // 1 shows the top of the content.
                s_scroll.verticalNormalizedPosition = 1f;
            }
            // RefreshHighlight skips inactive rows, so rows this call has just shown need their
            // colour now.
            RefreshHighlight();
        }

        /// <summary>
        /// Re-applies the current filter text and keeps the scroll where it is - Refilter does the same but returns to the top.
        /// </summary>
        internal static void RefilterInPlace()
        {
            // Rows the category boxes now show are built first, so SetFilter can count them and show them.
            EnsureShownRows();
            InputField filter = s_filter;
            SetFilter(filter != null ? filter.text : string.Empty, false);
        }

        /// <summary>
        /// Reapplies the current filter text without rewriting it, keeping the caret, and returns the list to its top.
        /// </summary>
        internal static void Refilter()
        {
            EnsureShownRows();
            InputField filter = s_filter;
            SetFilter(filter != null ? filter.text : string.Empty, true);
        }

        private static void ClearFilter()
        {
            InputField filter = s_filter;
            if (filter == null)
            {
                return;
            }
            // The write skips onValueChanged so the list is filtered once, by Refilter, not twice.
            filter.SetTextWithoutNotify(string.Empty);
            Refilter();
        }

        private static void Select(string creature)
        {
            DisguiseCommand.ApplyCreature(creature, "gui");
            s_syncedCreature = DisguiseConfig.ConfigCreature.Value ?? string.Empty;   // the highlight only needs the player's write repainted, not the whole list walked again
            RefreshHighlight();
            GuiWindow.RefreshState();
        }

        /// <summary>
        /// Moves the highlight to the name the config holds now.
        /// </summary>
        private static void RefreshHighlight()
        {
            string current = DisguiseConfig.ConfigCreature.Value ?? string.Empty;
            GUIManager gui = GUIManager.Instance;
            for (int i = 0; i < s_rows.Count; i++)
            {
                GameObject row = s_rows[i];
                if (row == null || !row.activeSelf)
                {
                    continue;   // an unbuilt or hidden row needs no colour
                }
                Text label = row.GetComponentInChildren<Text>();
                if (label != null)
                {
                    // Matching ignores case, so a config value that differs from the row's name
                    // only in case still highlights that row.
                    label.color = string.Equals(s_names[i], current, StringComparison.OrdinalIgnoreCase) ? gui.ValheimOrange : gui.ValheimBeige;
                }
            }
        }

        private static readonly List<string> s_names = new List<string>();
        private static readonly List<PrefabKind> s_kinds = new List<PrefabKind>();
        private static readonly List<GameObject> s_rows = new List<GameObject>();
        private static string s_syncedCreature = string.Empty;
    }
}
