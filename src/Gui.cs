using System;
using System.Globalization;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Color = UnityEngine.Color;
using Object = UnityEngine.Object;

namespace Disguise;

/// <summary>
/// Writes a label's text only when it changes.
/// </summary>
internal static class GuiText
{
    internal static void Set(Text label, string value)
    {
        // The ordinal compare skips the assignment for callers that set the same text every frame.
        if (label == null || string.Equals(label.text, value, StringComparison.Ordinal))
        {
            return;
        }
        label.text = value;
    }

    internal static void Set(TMP_Text label, string value)
    {
        if (label == null || string.Equals(label.text, value, StringComparison.Ordinal))
        {
            return;
        }
        label.text = value;
    }

    internal static void Set(Text label, Func<string> value)
    {
        // The text is built only when there is a label to receive it.
        if (label == null)
        {
            return;
        }
        Set(label, value());
    }
}

/// <summary>
/// The panel's one-line status text: the hint until a command button writes its answer - the
/// first answer stays until the line is cleared.
/// </summary>
internal static class GuiStatus
{
    private const string Hint = "Click a row: the creature is set and applied at once - the same as \"disguise set <name>\".";
    private const float StatusY = 106f;
    private const float StatusHeight = 44f;

    private static Text? s_line;
    private static bool s_written;

    internal static void Build(Transform parent)
    {
        GUIManager gui = GUIManager.Instance;
        s_written = false;
        GameObject label = GuiWindow.Label(
            gui, Hint, parent, new Vector2(0.5f, 0f), new Vector2(0f, StatusY),
            gui.AveriaSerif, 16, gui.ValheimBeige, GuiMetrics.LineWidth, StatusHeight);
        s_line = label.GetComponent<Text>();
        GuiHelp.Watch(label, "The answer of the last command button - the \"click a row\" hint while none has been pressed yet, and the notes a command goes on printing after its headline stay in the console.");
    }

    internal static void Clear()
    {
        s_written = false;
    }

    internal static void Show(string text)
    {
        Text? label = s_line;
        // Only the first answer after Build or Clear is written, and later ones are dropped. Clear
        // does not restore the hint, so the old answer stays visible until the next one replaces
        // it.
        if (label == null || s_written)
        {
            return;
        }
        label.text = text;
        s_written = true;
    }

    internal static void Forget()
    {
        // With the label dropped, Show does nothing once the panel is gone.
        s_line = null;
        s_written = false;
    }
}

/// <summary>
/// What the preview shows (see <c>CreaturePreview</c>): the creature the pointer last rested on,
/// else the configured one. Redrawn once the pointer comes to rest, and again when an option
/// that changes the shown creature's look changes.
/// </summary>
internal static class GuiPreview
{
    private static string s_hovered = string.Empty;

    private static string s_pending = string.Empty;
    private static string s_shown = string.Empty;
    private static float s_dueAt;

    /// <summary>
    /// The settings the shown picture was drawn with - see <see cref="Tick"/>.
    /// </summary>
    private static bool s_shownSparkle;
    private static bool s_shownOption;
    private static int s_shownLook;
    private static int s_shownLookOption;
    private static string s_shownFixedChoice = null!;
    private static int s_shownWeapon;
    private static int s_shownLevel;

    /// <summary>
    /// How long the pointer rests before the picture is drawn again.
    /// </summary>
    private const float HoverDelay = 0.15f;

    private static RawImage? s_image;

