using System;
using UnityEngine;
using UnityEngine.SceneManagement;
using Jotunn.Managers;

namespace Disguise
{
    /// <summary>
    /// The draggable Disguise window: prefab list, creature preview, state line and
    /// command buttons.
    ///
    /// OFF BY DEFAULT - every way to open it (Tick -> GuiKey, "disguise gui") calls
    /// Show, so nothing exists until one of them runs. While the window is closed the
    /// only per-frame work is Heal, and no disguise state is looked at.
    /// </summary>
    internal static class DisguiseGui
    {
        // The window itself, its rect and the canvas it is drawn on.
        private static GameObject s_window;
        private static RectTransform s_rect;
        private static Canvas s_canvas;

        // True while the window holds the game's input block: taken by
        // HandMouseOver when the window opens, given back by ReleaseMouse, so the
        // reference-counted block is released exactly once.
        private static bool s_mouseHandedOver;

        // Where the panel stands (s_at) against the place last read from the config
        // file (s_config). While they differ, s_atDirty is set and SavePosition
        // writes s_at back to WindowX / WindowY. The dirty flag keeps an unchanged
        // window from writing the config file.
        private static Vector2 s_at;
        private static Vector2 s_config;
        private static bool s_atDirty;

        internal static bool IsOpen => s_window != null;

        // The frame Escape closed the window in, so other code reading the key in
        // that same frame can let it go, and one press does not close two things.
        private static int s_escapedFrame = -1;
        internal static bool EscapedThisFrame =>
            s_escapedFrame == Time.frameCount;

        // True while the mouse is over the window, or a text field has keyboard focus:
        // the keyboard patch lets the game read keys again then, so the player can type
        // into the filter without Valheim acting as if W, E or I had been pressed.
        internal static bool BlocksInput { get; private set; }

        /// <summary>
        /// Runs every frame: the shortcut opens and closes the window; the window-only
        /// work (list, categories, state, preview) runs only while it is open. Nothing
        /// runs on a dedicated server, where there is no game GUI.
        /// </summary>
        internal static void Tick()
        {
            try
            {
                // Reset before anything else, so a headless run, a closed window, or an exception
                // later in the frame leaves it false.
                BlocksInput = false;
                // Heal runs even before the headless check. While a window exists it returns at
                // once. While closed, the save and the release are no-ops after the first time.
                Heal();
                if (IsUnavailable())
                    return;

                // Toggle comes before the open block, so a window opened by this press is synced
                // in the same frame.
                if (FlightControl.ChordPressed(DisguiseConfig.ConfigGuiKey))
                    Toggle();

                if (IsOpen)
                {
                    RememberPosition();
                    GuiCreatureList.Sync();
                    GuiCategories.Sync();
                    GuiWindow.RefreshState();
                    GuiPreview.Tick();
                    CreaturePreview.Render();
                    // Worked out before the Escape check. If Escape then closes the window,
                    // DestroyWindow sets this back to false.
                    BlocksInput = PointerOnWindow() || GuiCreatureList.FilterFocused
                               || GuiPose.Focused || GuiFlight.Focused;

                    // Escape closes the window; the frame is remembered so the
                    // same press is not taken for anything else.
                    if (Input.GetKeyDown(KeyCode.Escape))
                    {
                        s_escapedFrame = Time.frameCount;
                        Hide();
                    }
                }
            }
            catch (Exception e)
            {
                Disguise.LogError($"GUI: {e}");
            }
        }

        /// <summary>
        /// When the window is gone - never opened, or destroyed from outside, e.g. by
        /// a scene change - saves its place, forgets the parts' state and hands the
        /// mouse back, so no stale state is left behind.
        /// </summary>
        private static void Heal()
        {
            // Unity's overloaded == makes a destroyed GameObject equal null. A window destroyed by
            // a scene change is therefore caught here as well.
            if (s_window != null)
                return;
            // The save reads s_at, taken on an earlier frame, not the rect, which may already be
            // destroyed.
            SavePosition();
            s_rect = null;
            s_canvas = null;
            GuiCreatureList.Forget();
            GuiCategories.Forget();
            GuiPreview.Forget();
            GuiPose.Forget();
            GuiFlight.Forget();
            GuiStatus.Forget();
            GuiHelp.Forget();
            CreaturePreview.Forget();
            ReleaseMouse();
        }

        // A dedicated server has no game GUI: the window is not available there.
        private static bool IsUnavailable() => GUIManager.IsHeadless();

        // Whether the mouse is over the window's rect. A ScreenSpaceOverlay canvas
        // takes no camera; any other render mode takes the canvas' own camera.
        private static bool PointerOnWindow()
        {
            RectTransform rect = s_rect;
            if (rect == null)
                return false;
            Canvas canvas = s_canvas;
            Camera camera = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? canvas.worldCamera : null;
            return RectTransformUtility.RectangleContainsScreenPoint(
                rect, Input.mousePosition, camera);
        }

