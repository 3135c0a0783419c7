/*
 * Builds and refreshes the disguise settings window. Build creates a draggable wood panel and
 * places it at the configured position, kept on screen. It then lays out the title row, state
 * line, command buttons, toggles, level row and weapons dropdown, and hands the category buttons,
 * creature list, pose block, preview, status, help and flight rows to their own builders. Static
 * fields hold the created controls and the last value each toggle or list shows, so RefreshState
 * can copy config changes made elsewhere onto the screen without firing any listener. Every button
 * goes through RunCommand, which runs the console subcommand and then calls RefreshState.
 */
using BepInEx.Configuration;
using Jotunn.Managers;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Disguise
{
    /// <summary>
    /// The built-in window: a title row, the state line, the category buttons,
    /// the creature list with its pose block and preview, and the rows of
    /// command buttons and toggles below. Every command button runs the same
    /// console command the console runs.
    /// </summary>
    internal static class GuiWindow
    {
        /// <summary>
        /// The panel size handed to CreateWoodpanel; Place clamps the panel using the resulting
        /// rect times its lossy scale.
        /// </summary>
        internal const float Width = 940f;
        internal const float Height = 850f;

        // Title row, drawn above the state line (-76).
        private const float TitleRowY = -34f;

        // The list and the selection block beside it.
        private const float ListX = 24f;
        /// <summary>
        /// The list's top-left corner and size; the pose block's top is ListY minus
        /// GuiCreatureList.BlockHeight(ListHeight) minus PoseGap.
        /// </summary>
        private const float ListY = -132f;
        private const float ListWidth = 400f;
        private const float ListHeight = 300f;

        // Gap between the list and the pose block below it.
        private const float PoseGap = 6f;

        // State readout, then the category buttons above the list.
        private const float StateY = -76f;
        /// <summary>
        /// 18 pixels above ListY, so the category buttons sit just over the list.
        /// </summary>
        private const float CategoryY = -114f;

        // The picture of the costume.
        private const float PreviewX = 25f;
        /// <summary>
        /// PreviewX is also the left edge that the command buttons and the level row start from.
        /// </summary>
        private const float PreviewY = -132f;

        private const float PreviewGap = 4f;

        // The command buttons: centres for [favorite][enable][refresh][own view][flight].
        private const int CommandCount = 5;
        private const float ButtonGap = 6f;
        private const float ButtonTop = -436f;
        private const float CommandHeight = 44f;
        /// <summary>
        /// ButtonY is the centre of the command row. With the 79.2-pixel width set in
        /// CommandButtons and ButtonGap between edges, five buttons span 5 * 79.2 + 4 * 6 = 420
        /// pixels, the same 420 the weapons row fills.
        /// </summary>
        private const float ButtonY = -458f;    // the command buttons
        /// <summary>
        /// Shared by the sparkle box, which starts further right, and the level row, which starts
        /// at PreviewX.
        /// </summary>
        private const float SparkleY = -504f;

        // The armor box, and the weapons box with its list.
        private const float ArmorY = -540f;
        /// <summary>
        /// The weapons row; the dropdown never gets narrower than WeaponsListMinWidth, however wide
        /// the box beside it is.
        /// </summary>
        private const float WeaponsY = -576f;
        private const float WeaponsListMinWidth = 150f;
        private const float WeaponsListHeight = 30f;
        /// <summary>
        /// The popup shows at most this many rows; longer lists scroll.
        /// </summary>
        private const int WeaponsListMaxRows = 6;
        /// <summary>
        /// Shown in place of the stored "Creature" entry; the stored entry itself never changes.
        /// </summary>
        private const string CreatureDefaultLabel = "Creature default";

        // The bottom strip: the player list box, then the flight rows.
        private const float OfflistY = -612f;
        /// <summary>
        /// Passed to GuiFlight.Build together with FlyKeysX and FlyKeysY.
        /// </summary>
        private const float FlyWheelY = -648f;
        private const float FlyFieldsY = -684f;
        private const float FlyKeysX = -246f;
        private const float FlyKeysY = -640f;

        // The level row.
        private const float LevelWordWidth = 60f;
        private const float LevelNumberWidth = 44f;
        private const float LevelItemGap = 4f;
        private const float LevelBandGap = 8f;
        private const float LevelRowWidth = 196f;

        /// <summary>
        /// Label texts of the state line and of the buttons whose wording depends on config;
        /// RefreshState rewrites them.
        /// </summary>
        private static Text s_power;
        private static Text s_favorite;
        private static Text s_level;

        /// <summary>
        /// The [-] and [+] buttons; SyncLevelButtons turns each one off at its bound.
        /// </summary>
        private static Button s_levelDown;
        private static Button s_levelUp;
        private static Text s_state;
        private static Toggle s_sparkle;
        /// <summary>
        /// Each *Applied field is the value its toggle last showed. RefreshState compares it with
        /// the config so SetIsOnWithoutNotify runs only when the value really changed.
        /// </summary>
        private static bool s_sparkleApplied;
        private static Toggle s_armor;
        private static bool s_armorApplied;
        private static Toggle s_weapons;
        private static bool s_weaponsApplied;
        private static Dropdown s_whose;
        /// <summary>
        /// The dropdown row last selected, compared with WhoseIndex on each refresh.
        /// </summary>
        private static int s_whoseApplied;
        private static Toggle s_offlist;
        private static bool s_offlistApplied;
        /// <summary>
        /// The stored entries behind the dropdown rows, in row order; WhoseAt maps a row index back
        /// to its entry.
        /// </summary>
        private static List<string> s_whoseOptions = new List<string>();
        /// <summary>
        /// The creature the list was last filled for; RefreshState refills the list when the
        /// configured creature differs.
        /// </summary>
        private static string s_whoseCreature = string.Empty;
        private const string WeaponsBoxHelp =
            "Draw the costume with weapons at all: ticked, its hands hold what the "
            + "list to the right picks; unticked, both hands are empty and YOUR held "
            + "items stay hidden from machines running no DLL too. Machines running "
            + "this DLL keep you in your own gear. Console: disguise weapons [on|off].";

        private const string WhoseHelp =
            "Whose weapons the costume is held with while the box to the left is "
            + "ticked: \"Creature default\", the default, is what a creature of that "
            + "prefab takes at spawn; a name in between FIXES both hands on it; "
            + "\"Player\" is yours. Console: disguise weapons <creature|player|weapon>.";

        private const string LevelHelp =
            "The level your costume is drawn at - the star levels of the creatures. "
            + "It is written into your ZDO for every machine to read (and kept in the "
            + "configuration, CreatureLevel).";

        // ----------------------------------------------------------------------
        // build
        // ----------------------------------------------------------------------
        internal static GameObject Build(Transform parent)
        {
            GUIManager gui = GUIManager.Instance;
            // Clears the references kept from a previous build so nothing writes to the old
            // panel's controls before the new ones exist.
            s_state = null;
            s_power = null;
            s_favorite = null;
            s_sparkle = null;
            s_armor = null;
            s_weapons = null;
            s_whose = null;
            s_offlist = null;
            s_whoseOptions = new List<string>();
            s_whoseCreature = string.Empty;

            // Centred anchors with a zero offset; Place then moves the panel to the configured
            // position.
            GameObject panel = gui.CreateWoodpanel(
                parent,
                new Vector2(0.5f, 0.5f),
                new Vector2(0.5f, 0.5f),
                Vector2.zero,
                Width,
                Height,
                draggable: true);
            RectTransform panelRect = panel.GetComponent<RectTransform>();
            if (panelRect != null)
                Place(panelRect);

            // ----- title row -----
            Label(gui, "Disguise", panel.transform, new Vector2(0.5f, 1f), new Vector2(-70f, TitleRowY), gui.AveriaSerifBold, 30, gui.ValheimOrange, 460f, 44f);

            // Anchored top-right, 72 pixels in from the right edge, on the title row.
            GameObject close = gui.CreateButton("Close", panel.transform, new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-72f, TitleRowY), 110f, 42f);
            Button closeButton = close.GetComponent<Button>();
            if (closeButton != null)
                closeButton.onClick.AddListener(DisguiseGui.Hide);
            GuiHelp.Watch(close, "Close the window - the chord written on the title row opens it again.");

            // The chord text is read once, when the label is built. Best fit lets a long chord
            // shrink from 16 to 10 points inside its 200 x 44 box.
            GameObject chord = Label(gui, "Open / close\n" + DescribeChord(), panel.transform, new Vector2(1f, 1f), new Vector2(-240f, TitleRowY), gui.AveriaSerif, 16, gui.ValheimBeige, 200f, 44f);
            Text chordText = chord.GetComponent<Text>();
            if (chordText != null)
            {
                chordText.resizeTextForBestFit = true;
                chordText.resizeTextMaxSize = 16;
                chordText.resizeTextMinSize = 10;
            }
            GuiHelp.Watch(chord, "The keys that call this window back and send it away - read from the config at every open, \"Not set\" while the chord is empty.");

            // ----- state readout -----
            GameObject stateObject = Label(gui, DescribeState(), panel.transform, new Vector2(0.5f, 1f), new Vector2(0f, StateY), gui.AveriaSerif, 20, gui.ValheimBeige, GuiMetrics.LineWidth, GuiMetrics.RowHeight);
            Text stateText = stateObject.GetComponent<Text>();
            if (stateText != null)
            {
                stateText.resizeTextForBestFit = true;
                stateText.resizeTextMaxSize = 20;
                stateText.resizeTextMinSize = 14;
            }
            s_state = stateText;
            GuiHelp.Watch(stateObject, "What is configured right now: the prefab, the disguise on or off, the flight with the height it lifts the costume by, and the size of that prefab in metres (left out while it has no mesh to measure).");

            // ----- category buttons above the list -----
            GuiCategories.Build(panel.transform, ListX, CategoryY);

            // ----- the list and the preview -----
            GuiCreatureList.Build(panel.transform, ListX, ListY, ListWidth, ListHeight);

            // The pose block starts below the whole list block; the height comes from
            // GuiCreatureList, not from ListHeight alone.
            GuiPose.Build(panel.transform, ListX, ListY - GuiCreatureList.BlockHeight(ListHeight) - PoseGap);
            GuiPreview.Build(panel.transform, PreviewX, PreviewY);

            // ----- the commands and the toggles -----
            CommandButtons(gui, panel.transform);
            // The boxes and the level row are built after the command buttons. The sparkle box
            // starts at x 699 on the same row as the level controls, so the two do not overlap.
            SparkleBox(panel.transform);
            ArmorBox(panel.transform);
            LevelRow(gui, panel.transform);
            GuiStatus.Build(panel.transform);
            GuiHelp.Build(panel.transform);
            OfflistBox(panel.transform);
            GuiFlight.Build(panel.transform, FlyKeysX, FlyKeysY, ListWidth + 95f,
                FlyWheelY, FlyFieldsY);
            // Built last, and its dropdown is then moved to the last sibling, so it draws over
            // every control built before it.
            WeaponsRow(gui, panel.transform);

            return panel;
        }

        private static void SparkleBox(Transform parent)
        {
            s_sparkleApplied = DisguiseConfig.ConfigHideItemSparkle.Value;
            // The box's left x; BuildBox takes the cursor by reference.
            float cursor = 699f;
            s_sparkle = GuiCategories.BuildBox(parent, ref cursor, SparkleY,
                "Hide item sparkle",
                "Takes the shimmer off an item costume on THIS machine - your own "
                + "costume and the picture above; what another machine draws is "
                + "never touched.", s_sparkleApplied, on =>
                {
                    // The applied value is set before the config is written, so a RefreshState run
                    // after this sees no difference and leaves the toggle alone. The same pattern
                    // is used in the armor, offlist and weapons listeners.
                    s_sparkleApplied = on;
                    DisguiseConfig.ConfigHideItemSparkle.Value = on;
                });
        }

        private static void ArmorBox(Transform parent)
        {
            s_armorApplied = DisguiseConfig.ConfigShowArmor.Value;
            // Armor, offlist and weapons all start at 495, forming one right-hand column.
            float cursor = 495f;
            s_armor = GuiCategories.BuildBox(parent, ref cursor, ArmorY,
                "Show armor",
                "Draw the costume with the ARMOR a creature of that prefab is born "
                + "with: on, the default, is how it stands in the world, off draws "
                + "it bare - its WEAPON is the row below. Machines running no DLL "
                + "read the gear from your ZDO; this DLL keeps YOU in your own "
                + "gear. Console: disguise armor.", s_armorApplied, on =>
                {
                    s_armorApplied = on;
                    DisguiseConfig.ConfigShowArmor.Value = on;
                });
        }

        private static void OfflistBox(Transform parent)
        {
            s_offlistApplied = DisguiseConfig.ConfigHideFromPlayerList.Value;
            float cursor = 495f;   // the right column of the strip
            s_offlist = GuiCategories.BuildBox(parent, ref cursor, OfflistY,
                "Hide from player list",
                "Take YOUR line out of the player list every other game receives: "
                + "their F2 Players and count, their session list, their map pins - "
                + "your own F2 too. It travels in your ZDO like the fake map "
                + "position; the server must run this DLL, vanilla clients need "
                + "none. Console: disguise offlist.",
                s_offlistApplied,
                on =>
                {
                    s_offlistApplied = on;
                    DisguiseConfig.ConfigHideFromPlayerList.Value = on;
                });
        }

        // The weapons box with the list of whose weapons beside it; the list
        // only takes input while the box is ticked.
        private static void WeaponsRow(GUIManager gui, Transform parent)
        {
            float cursor = 495f;
            // The box's left edge. After BuildBox, cursor - boxX is the box's width.
            float boxX = cursor;
            s_weaponsApplied = DisguiseConfig.ConfigShowWeapons.Value;
            s_weapons = GuiCategories.BuildBox(parent, ref cursor, WeaponsY,
                "Show weapons", WeaponsBoxHelp, s_weaponsApplied, on =>
                {
                    s_weaponsApplied = on;
                    DisguiseConfig.ConfigShowWeapons.Value = on;
                    // The dropdown only takes input while weapons are shown, so its interactable
                    // state follows the box straight away.
                    SyncWhoseList();
                });

            // The list takes what is left of the 420-pixel row after the box.
            float listWidth = Mathf.Max(
                WeaponsListMinWidth,
                420f - (cursor - boxX));
            // Anchored top-left with x as the dropdown's centre, so cursor + listWidth / 2 puts
            // its left edge where the box ended.
            GameObject whoseObject = gui.CreateDropDown(
                parent,
                new Vector2(0f, 1f),
                new Vector2(0f, 1f),
                new Vector2(cursor + listWidth * 0.5f, WeaponsY),
                16,
                listWidth,
                WeaponsListHeight);
            GuiHelp.Watch(whoseObject, WhoseHelp);
            Dropdown whose = whoseObject.GetComponent<Dropdown>();
            if (whose != null)
            {
                // The chosen row becomes the command argument, e.g. "weapons Creature", "weapons
                // Player" or "weapons " followed by a weapon name; RunCommand then refreshes the
                // window.
                whose.onValueChanged.AddListener(index =>
                    RunCommand("weapons " + WhoseAt(index)));
                s_whose = whose;
                // FillWhose sets the selection without notifying, so building the list never runs
                // a command.
                FillWhose(whose);
            }
            // Sets the starting interactable state from the config, since the box listener has not
            // fired yet.
            SyncWhoseList();
            whoseObject.transform.SetAsLastSibling();
        }

        private static void SyncWhoseList()
        {
            Dropdown whose = s_whose;
            if (whose != null)
                whose.interactable = DisguiseConfig.ConfigShowWeapons.Value;
        }

        // "Creature", the weapons the creature takes at spawn, then "Player".
        private static List<string> WhoseOptions()
        {
            // The order is: "Creature" first, then the prefab's spawn weapons, then "Player". A
            // prefab with two spawn weapons gives four rows.
            List<string> options = new() { "Creature" };
            foreach (string weapon in GearSkin.Weapons(PrefabResolver.CreaturePrefab()))
                options.Add(weapon);
            options.Add("Player");
            return options;
        }

        private static void FillWhose(Dropdown list)
        {
            // Runs before the options and the selected index are read, so both are worked out
            // against the config as it stands after that call.
            DisguiseConfig.ReconcileWhoseWeapons();
            // A null creature is stored as empty, which is what RefreshState compares against.
            s_whoseCreature = DisguiseConfig.ConfigCreature.Value ?? string.Empty;
            s_whoseOptions = WhoseOptions();
            // The popup is sized for the new row count before the options are replaced.
            ShapeTemplate(list, s_whoseOptions.Count);
            list.ClearOptions();
            list.AddOptions(WhoseLabels());
            s_whoseApplied = WhoseIndex();
            // No notification is sent, so refilling never sends a weapons command.
            list.SetValueWithoutNotify(s_whoseApplied);
            list.RefreshShownValue();
        }

        // The stored entry stays "Creature" - only the label shown differs,
        // so a row reads plainly.
        private static List<string> WhoseLabels()
        {
            List<string> labels = new(s_whoseOptions);
            // The match ignores case, so a stored "creature" is relabelled as well.
            if (labels.Count > 0
                && string.Equals(labels[0], "Creature",
                    System.StringComparison.OrdinalIgnoreCase))
            {
                labels[0] = CreatureDefaultLabel;
            }
            return labels;
        }

        // One row per weapon: resize the popup to its rows, cap the visible
        // rows at six so the list scrolls, let the names fit their row, and
        // hide the template's own toggle cube.
        private static void ShapeTemplate(Dropdown list, int rows)
        {
            RectTransform template = list.template;
            if (template == null)
                return;
            // The popup is 30 pixels per row, clamped to 1–6 rows: 4 rows give 120 pixels, 10 rows
            // give 180 and scroll.
            template.SetSizeWithCurrentAnchors(
                RectTransform.Axis.Vertical,
                WeaponsListHeight * Mathf.Clamp(rows, 1, WeaponsListMaxRows));
            Transform item = template.Find("Viewport/Content/Item");
            // The item row, and the text set below, are fixed at 30 pixels, the same height as the
            // closed list.
            if (item != null && item is RectTransform itemRect)
                itemRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, WeaponsListHeight);
            if (template.Find("Viewport/Content") is RectTransform content)
                content.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, WeaponsListHeight);
            if (list.itemText != null)
            {
                list.itemText.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, WeaponsListHeight);
                // Long weapon names run past the edge instead of wrapping onto a second line
                // inside a 30-pixel row.
                list.itemText.horizontalOverflow = HorizontalWrapMode.Overflow;
            }
            if (list.captionText != null)
                list.captionText.horizontalOverflow = HorizontalWrapMode.Overflow;
            Toggle itemToggle = item != null ? item.GetComponent<Toggle>() : null;
            if (itemToggle != null && itemToggle.targetGraphic is Image cube)
            {
                // The toggle's graphic is made transparent rather than disabled.
                cube.enabled = true;
                cube.color = Color.clear;
            }
        }

        private static int WhoseIndex()
        {
            // The match ignores case. A stored value that matches no row selects row 0, the
            // creature default.
            string whose = DisguiseConfig.ConfigWhoseWeapons.Value;
            for (int i = 0; i < s_whoseOptions.Count; i++)
            {
                if (string.Equals(s_whoseOptions[i], whose, System.StringComparison.OrdinalIgnoreCase))
                    return i;
            }
            return 0;
        }

        /// <summary>
        /// An index outside the list falls back to "Creature".
        /// </summary>
        private static string WhoseAt(int index) =>
            index >= 0 && index < s_whoseOptions.Count
                ? s_whoseOptions[index]
                : "Creature";

        // The star-level control on the sparkle row: the word LEVEL, then [-],
        // the number and [+]. Each button runs the level command one step away
        // from the configured level.
        private static void LevelRow(GUIManager gui, Transform parent)
        {
            // Worked from PreviewX 25: the word centres at 55, [-] at 109, the number at 155 and
            // [+] at 201. Each step adds the previous item's width plus the 4-pixel gap.
            const float buttonSize = 40f;
            float start = PreviewX;
            float labelX = start + LevelWordWidth * 0.5f;
            float buttonsStart = start + (LevelWordWidth + LevelItemGap);
            float minusX = buttonsStart + buttonSize * 0.5f;
            float numberStart = buttonsStart + (buttonSize + LevelItemGap);
            float numberX = numberStart + LevelNumberWidth * 0.5f;
            float plusX = numberStart + (LevelNumberWidth + LevelItemGap) + buttonSize * 0.5f;

            // Each button asks for the configured level plus or minus one. The level buttons
            // themselves never check the range; SyncLevelButtons disables them at the bounds.
            s_levelUp = ButtonOf(Command(gui, parent, "+", "One level more (disguise level <1-9>): 2 and 3 are the starred creatures - another skin where the prefab has one, a star, and the health of a real creature of that level. It stops at 9, where the vanilla spawn command stops.",
                plusX, buttonSize, SparkleY, buttonSize,
                () => RunCommand(string.Format("level {0}", DisguiseConfig.ConfigCreatureLevel.Value + 1))));

            // The number's Text is kept in s_level so RefreshState can show the new level after a
            // command.
            GameObject number = Label(gui, DescribeLevel(), parent, new Vector2(0.5f, 1f),
                new Vector2(numberX, SparkleY), gui.AveriaSerif, 16, gui.ValheimBeige, LevelNumberWidth, buttonSize);
            s_level = number.GetComponent<Text>();
            GuiHelp.Watch(number, LevelHelp);

            s_levelDown = ButtonOf(Command(gui, parent, "-", "One level less (disguise level <n>): level 1 is the plain creature, with no skin of its own above the base look.",
                minusX, buttonSize, SparkleY, buttonSize,
                () => RunCommand(string.Format("level {0}", DisguiseConfig.ConfigCreatureLevel.Value - 1))));

            GuiHelp.Watch(
                Label(gui, "Level", parent, new Vector2(0.5f, 1f),
                    new Vector2(labelX, SparkleY), gui.AveriaSerif, 16, gui.ValheimBeige,
                    LevelWordWidth, buttonSize),
                LevelHelp);
        }

        /// <summary>
        /// Command returns the label Text, so the Button is found again through the label's
        /// parents; a null label gives a null button.
        /// </summary>
        private static Button ButtonOf(Text label) =>
            label != null ? label.GetComponentInParent<Button>() : null;

        private static string DescribeLevel() => DisguiseConfig.ConfigCreatureLevel.Value.ToString();

        // ----------------------------------------------------------------------
        // placement
        // ----------------------------------------------------------------------
        // Puts the panel where the configuration says and keeps it on screen.
        internal static void Place(RectTransform panel)
        {
            // The configured position is applied first, then the panel's world position is
            // clamped. A 940-pixel-wide panel at scale 1 on a 1920-pixel screen keeps its x
            // between 470 and 1450.
            panel.anchoredPosition = DisguiseConfig.WindowPlace;

            Vector2 position = panel.position;
            Rect bounds = panel.rect;
            Vector2 scale = panel.lossyScale;
            float halfWidth = bounds.width * 0.5f * scale.x;
            float halfHeight = bounds.height * 0.5f * scale.y;
            Vector2 clamped = new(
                Mathf.Clamp(position.x, halfWidth, Screen.width - halfWidth),
                Mathf.Clamp(position.y, halfHeight, Screen.height - halfHeight));
            // The position is written only when the clamp actually moved the panel.
            if (clamped != position)
                panel.position = clamped;
        }

        // The row of command buttons, left to right from the preview's edge.
        private static void CommandButtons(GUIManager gui, Transform parent)
        {
            // The label best-fit step in Command shrinks long labels to fit this narrow width.
            float width = 79.2f;
            float centreX = PreviewX + width * 0.5f;
            // Favorite and enable keep their label Text because their wording flips with the
            // config; the other three buttons keep fixed labels.
            s_favorite = Command(gui, parent, DescribeFavorite(),
                "Mark the prefab named on the line above, or take the mark off - favorites are what the Favorites box shows (disguise favorite).",
                centreX, width, ButtonY, CommandHeight, ToggleFavorite);
            centreX += width + ButtonGap;

            s_power = Command(gui, parent, DescribePower(),
                "Turn the disguise on for everyone - your ZDO then carries the configured prefab instead of your viking - or stop it (disguise enable / disable).",
                centreX, width, ButtonY, CommandHeight, TogglePower);
            centreX += width + ButtonGap;

            Command(gui, parent, "Refresh", "Read the costume and the list again from the network (disguise refresh).", centreX, width, ButtonY, CommandHeight, () => RunCommand("refresh"));
            centreX += width + ButtonGap;

            Command(gui, parent, "Own view", "Draw the costume on YOUR screen instead of your viking - purely local, no machine is told anything (SeeYourDisguise, disguise view).", centreX, width, ButtonY, CommandHeight, () => RunCommand("view"));
            centreX += width + ButtonGap;

            Command(gui, parent, "Flight", "Raise the costume for everyone who draws you, up to 100 m - your own body stays on the ground (disguise fly).", centreX, width, ButtonY, CommandHeight, () => RunCommand("fly"));
        }

        private static Text Command(GUIManager gui, Transform parent, string label, string help, float centreX, float width, float centreY, float height, UnityEngine.Events.UnityAction onClick)
        {
            GameObject button = gui.CreateButton(label, parent, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(centreX, centreY), width, height);
            GuiHelp.Watch(button, help);
            Button b = button.GetComponent<Button>();
            if (b != null)
                b.onClick.AddListener(onClick);
            // Best fit can shrink the label from its own font size down to 10 points, never grow
            // it. The Text is returned so callers can relabel the button.
            Text labelText = button.GetComponentInChildren<Text>();
            if (labelText != null)
            {
                labelText.resizeTextForBestFit = true;
                labelText.resizeTextMaxSize = labelText.fontSize;
                labelText.resizeTextMinSize = 10;
            }
            return labelText;
        }

        // ----------------------------------------------------------------------
        // command pieces
        // ----------------------------------------------------------------------
        private static void RunCommand(string sub)
        {
            // Every command, from any button or list, is followed by a full refresh, so labels,
            // toggles and the list match whatever the command changed.
            DisguiseCommand.Run(sub);
            RefreshState();
        }

        /// <summary>
        /// The button label from DescribePower always names the action this runs: "Disable" while
        /// enabled, otherwise "Enable".
        /// </summary>
        private static void TogglePower() =>
            RunCommand(DisguiseConfig.ConfigEnabled.Value ? "disable" : "enable");

        private static void ToggleFavorite() => RunCommand("favorite");

        internal static void RefreshState()
        {
            // Each text is rebuilt from its describer; before Build the references are null.
            GuiText.Set(s_state, DescribeState);
            GuiText.Set(s_power, DescribePower);
            GuiText.Set(s_favorite, DescribeFavorite);
            GuiText.Set(s_level, DescribeLevel);
            // Runs after the level text so the buttons match the level just shown.
            SyncLevelButtons();

            // Values written elsewhere - the console, for one - must reach the
            // screen even though no control here fired.
            Toggle sparkle = s_sparkle;
            if (sparkle != null)
            {
                bool applied = DisguiseConfig.ConfigHideItemSparkle.Value;
                if (applied != s_sparkleApplied)
                {
                    s_sparkleApplied = applied;
                    sparkle.SetIsOnWithoutNotify(applied);
                }
            }

            Toggle armor = s_armor;
            if (armor != null)
            {
                bool applied = DisguiseConfig.ConfigShowArmor.Value;
                if (applied != s_armorApplied)
                {
                    s_armorApplied = applied;
                    armor.SetIsOnWithoutNotify(applied);
                }
            }

            Toggle weapons = s_weapons;
            if (weapons != null)
            {
                bool applied = DisguiseConfig.ConfigShowWeapons.Value;
                if (applied != s_weaponsApplied)
                {
                    s_weaponsApplied = applied;
                    weapons.SetIsOnWithoutNotify(applied);
                    // When the box changes outside the window, the dropdown's interactable state
                    // must follow it too.
                    SyncWhoseList();
                }
            }

            Toggle offlist = s_offlist;
            if (offlist != null)
            {
                bool applied = DisguiseConfig.ConfigHideFromPlayerList.Value;
                if (applied != s_offlistApplied)
                {
                    s_offlistApplied = applied;
                    offlist.SetIsOnWithoutNotify(applied);
                }
            }

            Dropdown whose = s_whose;
            if (whose != null)
            {
                // A changed creature has other weapons - refill the list
                // before working out which row is selected.
                if (!string.Equals(DisguiseConfig.ConfigCreature.Value, s_whoseCreature,
                        System.StringComparison.Ordinal))
                {
                    FillWhose(whose);
                }
                // Recomputed on every refresh, because a weapons command can change the selection
                // without changing the creature.
                int index = WhoseIndex();
                if (index != s_whoseApplied)
                {
                    s_whoseApplied = index;
                    whose.SetValueWithoutNotify(index);
                    whose.RefreshShownValue();
                }
            }

            // The pose and flight blocks bring their own controls up to date after this window's.
            GuiPose.Sync();
            GuiFlight.Sync();
        }

        // The buttons stop at levels 1 and 9.
        private static void SyncLevelButtons()
        {
            Button down = s_levelDown;
            Button up = s_levelUp;
            // Both are null until LevelRow has run.
            if (down == null && up == null)
                return;
            int level = DisguiseConfig.ConfigCreatureLevel.Value;
            if (down != null)
                down.interactable = level > DisguiseConfig.LevelMin;
            if (up != null)
                up.interactable = level < DisguiseConfig.LevelMax;
        }

        // ----------------------------------------------------------------------
        // text
        // ----------------------------------------------------------------------
        internal static GameObject Label(GUIManager gui, string text, Transform parent, Vector2 anchor, Vector2 position, Font font, int fontSize, Color color, float width, float height)
        {
            // Jotunn text with a black outline and no content size fitter, centred inside its
            // fixed width and height.
            GameObject label = gui.CreateText(text, parent, anchor, anchor, position, font, fontSize, color, true, Color.black, width, height, false);
            Text canvasText = label.GetComponent<Text>();
            if (canvasText != null)
                canvasText.alignment = TextAnchor.MiddleCenter;
            return label;
        }

        private static string DescribeState()
        {
            // Builds a line such as "Prefab: name   -   disguise on   -   Flight off   height:
            // 0.0", with the size appended when there is one.
            string prefab = PrefabResolver.PrefabName(PrefabResolver.CreaturePrefabHash);
            string power = DisguiseConfig.ConfigEnabled.Value ? "on" : "off";
            string flight = FlightControl.IsFlying ? "on" : "off";
            string state = "Prefab: " + prefab + "   -   disguise " + power + "   -   Flight " + flight + "   height: " + FlightHeight();
            Vector3 size = PrefabResolver.CreatureSize();
            // A zero vector means no size could be measured, so the size part is left out.
            if (size.sqrMagnitude > 0f)
                state += string.Format("   -   size {0:0.0} x {1:0.0} x {2:0.0} m", size.x, size.y, size.z);
            return state;
        }

        private static string FlightHeight()
        {
            // While not flying the height reads 0.0, whatever FlightControl.Height holds.
            float height = FlightControl.IsFlying ? FlightControl.Height : 0f;
            return string.Format("{0:0.0}", height);
        }

        private static string DescribePower() =>
            DisguiseConfig.ConfigEnabled.Value ? "Disable" : "Enable";

        private static string DescribeFavorite()
        {
            string favorite = DisguiseConfig.ConfigCreature.Value ?? string.Empty;
            // An empty creature always gives "Add favorite", without asking PrefabFavorites.
            return favorite.Length > 0 && PrefabFavorites.Contains(favorite)
                ? "Remove favorite"
                : "Add favorite";
        }

        private static string DescribeChord() => DescribeChord(DisguiseConfig.ConfigGuiKey.Value);

        internal static string DescribeChord(KeyboardShortcut shortcut)
        {
            // A shortcut with no main key reads "Not set", whatever modifiers it holds.
            if (shortcut.MainKey == KeyCode.None)
                return "Not set";
            // The main key comes first, then each modifier in the shortcut's order. For example,
            // F7 with LeftControl gives "F7 + LeftControl".
            string result = shortcut.MainKey.ToString();
            foreach (KeyCode modifier in shortcut.Modifiers)
            {
                if (modifier != KeyCode.None)
                    result += " + " + modifier;
            }

            return result;
        }
    }
}