    /// <summary>
    /// Builds the picture into the window's content.
    /// </summary>
    internal static void Build(Transform parent, float x, float y)
    {
        // This clears state left by an earlier window, so the new picture starts hidden with
        // nothing shown.
        Forget();
        GameObject frame = new GameObject("Disguise preview",
            typeof(RectTransform), typeof(CanvasRenderer), typeof(RawImage));
        RectTransform frameRect = frame.GetComponent<RectTransform>();
        frameRect.SetParent(parent, false);
        frameRect.anchorMin = new Vector2(0.5f, 1f);
        frameRect.anchorMax = new Vector2(0.5f, 1f);
        // The anchor is the parent's top middle and the pivot is top-left, so (x, y) places the
        // picture's top-left corner relative to that point.
        frameRect.pivot = new Vector2(0f, 1f);
        frameRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, CreaturePreview.PictureWidth);
        frameRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, CreaturePreview.PictureHeight);
        frameRect.anchoredPosition = new Vector2(x, y);
        RawImage image = frame.GetComponent<RawImage>();
        image.raycastTarget = true;

        // nothing to draw yet - hidden, not left white
        image.enabled = false;
        // RawImage multiplies its texture by this colour, so white draws the render untinted.
        image.color = Color.white;
        GuiHelp.Watch(frame, "What the costume looks like now: the last row the pointer was on, else the configured one - it turns while the pointer leaves it alone.");
        s_image = image;
    }

    /// <summary>
    /// Names the creature a row stands for, without yet drawing it: the picture follows once the
    /// pointer comes to rest - see <see cref="Tick"/>.
    /// </summary>
    internal static void WatchRow(GameObject row, string creature)
    {
        // An existing marker is reused, so a row watched twice keeps one handler that holds the
        // latest creature.
        if (!row.TryGetComponent(out GuiRowHover hover))
        {
            hover = row.AddComponent<GuiRowHover>();
        }
        hover.Creature = creature;
    }

    /// <summary>
    /// Points at a row's creature.
    /// </summary>
    internal static void Hover(string creature)
    {
        s_hovered = creature;
    }

    /// <summary>
    /// The creature the picture stands for - the row the pointer was on, else the configured one.
    /// </summary>
    internal static string Current()
    {
        // Leaving a row never clears the hovered name, so the picture stays on the last row until
        // Forget. An empty or null configured creature gives an empty name.
        return s_hovered.Length > 0 ? s_hovered : DisguiseConfig.ConfigCreature.Value ?? string.Empty;
    }

    /// <summary>
    /// Draws the current creature once the pointer has rested on it, and shows the drawing while
    /// there is one.
    /// </summary>
    internal static void Tick()
    {
        string wanted = Current();
        // Any change of the wanted creature restarts the delay, so a pointer crossing rows less
        // than 0.15 s apart draws nothing until it stops. Unscaled time keeps the delay running
        // while the game's time scale is zero.
        if (!string.Equals(wanted, s_pending, StringComparison.Ordinal))
        {
            s_pending = wanted;
            s_dueAt = Time.unscaledTime + HoverDelay;
        }

        // a changed option draws the shown creature again when it changes its look
        bool sparkle = DisguiseConfig.ConfigHideItemSparkle.Value;
        // s_shownOption holds the setting last seen and s_shownSparkle what the picture was drawn
        // with. s_shown is cleared only when the new setting changes this creature's drawing.
        if (sparkle != s_shownOption)
        {
            s_shownOption = sparkle;
            if (string.Equals(s_pending, s_shown, StringComparison.Ordinal)
                && s_shownSparkle != GhostFactory.HideSparkle(s_pending))
            {
                s_shown = string.Empty;
            }
        }
        int look = GearSkin.Options();
        if (look != s_shownLookOption)
        {
            s_shownLookOption = look;
            if (string.Equals(s_pending, s_shown, StringComparison.Ordinal)
                && s_shownLook != GearSkin.Look(s_pending))
            {
                s_shown = string.Empty;
            }
        }

        string fixedChoice = GearSkin.FixedChoice;
        // This compares references, so a new string with the same text also passes; the weapon
        // hash below then decides whether the picture is redrawn.
        if (!ReferenceEquals(fixedChoice, s_shownFixedChoice))
        {
            s_shownFixedChoice = fixedChoice;
            if (string.Equals(s_pending, s_shown, StringComparison.Ordinal)
                && s_shownWeapon != GearSkin.LocalWeaponHash(ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(s_shown) : null))
            {
                s_shown = string.Empty;
            }
        }

        // the level is drawn too
        int level = DisguiseConfig.ConfigCreatureLevel.Value;
        // The level always shows in the picture, so any change redraws the shown creature with no
        // further test.
        if (level != s_shownLevel)
        {
            s_shownLevel = level;
            if (string.Equals(s_pending, s_shown, StringComparison.Ordinal))
            {
                s_shown = string.Empty;
            }
        }

        // Emptying s_shown above is what forces a redraw here. The due time has usually passed
        // already, so the redraw happens on the same tick.
        if (Time.unscaledTime >= s_dueAt && !string.Equals(s_pending, s_shown, StringComparison.Ordinal))
        {
            s_shown = s_pending;
            s_shownSparkle = GhostFactory.HideSparkle(s_shown);
            s_shownLook = GearSkin.Look(s_shown);
            s_shownLookOption = GearSkin.Options();
            s_shownFixedChoice = GearSkin.FixedChoice;
            s_shownWeapon = GearSkin.LocalWeaponHash(ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(s_shown) : null);
            CreaturePreview.Show(s_pending);
        }

        RawImage? image = s_image;
        if (image == null)
        {
            return;
        }

        RenderTexture? target = CreaturePreview.Texture;
        if (target == null)
        {
            image.enabled = false;
            return;
        }

        // The texture is reassigned only when it changes or the image was hidden while there was
        // none, not on every tick.
        if (image.texture != target || !image.enabled)
        {
            image.texture = target;
            image.enabled = true;
        }
    }

    internal static void Forget()
    {
        s_image = null;
        s_hovered = string.Empty;
        s_pending = string.Empty;
        s_shown = string.Empty;
        s_dueAt = 0f;
        s_shownSparkle = false;
        s_shownOption = false;
        s_shownLook = 0;
        s_shownLookOption = 0;
        s_shownLevel = 0;
    }
}

