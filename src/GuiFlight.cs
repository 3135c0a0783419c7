using System;
using System.Globalization;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Disguise
{
    /// <summary>
    /// The flight band: the four flight chords spelled out in a caption, the wheel toggle, and the two flight numbers (speed and wheel step) - each box writes its config entry
    /// directly, and Sync follows changes made elsewhere.
    /// </summary>
    internal static class GuiFlight
    {
        private const float KeysWidth = 400f;
        private const float KeysHeight = 90f;
        private const int KeysFontSize = 16;

        private const float RowHeight = 36f;

        // The band's number line holds two captioned fields laid end to end across the panel -
        // a number's box width depends only on its label, so the second caption is placed from that.
        private const float SpeedLabelWidth = 104f;
        private const float StepLabelWidth = 84f;
        private const float FieldWidth = 64f;
        private const float ItemGap = 6f;

        private const string KeysHelp = "The four flight chords, read from the config when the window opens: on and off start the flight and land it, up and down climb and descend while held. " +
                                        "\"Not set\" means that chord never fires.";
        private const string WheelHelp = "Raise or lower the costume with the mouse wheel while the flight is on - one notch is the step below, and the camera zoom waits while the wheel flies. " +
                                         "On, the default; off gives the wheel back to the camera (FlyScrollWheel).";
        private const string SpeedHelp = "How fast a held climb or descent key moves, in metres per second - 5 by default (FlySpeed). A number, and a half-typed one keeps the value the field had.";
        private const string StepHelp = "Metres one notch of the wheel moves the costume while the box above is on - 0.2 by default (FlyScrollStep). " +
                                        "0 gives the wheel back to the camera, a negative value reverses climb and descent.";

        private static Text s_keys;

        // The toggle (FlyScrollWheel): applied off the last seen value, so a click's change is written once and an outside change once too - without writing back every frame.
        private static Toggle s_wheel;
        /// <summary>
        /// This is the wheel value already shown in the toggle. Sync compares the config with it,
        /// not with the toggle.
        /// </summary>
        private static bool s_wheelApplied;

        // The two number boxes (FlySpeed, FlyScrollStep); s_syncing keeps a value written into a box from being read back as an edit.
        private static InputField s_speed;
        private static InputField s_step;
        private static bool s_syncing;

        /// <summary>
        /// Whether one of the two number boxes owns the keyboard.
        /// </summary>
        internal static bool Focused => IsFocused(s_speed) || IsFocused(s_step);

        internal static void Build(Transform parent, float keysX, float keysY, float bandX, float wheelY, float fieldsY)
        {
            Forget();

            GUIManager gui = GUIManager.Instance;

            GameObject keys = GuiWindow.Label(gui, DescribeKeys(), parent, new Vector2(0.5f, 1f), new Vector2(keysX, keysY), gui.AveriaSerif, KeysFontSize, gui.ValheimBeige, KeysWidth, KeysHeight);
            Text keysText = keys.GetComponent<Text>();
            if (keysText != null)
            {
                // The four chord lines shrink from 16 down to 10 when they do not fit the 90 high
                // box.
                keysText.resizeTextForBestFit = true;
                keysText.resizeTextMaxSize = KeysFontSize;
                keysText.resizeTextMinSize = 10;
            }
            s_keys = keysText;
            GuiHelp.Watch(keys, KeysHelp);

            // The toggle takes the band's left edge, built like the category boxes.
            float toggleX = bandX;
            // Read before the toggle is built, so the first Sync finds no difference to apply.
            s_wheelApplied = DisguiseConfig.ConfigFlyScrollWheel.Value;
            s_wheel = GuiCategories.BuildBox(parent, ref toggleX, wheelY, "Fly with wheel", WheelHelp, s_wheelApplied, on =>
            {
                // Recorded before the config write, so Sync sees nothing new and does not push the
                // same value back into the toggle.
                s_wheelApplied = on;
                DisguiseConfig.ConfigFlyScrollWheel.Value = on;
            });

            // The boxes are pinned by their top edge. Half a row above fieldsY lines a box's
            // centre up with its caption's centre.
            float fieldTop = fieldsY + RowHeight / 2f;

            float captionX = bandX;
            BuildCaption(gui, parent, captionX, fieldsY, "Speed (m/s)", SpeedLabelWidth, SpeedHelp);
            float fieldX = captionX + SpeedLabelWidth + ItemGap;
            s_speed = BuildNumber(gui, parent, fieldX, fieldTop, "m/s", SpeedHelp);
            if (s_speed != null)
            {
                // The starting text is written before the listener is added, so it is never read
                // back as an edit.
                s_speed.text = Number(DisguiseConfig.ConfigFlySpeed.Value);
                s_speed.onValueChanged.AddListener(text => OnNumber(text, true));
            }

            captionX = fieldX + FieldWidth + ItemGap;
            BuildCaption(gui, parent, captionX, fieldsY, "Step (m)", StepLabelWidth, StepHelp);
            fieldX = captionX + StepLabelWidth + ItemGap;
            s_step = BuildNumber(gui, parent, fieldX, fieldTop, "m", StepHelp);
            if (s_step != null)
            {
                s_step.text = Number(DisguiseConfig.ConfigFlyScrollStep.Value);
                s_step.onValueChanged.AddListener(text => OnNumber(text, false));
            }
        }

        /// <summary>
        /// A caption left of its number box, centred on the row and carrying the box's help.
        /// </summary>
        private static void BuildCaption(GUIManager gui, Transform parent, float x, float centreY, string text, float width, string help)
        {
            // The label is placed by its centre, half its width right of x.
            GuiHelp.Watch(GuiWindow.Label(gui, text, parent, new Vector2(0f, 1f), new Vector2(x + width / 2f, centreY), gui.AveriaSerif, GuiFlight.KeysFontSize, gui.ValheimBeige, width, RowHeight), help);
        }

        private static InputField BuildNumber(GUIManager gui, Transform parent, float x, float top, string placeholder, string help)
        {
            // Pinned by its top-left corner, like the list's filter box.
            GameObject field = gui.CreateInputField(parent, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(x, top), InputField.ContentType.Standard, placeholder, 18, FieldWidth, RowHeight);
            RectTransform rect = field.GetComponent<RectTransform>();
            if (rect != null)
            {
                rect.pivot = new Vector2(0f, 1f);
                rect.anchoredPosition = new Vector2(x, top);
            }
            GuiHelp.Watch(field, help);
            return field.GetComponent<InputField>();
        }

        /// <summary>
        /// Drops the band's widgets, as the list and the help line are, so a fresh panel cannot carry the old ones.
        /// </summary>
        internal static void Forget()
        {
            s_keys = null;
            s_wheel = null;
            s_speed = null;
            s_step = null;
            // Cleared in case the flag was left set, so a fresh panel's edits are read.
            s_syncing = false;
        }

        /// <summary>
        /// Re-reads the chords, the toggle and the numbers, so changes made outside the window show up.
        /// </summary>
        internal static void Sync()
        {
            GuiText.Set(s_keys, DescribeKeys);

            Toggle wheel = s_wheel;
            if (wheel != null)
            {
                bool value = DisguiseConfig.ConfigFlyScrollWheel.Value;
                if (value != s_wheelApplied)
                {
                    s_wheelApplied = value;
                    // The write skips the toggle's callback, so an outside change is not written
                    // back to the config.
                    wheel.SetIsOnWithoutNotify(value);
                }
            }
            SyncField(s_speed, Number(DisguiseConfig.ConfigFlySpeed.Value));
            SyncField(s_step, Number(DisguiseConfig.ConfigFlyScrollStep.Value));
        }

        /// <summary>
        /// A number keeps the config value until the text parses - and the caret gets to finish a half-typed number without the flight jumping back between keystrokes.
        /// </summary>
        private static void OnNumber(string text, bool speed)
        {
            // A text that does not parse, such as a lone minus sign, leaves the config unchanged.
            if (s_syncing || !DisguiseCommand.TryParseCoordinate(text, out float value))
            {
                return;
            }
            if (speed)
            {
                DisguiseConfig.ConfigFlySpeed.Value = value;
            }
            else
            {
                DisguiseConfig.ConfigFlyScrollStep.Value = value;
            }
        }

        private static bool IsFocused(InputField field)
        {
            return field != null && field.isFocused;
        }

        private static void SyncField(InputField field, string text)
        {
            // A box being typed in is never overwritten, so the player's half-typed number
            // survives.
            if (field == null || field.isFocused)
            {
                return;
            }
            // Skipped when the text already matches, so an unchanged box is not rewritten every
            // frame.
            if (string.Equals(field.text, text, StringComparison.Ordinal))
            {
                return;
            }

            // Setting the text fires onValueChanged. The flag makes OnNumber ignore that echo.
            s_syncing = true;
            field.text = text;
            s_syncing = false;
        }

        private static string Number(float value)
        {
            // At most two decimals: 5 becomes "5", 0.2 becomes "0.2" and 1.237 becomes "1.24". The
            // decimal mark follows the current culture.
            return value.ToString("0.##", CultureInfo.CurrentCulture);
        }

        private static string DescribeKeys()
        {
            return "Flight on: " + GuiWindow.DescribeChord(DisguiseConfig.ConfigFlyEnableKey.Value) + "\n" +
                   "Flight off: " + GuiWindow.DescribeChord(DisguiseConfig.ConfigFlyDisableKey.Value) + "\n" +
                   "Flight up: " + GuiWindow.DescribeChord(DisguiseConfig.ConfigFlyUpKey.Value) + "\n" +
                   "Flight down: " + GuiWindow.DescribeChord(DisguiseConfig.ConfigFlyDownKey.Value);
        }
    }
}