        // One frame's bookkeeping of the panel's place: a change of WindowX /
        // WindowY in the config is put on the panel at once, and a panel standing
        // anywhere else than the config's place is marked to be saved.
        private static void RememberPosition()
        {
            RectTransform rect = s_rect;
            if (rect == null)
                return;
            Vector2 config = DisguiseConfig.WindowPlace;
            // A WindowX or WindowY changed while the window is open, for instance in
            // ConfigurationManager, moves the panel at once.
            if (config != s_config)
            {
                s_config = config;
                GuiWindow.Place(rect);
            }
            s_at = rect.anchoredPosition;
            // Example: with the config at 0/0 and the panel dragged to (120, -40), this is dirty,
            // and the close writes 120 and -40.
            s_atDirty = s_at != s_config;
        }

        // Runs from DestroyWindow and Heal: writes the place at once, so a close
        // keeps it.
        private static void SavePosition()
        {
            if (!s_atDirty)
                return;
            s_atDirty = false;
            DisguiseConfig.ConfigWindowX.Value = s_at.x;
            DisguiseConfig.ConfigWindowY.Value = s_at.y;
            // s_config follows the saved place, so the next RememberPosition sees no config change
            // and does not re-place the panel.
            s_config = s_at;
        }

        /// <summary>
        /// Opens the window; null on success, otherwise a one-line reason.
        /// </summary>
        internal static string Show()
        {
            // Already open: no second window is built and no second input block is taken.
            if (IsOpen)
                return null;
            try
            {
                if (IsUnavailable())
                    return "there is no GUI on a dedicated server.";
                GameObject parent = GUIManager.CustomGUIFront;
                // CustomGUIFront is null before the game GUI exists, for example in the main menu.
                if (parent == null)
                    return "the game GUI is not ready yet (main menu).";
                s_window = GuiWindow.Build(parent.transform);
                s_rect = s_window.GetComponent<RectTransform>();
                s_canvas = s_window.GetComponentInParent<Canvas>();
                // Taken only after Build and both lookups have succeeded. A failed open therefore
                // holds no block, and the release in DestroyWindow gives nothing back.
                HandMouseOver();
                Disguise.LogInfo("Window: opened.");
                return null;
            }
            catch (Exception e)
            {
                Disguise.LogError($"GUI: {e}");
                DestroyWindow();
                return "the window could not be created (see the BepInEx log).";
            }
        }

        internal static void Hide()
        {
            // The reference is kept before DestroyWindow clears it. Hide on a closed window still
            // runs DestroyWindow, but logs and destroys nothing.
            GameObject window = s_window;
            DestroyWindow();
            if (window != null)
            {
                Disguise.LogInfo("Window: closed.");
                UnityEngine.Object.Destroy(window);
            }
        }

        internal static void Toggle()
        {
            if (IsOpen)
            {
                Hide();
                return;
            }
            string failure = Show();
            if (failure != null)
                Disguise.LogInfo($"Window: {failure}");
        }

        internal static void Shutdown()
        {
            // A failure here is logged, not rethrown.
            try
            {
                DestroyWindow();
            }
            catch (Exception e)
            {
                Disguise.LogError($"GUI shutdown: {e}");
            }
        }

        // While the window is open the mouse is there to use it, so the game's input
        // is blocked through GUIManager.BlockInput. That block is reference-counted:
        // ReleaseMouse gives back exactly what this took, so every path that takes
        // the window down must end in it.
        private static void HandMouseOver()
        {
            // Outside the game scene no block is taken and the flag stays false, so the matching
            // release gives nothing back either.
            if (s_mouseHandedOver || !InGameScene())
                return;
            GUIManager.BlockInput(true);
            s_mouseHandedOver = true;
        }

        // Hands the mouse back: the counted release balancing HandMouseOver,
        // flag and all.
        private static void ReleaseMouse()
        {
            if (!s_mouseHandedOver)
                return;
            // The flag is cleared first, so a second call from Heal or DestroyWindow returns at
            // the top.
            s_mouseHandedOver = false;
            GUIManager.BlockInput(false);
        }

        // The input block is only taken in the game scene.
        private static bool InGameScene() => SceneManager.GetActiveScene().name == "main";

        private static void DestroyWindow()
        {
            // The place is saved before the references are cleared. SavePosition reads only s_at,
            // never the rect.
            SavePosition();
            s_window = null;
            s_rect = null;
            s_canvas = null;
            BlocksInput = false;
            GuiCreatureList.Forget();
            GuiCategories.Forget();
            GuiPreview.Forget();
            GuiPose.Forget();
            GuiFlight.Forget();
            GuiStatus.Forget();
            GuiHelp.Forget();
            CreaturePreview.Forget();
            ReleaseMouse();
        }
    }
}