/// <summary>
/// Marks one catalogue row with the creature it stands for, so that the pointer on it points
/// the preview at that creature.
/// </summary>
public sealed class GuiRowHover : MonoBehaviour, UnityEngine.EventSystems.IPointerEnterHandler,
    UnityEngine.EventSystems.IPointerExitHandler
{
    private const string RowHelp = "Click a row: the prefab is set and applied at once - the same as \"disguise set <name>\" - and it is what the picture on the right shows.";

    internal string Creature { get; set; } = string.Empty;

    public void OnPointerEnter(UnityEngine.EventSystems.PointerEventData eventData)
    {
        GuiPreview.Hover(Creature);
        GuiHelp.Show(RowHelp, this);
    }

    public void OnPointerExit(UnityEngine.EventSystems.PointerEventData eventData)
    {
        GuiHelp.Clear(this);
    }
}

/// <summary>
/// The offset and rotation settings of the costume: one number field per axis, each applied
/// as it is typed.
/// </summary>
internal static class GuiPose
{
    private const float RowHeight = 36f;
    private const float RowGap = 6f;
    private const float LabelWidth = 110f;
    private const float FieldWidth = 82f;
    private const float FieldGap = 6f;
    private const string FieldHelp = "One axis: a number - \"1.5\" and \"1,5\" both land - applied as you type, while a half-typed one keeps the value the field had.";

    private static readonly InputField[] s_offsetFields = new InputField[3];
    private static readonly InputField[] s_rotationFields = new InputField[3];
    private static bool s_syncing;

    internal static bool Focused => IsFocused(s_offsetFields) || IsFocused(s_rotationFields);

    internal static void Build(Transform parent, float x, float y)
    {
        Forget();
        GUIManager gui = GUIManager.Instance;
        BuildRow(gui, parent, x, y, "Offset (m)", "Where the costume stands, in metres, away from your player - your own body never moves, only what the machines draw of it.", s_offsetFields, PoseControl.Offset, OnOffset);
        BuildRow(gui, parent, x, y - RowHeight - RowGap, "Rotation (deg)", "How far the costume turns around each axis, in degrees - the player itself is never turned.", s_rotationFields, PoseControl.Euler, OnRotation);
    }

