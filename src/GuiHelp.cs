using Jotunn.Managers;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Disguise
{
    /// <summary>
    /// The panel's help line: it describes whatever the pointer rests on, and goes back to the idle text when the box that set it lets go.
    /// </summary>
    internal static class GuiHelp
    {
        private const string Idle = "Drag the panel to move the window - this line describes whatever the pointer rests on.";
        private const float HelpY = 43f;
        private const float HelpHeight = 70f;
        private const int HelpFontSize = 17;   // the full panel width reads at this size

        private static Text s_line;

        // Whoever asked owns the line until something else asks - so only the owner's exit puts the idle line back.
        private static object s_owner;

        internal static void Build(Transform parent)
        {
            GUIManager gui = GUIManager.Instance;
            s_owner = null;
            // The line is anchored at the panel's bottom centre, 43 up, and 880 wide.
            Text line = GuiWindow.Label(gui, Idle, parent, new Vector2(0.5f, 0f), new Vector2(0f, GuiHelp.HelpY), gui.AveriaSerif, GuiHelp.HelpFontSize, gui.ValheimBeige, GuiMetrics.LineWidth, HelpHeight).GetComponent<Text>();
            if (line != null)
            {
                line.resizeTextForBestFit = true;
                line.resizeTextMaxSize = GuiHelp.HelpFontSize;
                line.resizeTextMinSize = 10;
            }
            s_line = line;
        }

        internal static void Watch(GameObject body, string help)
        {
            // An empty help adds no relay, so the box never takes the line.
            if (body == null || help.Length == 0)
            {
                return;
            }

            // An existing relay is reused, so watching a box again replaces its help instead of
            // adding a second relay.
            GuiHover hover = body.GetComponent<GuiHover>();
            if (hover == null)
            {
                hover = body.AddComponent<GuiHover>();
            }
            hover.Help = help;

            // A Text or Image left raycastTarget off is skipped by the event system.
            Graphic graphic = body.GetComponent<Graphic>();
            if (graphic != null && !graphic.raycastTarget)
            {
                graphic.raycastTarget = true;
            }
        }

        internal static void Show(string help, object owner)
        {
            Text line = s_line;
            if (line == null || help.Length == 0 || owner == s_owner)
            {
                return;   // the owner asking again needs no second write
            }
            // The owner is recorded first, so its own exit is the only one that resets the line.
            s_owner = owner;
            GuiText.Set(line, help);
        }

        /// <summary>
        /// Puts the idle line back when the box that called Show lets go - and only then, so a box handing the pointer to a neighbour cannot wipe the neighbour's line.
        /// </summary>
        internal static void Clear(object owner)
        {
            Text line = s_line;
            if (line == null || owner != s_owner)
            {
                return;
            }
            s_owner = null;
            GuiText.Set(line, Idle);
        }

        /// <summary>
        /// Drops the line and its owner with the widgets - a help the window cannot show anymore must not stay current.
        /// </summary>
        internal static void Forget()
        {
            s_line = null;
            s_owner = null;
        }
    }

    /// <summary>
    /// One watched box's enter/exit relay to GuiHelp.
    /// </summary>
    public sealed class GuiHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        internal string Help { get; set; } = string.Empty;

        public void OnPointerEnter(PointerEventData eventData)
        {
            // The relay itself is the owner, so each box's exit clears only the text that box put
            // up.
            GuiHelp.Show(Help, this);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            GuiHelp.Clear(this);
        }
    }
}
