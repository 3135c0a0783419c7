/*
 * Exercises the disguise window, its pause menu line and the input block through simulated clicks,
 * key presses, typing and mouse moves, then reads back widgets, the body, config entries and the
 * block count. The constructor records the value of each static ConfigEntryBase field of
 * DisguiseConfig, and Dispose writes those values back, closes the window and menu, and releases
 * input, so every test starts from the same settings. Helpers find widgets by their shown text,
 * with any coloured suffix cut off. Each action is followed by a short PlayerLoop.Run so the
 * plugin's Update has handled it before the asserts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using Jotunn.GUI;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace Disguise.Tests
{
    /// <summary>The window, the pause menu entry and the input block, as Disguise.Update and the Menu patches drive them.</summary>
    public class GuiTests : IDisposable
    {
        /// <summary>
        /// Each entry paired with its value as found at construction; Dispose writes these back.
        /// </summary>
        private readonly List<(ConfigEntryBase, object)> m_saved;

        public GuiTests()
        {
            World.Start();
            // Public and non-public static fields are both read; fields of other types drop out at
            // OfType.
            m_saved = typeof(DisguiseConfig).GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                .Select(f => f.GetValue(null)).OfType<ConfigEntryBase>().Select(e => (e, e.BoxedValue)).ToList();
        }

        /// <summary>Each test leaves the window and the menu closed, the mouse and keys at rest, the settings as found.</summary>
        public void Dispose()
        {
            DisguiseGui.Hide();
            Menu.instance.Hide();
            foreach ((ConfigEntryBase entry, object value) in m_saved)
                entry.BoxedValue = value;
            // Mouse at zero and every key released, followed by a few frames, so no test inherits
            // a held W or a pointer over the window.
            Input.mousePosition = Vector3.zero;
            Input.ReleaseAll();
            PlayerLoop.Run(0.1f);
        }

        /// <summary>
        /// Root of the custom GUI; every widget lookup below starts from it unless given another
        /// root.
        /// </summary>
        private static GameObject Front => GUIManager.CustomGUIFront;

        private static void Open() => World.Run("disguise gui on");

        /// <summary>
        /// Keeps the text before the first " &lt;color", so "Greydwarf
        /// &lt;color=#FFD700&gt;★&lt;/color&gt;" reads as Greydwarf.
        /// </summary>
        private static string Shown(Component c) => c.GetComponentInChildren<Text>().text.Split(" <color")[0];

        /// <summary>
        /// First throws when no button has the label, which fails the calling test.
        /// </summary>
        private static Button Button(string label, GameObject root = null) =>
            (root ?? Front).GetComponentsInChildren<Button>().First(b => b.GetComponentInChildren<Text>() != null && Shown(b) == label);

        private static void Click(string label, GameObject root = null)
        {
            // The click goes straight to the button, whatever the mouse position.
            Button(label, root).OnPointerClick(new PointerEventData());
            PlayerLoop.Run(0.1f);
        }

        /// <summary>
        /// The key stays down for one frame, is released, and then frames run for the window or
        /// menu to react.
        /// </summary>
        private static void Press(KeyCode key)
        {
            Input.Press(key);
            PlayerLoop.Frame();
            Input.Release(key);
            PlayerLoop.Run(0.1f);
        }

        /// <summary>
        /// Fields are told apart by placeholder; nth picks between fields sharing one, so
        /// Field("Y", 1) is the second Y, which feeds the rotation.
        /// </summary>
        private static InputField Field(string placeholder, int nth = 0) =>
            Front.GetComponentsInChildren<InputField>().Where(f => ((Text)f.placeholder).text == placeholder).ElementAt(nth);

        private static void Type(InputField field, string text)
        {
            // The field is focused first, as typing into it would leave it.
            field.ActivateInputField();
            field.text = text;
            PlayerLoop.Run(0.1f);
        }

        /// <summary>
        /// Only buttons inside the scroll view's content count as rows.
        /// </summary>
        private static List<string> Rows() => Front.GetComponentInChildren<ScrollRect>().content.GetComponentsInChildren<Button>().Select(Shown).ToList();

        private static List<string> Texts() => Front.GetComponentsInChildren<Text>().Select(t => t.text).ToList();

        private static string[] MenuLines() => Menu.instance.m_root.GetComponentsInChildren<Button>().Select(Shown).ToArray();

        [Fact]
        public void CommandChordEscapeAndCloseOpenAndCloseTheWindow()
        {
            // A bare disguise gui toggles: the first call opens the window, the second closes it.
            Assert.StartsWith("[Disguise] Window opened: ", World.Run("disguise gui")[0]);
            Assert.True(DisguiseGui.IsOpen);
            Assert.Equal("[Disguise] Window closed.", World.Run("disguise gui")[0]);
            Open();
            Assert.True(DisguiseGui.IsOpen);
            World.Run("disguise gui off");
            Assert.False(DisguiseGui.IsOpen);
            Assert.Equal("Usage: disguise gui [on|off]", World.Run("disguise gui maybe")[0]);

            // The shortcut is set to F7 alone, so a single press toggles the window.
            DisguiseConfig.ConfigGuiKey.Value = new KeyboardShortcut(KeyCode.F7);
            Press(KeyCode.F7);
            Assert.True(DisguiseGui.IsOpen);
            // Escape closes the window and is used up there, so the pause menu must stay hidden.
            Press(KeyCode.Escape);
            Assert.False(DisguiseGui.IsOpen);
            Assert.False(Menu.instance.IsVisible());
            Press(KeyCode.F7);
            Click("Close");
            Assert.False(DisguiseGui.IsOpen);
        }

        [Fact]
        public void PauseMenuCarriesTheDisguiseLineUnderSettings()
        {
            // With no window open, Escape opens the pause menu instead.
            Press(KeyCode.Escape);
            Assert.True(Menu.instance.IsVisible());
            Assert.Equal(new[] { "Continue", "Settings", "Disguise", "Logout" }, MenuLines());
            // Keyboard navigation is relinked: down from Settings reaches Disguise, and down again
            // reaches Logout.
            Button settings = GameAccess.GetMenuSettingsButton(Menu.instance);
            Assert.Equal("Disguise", Shown(settings.navigation.selectOnDown));
            Assert.Equal("Logout", Shown(settings.navigation.selectOnDown.navigation.selectOnDown));

            DisguiseConfig.ConfigShowMenuEntry.Value = false;
            PlayerLoop.Run(0.1f);
            Assert.Equal(new[] { "Continue", "Settings", "Logout" }, MenuLines());
            DisguiseConfig.ConfigShowMenuEntry.Value = true;
            // After it is turned back on, the line must already be there, with no frame run in
            // between.
            Assert.Equal(new[] { "Continue", "Settings", "Disguise", "Logout" }, MenuLines());

            // Clicking the menu line closes the menu and opens the window in one step.
            Click("Disguise", Menu.instance.m_root);
            Assert.False(Menu.instance.IsVisible());
            Assert.True(DisguiseGui.IsOpen);
        }

        [Fact]
        public void ListFiltersByNameAndTheClickedRowIsWorn()
        {
            // Level 2 is set before opening, so the row clicked later is worn at that level.
            DisguiseConfig.ConfigCreatureLevel.Value = 2;
            Open();
            // Only four of the 16 prefabs show before any kind box is clicked, in name order.
            Assert.Equal(new[] { "Boar", "Goblin", "Greydwarf", "Player" }, Rows());
            Type(Field("filter (e.g. troll)"), "gob");
            Assert.Equal(new[] { "Goblin" }, Rows());
            Type(Field("filter (e.g. troll)"), "zzz");
            Assert.Empty(Rows());
            // An empty result shows a hint line instead of rows.
            Assert.Contains("no prefab matches the filter", Texts());
            Click("Clear");
            Assert.Equal(4, Rows().Count);

            Click("Boar");
            Assert.Equal("Boar", World.PrefabOf(World.Body));
            Assert.Equal(2, World.Body.GetInt(ZDOVars.s_level));
            // The worn row is coloured Valheim orange.
            Assert.Equal(GUIManager.Instance.ValheimOrange, Button("Boar").GetComponentInChildren<Text>().color);
        }

        [Fact]
        public void KindBoxesAllAndFavoritesChooseTheRows()
        {
            Open();
            Click("All");
            Assert.Equal(16, Rows().Count);
            // Clicking Creatures unticks that kind: Boar goes, GoblinClub stays, and both the
            // entry and the toggle at index 1 read off.
            Click("Creatures");
            Assert.DoesNotContain("Boar", Rows());
            Assert.Contains("GoblinClub", Rows());
            Assert.False(DisguiseConfig.ConfigShowCreatures.Value);
            Assert.False(Front.GetComponentsInChildren<Toggle>()[1].isOn);

            World.Run("disguise favorite Boar");
            Click("Favorites");
            Assert.Equal(new[] { "Boar" }, Rows());
        }

        [Fact]
        public void CommandButtonsRunTheirSubcommandsWithTheReplyOnTheStatusLine()
        {
            Open();
            // Add favorite acts on the current prefab, Greydwarf; its row gains the gold star, and
            // the command reply appears on the status line.
            Click("Add favorite");
            Assert.Equal("Greydwarf", DisguiseConfig.ConfigFavorites.Value);
            Assert.Equal("Greydwarf <color=#FFD700>★</color>", Button("Greydwarf").GetComponentInChildren<Text>().text);
            Assert.Contains("[Disguise] \"Greydwarf\" added to favorites.", Texts());
            Click("Remove favorite");
            Assert.Equal(string.Empty, DisguiseConfig.ConfigFavorites.Value);

            Click("Disable");
            Assert.False(DisguiseConfig.ConfigEnabled.Value);
            Assert.Contains(Texts(), t => t.StartsWith("[Disguise] Disabled"));
            Click("Enable");
            Assert.Contains("[Disguise] Disguise enabled.", Texts());
            Click("Refresh");
            Assert.Contains(Texts(), t => t.StartsWith("[Disguise] Observer refresh requested"));
            bool view = DisguiseConfig.ConfigSeeYourDisguise.Value;
            // Own view flips its entry and is clicked again to put it back.
            Click("Own view");
            Assert.NotEqual(view, DisguiseConfig.ConfigSeeYourDisguise.Value);
            Click("Own view");
            Click("Flight");
            Assert.True(FlightControl.IsFlying);
            Assert.Contains(Texts(), t => t.StartsWith("[Disguise] Flight ON"));
            Click("Flight");
            Assert.False(FlightControl.IsFlying);
        }

        [Fact]
        public void LevelButtonsStopAtOneAndNine()
        {
            Open();
            // At level 1 the minus button is disabled; Unity ignores OnPointerClick on a
            // non-interactable button, so the level stays 1.
            Assert.False(Button("-").interactable);
            Click("-");
            Assert.Equal(1, DisguiseConfig.ConfigCreatureLevel.Value);
            Click("+");
            Assert.Equal(2, DisguiseConfig.ConfigCreatureLevel.Value);
            // Setting 9 from the console must also lock the plus button.
            World.Run("disguise level 9");
            Assert.False(Button("+").interactable);
            Click("+");
            Assert.Equal(9, DisguiseConfig.ConfigCreatureLevel.Value);
            Click("-");
            Assert.Equal(8, DisguiseConfig.ConfigCreatureLevel.Value);
        }

        [Fact]
        public void BoxesWriteTheirEntriesAndTheListSetsWhoseWeapons()
        {
            Open();
            foreach ((string box, ConfigEntry<bool> entry) in new[]
            {
                ("Hide item sparkle", DisguiseConfig.ConfigHideItemSparkle), ("Show armor", DisguiseConfig.ConfigShowArmor),
                ("Show weapons", DisguiseConfig.ConfigShowWeapons), ("Hide from player list", DisguiseConfig.ConfigHideFromPlayerList),
                ("Fly with wheel", DisguiseConfig.ConfigFlyScrollWheel),
            })
            {
                bool before = entry.Value;
                // Each box click must flip its bool entry.
                Click(box);
                Assert.NotEqual(before, entry.Value);
            }
            Dropdown weapons = Front.GetComponentInChildren<Dropdown>();
            // The loop just turned Show weapons off (its file default is true), so the dropdown is
            // locked until the box is ticked again.
            Assert.False(weapons.interactable);
            Click("Show weapons");
            Assert.True(weapons.interactable);

            Click("Goblin");
            // Wearing Goblin lists the creature default, its two weapon prefabs, then Player;
            // index 2 is GoblinClub.
            Assert.Equal(new[] { "Creature default", "GoblinSpear", "GoblinClub", "Player" }, weapons.options.Select(o => o.text));
            // Setting value raises the dropdown's change event, which writes the chosen weapon
            // into WhoseWeapons.
            weapons.value = 2;
            Assert.Equal("GoblinClub", DisguiseConfig.ConfigWhoseWeapons.Value);
        }

        [Fact]
        public void FieldsSetThePoseAndTheFlightNumbers()
        {
            Open();
            Type(Field("X"), "1.5");
            Type(Field("Y", 1), "90");
            Type(Field("m/s"), "7");
            Type(Field("m"), "0.5");
            Assert.Equal(new Vector3(1.5f, 0f, 0f), PoseControl.Offset);
            Assert.Equal(new Vector3(0f, 90f, 0f), PoseControl.Euler);
            Assert.Equal(7f, DisguiseConfig.ConfigFlySpeed.Value);
            Assert.Equal(0.5f, DisguiseConfig.ConfigFlyScrollStep.Value);
            // The pose lives in PoseControl, not in a config entry that Dispose restores, so it is
            // reset here by hand.
            PoseControl.SetOffset(0f, 0f, 0f);
            PoseControl.SetRotation(0f, 0f, 0f);
        }

        [Fact]
        public void HelpLineAndPreviewFollowTheMouse()
        {
            Open();
            // Hovering a button puts its help sentence in the window.
            Button("Refresh").GetComponent<GuiHover>().OnPointerEnter(new PointerEventData());
            Assert.Contains("Read the costume and the list again from the network (disguise refresh).", Texts());
            Button("Boar").GetComponent<GuiRowHover>().OnPointerEnter(new PointerEventData());
            // Half a second gives the preview stage time to hold a copy of Boar; the window's
            // RawImage then shows the preview texture.
            PlayerLoop.Run(0.5f);
            Assert.NotNull(GameObject.Find("Disguise preview stage").transform.Find("Boar (Disguise copy)"));
            Assert.Same(CreaturePreview.Texture, Front.GetComponentInChildren<RawImage>().texture);
        }

        [Fact]
        public void DraggedPlaceIsSavedOnCloseAndOpenedAgain()
        {
            Open();
            // A drag by (120, -40) from the start position must be written as WindowX 120 and
            // WindowY -40 when the window is closed.
            Front.GetComponentInChildren<DragWindowCntrl>().OnDrag(new PointerEventData { delta = new Vector2(120f, -40f) });
            PlayerLoop.Run(0.1f);
            Click("Close");
            string file = File.ReadAllText(World.ConfigPath);
            Assert.Contains("WindowX = 120", file);
            Assert.Contains("WindowY = -40", file);
            Open();
            // Reopening places the window back at the saved anchored position.
            Assert.Equal(new Vector2(120f, -40f), ((RectTransform)Front.GetComponentInChildren<DragWindowCntrl>().transform).anchoredPosition);
        }

        [Fact]
        public void PlaceOffTheScreenIsPulledBackOnIt()
        {
            // Both coordinates are far off any screen.
            DisguiseConfig.ConfigWindowX.Value = 5000f;
            DisguiseConfig.ConfigWindowY.Value = -3000f;
            Open();
            Vector2 centre = Front.GetComponentInChildren<DragWindowCntrl>().transform.position;
            // The centre is pulled in to the screen width minus half the window width, and to half
            // the window height, which puts the window flush with the right and bottom edges.
            Assert.Equal(new Vector2(Screen.width - GuiWindow.Width / 2f, GuiWindow.Height / 2f), centre);
        }

        [Fact]
        public void MouseOnTheWindowOrTypingStopsWalkingAndTurning()
        {
            Transform you = Player.m_localPlayer.transform;
            Open();
            // The block is worked out in the plugin's Update, which may run after the player's.
            Input.mousePosition = new Vector3(960f, 540f);
            // The mouse is placed over the window, and frames run before the position and facing
            // are recorded.
            PlayerLoop.Run(0.1f);
            Vector3 at = you.position;
            Quaternion facing = you.rotation;
            // W stays held, and the mouse then moves while still over the window; neither walking
            // nor turning may happen.
            Input.Press(KeyCode.W);
            PlayerLoop.Run(0.5f);
            Input.mousePosition = new Vector3(1050f, 560f);
            PlayerLoop.Run(0.1f);
            Assert.Equal(at, you.position);
            Assert.Equal(facing, you.rotation);

            // With a focused field, the block holds even after the mouse leaves the window.
            Field("filter (e.g. troll)").ActivateInputField();
            Input.mousePosition = Vector3.zero;
            PlayerLoop.Run(0.5f);
            Assert.Equal(at, you.position);

            // After closing, the still-held W moves the player, and the next mouse move turns
            // them.
            Click("Close");
            PlayerLoop.Run(0.5f);
            Assert.NotEqual(at, you.position);
            Input.mousePosition = new Vector3(90f, 0f);
            PlayerLoop.Run(0.1f);
            Assert.NotEqual(facing, you.rotation);
            Input.mousePosition = Vector3.zero;
        }

        [Fact]
        public void InputBlockIsTakenOnceAndGivenBackOnce()
        {
            // The count is read first, since the block is shared with anything else that holds
            // one.
            int held = GUIManager.InputBlocks;
            Open();
            // A second open must not take a second block.
            Open();
            Assert.Equal(held + 1, GUIManager.InputBlocks);
            // Destroyed from outside, as a scene change does: the next Update gives the block back.
            UnityEngine.Object.Destroy(Front.GetComponentInChildren<DragWindowCntrl>().gameObject);
            PlayerLoop.Run(0.1f);
            Assert.False(DisguiseGui.IsOpen);
            Assert.Equal(held, GUIManager.InputBlocks);
            // Closing after the window is already gone must not give the block back a second time.
            World.Run("disguise gui off");
            Assert.Equal(held, GUIManager.InputBlocks);
        }
    }
}