    private static void BuildRow(GUIManager gui, Transform parent, float x, float y, string label, string help, InputField[] fields, Vector3 value, Action<int, string> onText)
    {
        // The label is placed by its centre, so the half-width and half-height offsets make its
        // box span x to x + 110 and y down to y - 36.
        GuiHelp.Watch(
            GuiWindow.Label(gui, label, parent, new Vector2(0f, 1f), new Vector2(x + (LabelWidth / 2f), y - (RowHeight / 2f)), gui.AveriaSerif, 16, gui.ValheimBeige, LabelWidth, RowHeight),
            help);
        for (int axis = 0; axis < 3; axis++)
        {
            // C# for loops share one variable across iterations, so each listener captures this
            // copy; capturing axis directly would give every field the value 3 once the loop ends.
            int column = axis;
            // Fields start after the label and one gap, then step by field width plus gap: column
            // 2 lands at x + 110 + 6 + 176 = x + 292.
            float fieldX = x + LabelWidth + FieldGap + ((FieldWidth + FieldGap) * column);

            // left-aligned at its own top
            GameObject field = gui.CreateInputField(
                parent, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(fieldX, y),
                InputField.ContentType.Standard, AxisName(column), 18, FieldWidth, RowHeight);
            RectTransform rect = field.GetComponent<RectTransform>();
            if (rect != null)
            {
                // Changing the pivot moves the rect, so the position is set again to put the
                // field's top-left corner at (fieldX, y).
                rect.pivot = new Vector2(0f, 1f);
                rect.anchoredPosition = new Vector2(fieldX, y);
            }
            GuiHelp.Watch(field, FieldHelp);

            InputField? input = field.GetComponent<InputField>();
            if (input == null)
            {
                // A field without an InputField leaves its slot null, and Sync and IsFocused skip
                // null slots.
                continue;
            }
            // The text is filled in before the listener is added, so the starting value does not
            // call onText.
            input.text = Show(value, column);
            input.onValueChanged.AddListener(text => onText(column, text));
            fields[column] = input;
        }
    }

    internal static void Sync()
    {
        Vector3 offset = PoseControl.Offset;
        SyncField(s_offsetFields[0], offset, 0);
        SyncField(s_offsetFields[1], offset, 1);
        SyncField(s_offsetFields[2], offset, 2);
        Vector3 euler = PoseControl.Euler;
        SyncField(s_rotationFields[0], euler, 0);
        SyncField(s_rotationFields[1], euler, 1);
        SyncField(s_rotationFields[2], euler, 2);
    }

    internal static void Forget()
    {
        s_syncing = false;
        for (int i = 0; i < 3; i++)
        {
            s_offsetFields[i] = null!;
            s_rotationFields[i] = null!;
        }
    }

    private static void OnOffset(int axis, string text)
    {
        // Text the parser rejects, such as a half-typed number, changes nothing, and the pose
        // keeps its last parsed value.
        if (s_syncing || !DisguiseCommand.TryParseCoordinate(text, out float value))
        {
            return;
        }
        // The other two axes are read fresh from the pose, so only the typed axis changes.
        Vector3 offset = PoseControl.Offset;
        PoseControl.SetOffset(
            axis == 0 ? value : offset.x,
            axis == 1 ? value : offset.y,
            axis == 2 ? value : offset.z);
    }

    private static void OnRotation(int axis, string text)
    {
        if (s_syncing || !DisguiseCommand.TryParseCoordinate(text, out float value))
        {
            return;
        }
        Vector3 euler = PoseControl.Euler;
        PoseControl.SetRotation(
            axis == 0 ? value : euler.x,
            axis == 1 ? value : euler.y,
            axis == 2 ? value : euler.z);
    }

    private static bool IsFocused(InputField[] fields)
    {
        foreach (InputField field in fields)
        {
            if (field != null && field.isFocused)
            {
                return true;
            }
        }
        return false;
    }

    private static void SyncField(InputField field, Vector3 value, int axis)
    {
        // A focused field is skipped, so syncing never overwrites what is being typed.
        if (field == null || field.isFocused)
        {
            return;
        }
        string text = Show(value, axis);
        // When the text already matches, nothing is written, so no change event fires.
        if (string.Equals(field.text, text, StringComparison.Ordinal))
        {
            return;
        }
        // Writing text fires onValueChanged. The flag keeps OnOffset and OnRotation from applying
        // the rounded display text back to the pose, so the stored value keeps its full precision.
        s_syncing = true;
        field.text = text;
        s_syncing = false;
    }

    private static string Show(Vector3 value, int axis)
    {
        float part = axis switch { 0 => value.x, 1 => value.y, _ => value.z };
        // This shows at most two decimals and drops trailing zeros: 1.256 shows as "1.26" and 2 as
        // "2". A culture with a decimal comma shows "1,26".
        return part.ToString("0.##", CultureInfo.CurrentCulture);
    }

    private static string AxisName(int axis)
    {
        return axis switch { 0 => "X", 1 => "Y", _ => "Z" };
    }
}
