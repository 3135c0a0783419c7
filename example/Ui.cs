// The example's mouse on the UI: click, type, choose, hover, drag, and the open UI as text. The
// mouse reaches the controls as Unity's event system does: it moves onto a control (pointer exit
// and enter along the objects under it), clicks it, types into the field it focused, drags a panel.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Jotunn.GUI;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Example
{
    internal static class Ui
    {
        /// <summary>The object the mouse is on and its parents, deepest first.</summary>
        private static List<GameObject> s_under = new List<GameObject>();
        /// <summary>The field typed into: it keeps the keyboard until a click elsewhere.</summary>
        private static InputField s_typing;

        /// <summary>Runs a UI input line; false when the line is not one.</summary>
        internal static bool Handle(string line)
        {
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string rest = string.Join(" ", words.Skip(1));
            switch (words[0])
            {
                case "click":
                    Click(rest);
                    return true;
                case "type":
                    Type(words);
                    return true;
                case "choose":
                    Choose(rest);
                    return true;
                case "hover":
                    Hover(rest);
                    return true;
                case "drag":
                    Drag(new Vector2(Number(words, 1), Number(words, 2)));
                    return true;
                default:
                    return false;
            }
        }

        private static float Number(string[] words, int at) =>
            words.Length > at ? float.Parse(words[at], CultureInfo.InvariantCulture) : 0f;

        private static void Click(string label)
        {
            GameObject target = Find(label, go => go.GetComponent<IPointerClickHandler>() != null);
            if (target == null)
                return;
            MoveTo(target);
            Unfocus(null);
            if (target.GetComponent<Selectable>() is Selectable control && !control.interactable)
                Console.WriteLine($"  \"{label}\" cannot be clicked now.");
            foreach (IPointerClickHandler handler in target.GetComponents<IPointerClickHandler>())
                handler.OnPointerClick(new PointerEventData());
        }

        /// <summary>
        /// type &lt;field&gt; &lt;text&gt;: the field is named by its placeholder, or by the caption
        /// on its row and the placeholder ("Offset X"), or by the caption alone when that is one field.
        /// </summary>
        private static void Type(string[] words)
        {
            List<InputField> fields = Controls().Select(go => go.GetComponent<InputField>()).Where(f => f != null).ToList();
            for (int n = Math.Min(words.Length - 1, 3); n >= 1; n--)
            {
                string spec = string.Join(" ", words.Skip(1).Take(n));
                List<InputField> found = fields.Where(f => Names(FieldName(f), spec)).ToList();
                if (found.Count != 1)
                    continue;
                InputField field = found[0];
                MoveTo(field.gameObject);
                Unfocus(field);
                field.ActivateInputField();
                if (!field.isFocused)
                {
                    Console.WriteLine($"  the field \"{spec}\" takes no input now.");
                    return;
                }
                s_typing = field;
                // The click selects the whole text, so the first key replaces it; each key after
                // adds one character.
                string text = string.Join(" ", words.Skip(1 + n));
                if (text.Length == 0)
                    field.text = string.Empty;
                for (int i = 1; i <= text.Length; i++)
                    field.text = text.Substring(0, i);
                return;
            }
            Console.WriteLine($"  no field is named \"{string.Join(" ", words.Skip(1))}\".");
        }

        private static void Choose(string option)
        {
            Dropdown list = Controls().Select(go => go.GetComponent<Dropdown>())
                .FirstOrDefault(d => d != null && d.options.Any(o => Same(o.text, option)));
            if (list == null)
            {
                Console.WriteLine($"  no list offers \"{option}\".");
                return;
            }
            MoveTo(list.gameObject);
            Unfocus(null);
            if (!list.interactable)
            {
                Console.WriteLine($"  the list offering \"{option}\" takes no input now.");
                return;
            }
            list.value = list.options.FindIndex(o => Same(o.text, option));
        }

        /// <summary>hover &lt;label&gt;: the mouse onto that control or text; hover alone: off the UI.</summary>
        private static void Hover(string label)
        {
            if (label.Length == 0)
            {
                MoveTo(null, Vector2.zero);
                return;
            }
            GameObject target = Find(label, go => true);
            if (target != null)
                MoveTo(target);
        }

        /// <summary>The window's panel is taken by its top left corner and moved; with no window, the mouse alone moves.</summary>
        private static void Drag(Vector2 delta)
        {
            GameObject front = GUIManager.CustomGUIFront;
            DragWindowCntrl panel = front != null ? front.GetComponentInChildren<DragWindowCntrl>() : null;
            if (panel == null)
            {
                Input.mousePosition += (Vector3)delta;
                return;
            }
            RectTransform rect = (RectTransform)panel.transform;
            Rect area = rect.rect;
            MoveTo(panel.gameObject, rect.TransformPoint(new Vector2(area.xMin + 8f, area.yMax - 8f)));
            panel.OnDrag(new PointerEventData { delta = delta });
            Input.mousePosition += (Vector3)delta;
        }

        /// <summary>A click or a field typed into elsewhere takes the keyboard from the field that had it.</summary>
        private static void Unfocus(InputField keep)
        {
            if (s_typing != null && s_typing != keep)
                s_typing.DeactivateInputField();
            s_typing = keep;
        }

        private static void MoveTo(GameObject target) => MoveTo(target, Centre(target));

        /// <summary>The mouse moves to the point: the objects it leaves hear an exit, those it comes onto an enter.</summary>
        private static void MoveTo(GameObject target, Vector2 point)
        {
            Input.mousePosition = point;
            var under = new List<GameObject>();
            for (Transform at = target != null ? target.transform : null; at != null; at = at.parent)
                under.Add(at.gameObject);
            foreach (GameObject left in s_under.Where(go => go != null && !under.Contains(go)))
                foreach (IPointerExitHandler handler in Listening<IPointerExitHandler>(left))
                    handler.OnPointerExit(new PointerEventData());
            foreach (GameObject entered in under.Where(go => !s_under.Contains(go)))
                foreach (IPointerEnterHandler handler in Listening<IPointerEnterHandler>(entered))
                    handler.OnPointerEnter(new PointerEventData());
            s_under = under;
            // The move takes a frame of its own, before what the mouse does there.
            PlayerLoop.Frame();
        }

        private static IEnumerable<T> Listening<T>(GameObject go) =>
            go.GetComponents<T>().Where(h => !(h is Behaviour b) || b.isActiveAndEnabled);

        private static Vector2 Centre(GameObject go)
        {
            var rect = (RectTransform)go.transform;
            return rect.TransformPoint(rect.rect.center);
        }

        // ------------------------------------------------------------------------------------------
        // finding the controls
        // ------------------------------------------------------------------------------------------

        /// <summary>The open UI's roots, front first: the mods' layer, then the pause menu when shown.</summary>
        private static IEnumerable<Transform> Roots()
        {
            GameObject front = GUIManager.CustomGUIFront;
            if (front != null)
                yield return front.transform;
            if (Menu.instance != null && Menu.instance.IsVisible())
                yield return Menu.instance.m_root.transform;
        }

        /// <summary>Every active object of the open UI, parents before children, in sibling order.</summary>
        private static IEnumerable<GameObject> Controls() => Roots().SelectMany(Below);

        private static IEnumerable<GameObject> Below(Transform at)
        {
            foreach (Transform child in at)
            {
                if (!child.gameObject.activeSelf)
                    continue;
                yield return child.gameObject;
                foreach (GameObject below in Below(child))
                    yield return below;
            }
        }

        /// <summary>The first active object showing that label that the filter accepts.</summary>
        private static GameObject Find(string label, Func<GameObject, bool> accept)
        {
            GameObject found = Controls().FirstOrDefault(go => accept(go) && Shows(go, label));
            if (found == null)
                Console.WriteLine($"  nothing on the screen shows \"{label}\".");
            return found;
        }

        /// <summary>
        /// What an object shows: a field its name, a toggle the label beside it, a picture "picture",
        /// anything else its text; a list row matches by its prefab name too (without the star).
        /// </summary>
        private static bool Shows(GameObject go, string label)
        {
            if (go.GetComponent<InputField>() is InputField field)
                return Names(FieldName(field), label);
            if (go.GetComponent<RawImage>() != null)
                return Same("picture", label);
            Text shown = go.GetComponent<Toggle>() != null ? Beside(go)
                : go.GetComponent<Selectable>() != null ? go.GetComponentInChildren<Text>() : go.GetComponent<Text>();
            string text = Plain(shown?.text);
            return text.Length > 0 && (Same(text, label) || Same(text.TrimEnd('★', ' '), label));
        }

        /// <summary>The label after a toggle, which names it (the box and its label are built as a pair).</summary>
        private static Text Beside(GameObject toggle)
        {
            Transform parent = toggle.transform.parent;
            int next = toggle.transform.GetSiblingIndex() + 1;
            return next < parent.childCount ? parent.GetChild(next).GetComponent<Text>() : null;
        }

        /// <summary>A field's name: the caption standing left of it on its row, if any, and its placeholder.</summary>
        private static string FieldName(InputField field)
        {
            string placeholder = Plain((field.placeholder as Text)?.text);
            var rect = (RectTransform)field.transform;
            Vector2 at = Centre(field.gameObject);
            float left = rect.TransformPoint(new Vector2(rect.rect.xMin, 0f)).x;
            Text caption = field.transform.parent.Cast<Transform>()
                .Select(t => t.GetComponent<Text>())
                .Where(t => t != null && t.gameObject.activeSelf && t.GetComponent<Selectable>() == null)
                .Where(t => Math.Abs(Centre(t.gameObject).y - at.y) < rect.rect.height / 2f && Centre(t.gameObject).x < left)
                .OrderBy(t => left - Centre(t.gameObject).x).FirstOrDefault();
            return caption == null ? placeholder : Plain(caption.text).Split(' ')[0] + " " + placeholder;
        }

        /// <summary>Whether a name is the given words or starts with them and a space.</summary>
        private static bool Names(string name, string spec) =>
            Same(name, spec) || name.StartsWith(spec + " ", StringComparison.OrdinalIgnoreCase);

        private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        /// <summary>The text as shown: Unity's rich-text tags gone, lines joined.</summary>
        private static string Plain(string text) =>
            Regex.Replace(text ?? string.Empty, "</?(b|i|color|size|material|quad)(=[^>]*)?>", string.Empty).Replace("\n", " / ").Trim();

        // ------------------------------------------------------------------------------------------
        // the screen
        // ------------------------------------------------------------------------------------------

        /// <summary>The open UI: labels, buttons, toggles, fields, list rows.</summary>
        internal static string Describe()
        {
            var text = new StringBuilder();
            Vector3 mouse = Input.mousePosition;
            text.AppendLine($"mouse at {mouse.x:0}, {mouse.y:0} on the {Screen.width}x{Screen.height} screen");
            if (Menu.instance != null && Menu.instance.IsVisible())
            {
                text.AppendLine("pause menu:");
                foreach (var (_, shown) in Items(Menu.instance.m_root.transform))
                    text.AppendLine("  " + shown);
            }
            GameObject front = GUIManager.CustomGUIFront;
            foreach (Transform window in front != null ? front.transform.Cast<Transform>() : Enumerable.Empty<Transform>())
            {
                if (!window.gameObject.activeSelf)
                    continue;
                var rect = (RectTransform)window;
                Vector2 centre = Centre(window.gameObject);
                bool over = RectTransformUtility.RectangleContainsScreenPoint(rect, mouse, null);
                text.AppendLine($"window {rect.rect.width:0}x{rect.rect.height:0}, centre at {centre.x:0}, {centre.y:0}, "
                    + $"placed {rect.anchoredPosition.x:0}, {rect.anchoredPosition.y:0} from the screen's centre{(over ? ", the mouse on it" : string.Empty)}:");
                // Read as the screen is: row by row from the top, each row left to right.
                var rows = new List<List<(Vector2, string)>>();
                foreach (var item in Items(window).OrderByDescending(i => i.Item1.y))
                {
                    if (rows.Count > 0 && Math.Abs(rows[^1][0].Item1.y - item.Item1.y) <= 8f)
                        rows[^1].Add(item);
                    else
                        rows.Add(new List<(Vector2, string)> { item });
                }
                foreach (var row in rows)
                    text.AppendLine("  " + string.Join("   ", row.OrderBy(i => i.Item1.x).Select(i => i.Item2)));
            }
            if (text.ToString().Count(c => c == '\n') == 1)
                text.AppendLine("no UI open");
            return text.ToString();
        }

        /// <summary>The things shown below a root, each with its centre on the screen.</summary>
        private static List<(Vector2, string)> Items(Transform root)
        {
            var items = new List<(Vector2, string)>();
            var named = new HashSet<GameObject>();
            foreach (Transform child in root)
                Collect(child, items, named);
            return items;
        }

        private static void Collect(Transform at, List<(Vector2, string)> items, HashSet<GameObject> named)
        {
            GameObject go = at.gameObject;
            if (!go.activeSelf || named.Contains(go))
                return;
            string shown = Show(go, named);
            if (shown != null)
            {
                items.Add((Centre(go), shown));
                return;
            }
            foreach (Transform child in at)
                Collect(child, items, named);
        }

        /// <summary>One control or text as the screen shows it; null for a plain panel, whose children show.</summary>
        private static string Show(GameObject go, HashSet<GameObject> named)
        {
            string off = go.GetComponent<Selectable>() is Selectable s && !s.interactable ? " (disabled)" : string.Empty;
            if (go.GetComponent<Toggle>() is Toggle toggle)
            {
                Text label = Beside(go);
                if (label != null)
                    named.Add(label.gameObject);
                return (toggle.isOn ? "[x] " : "[ ] ") + Plain(label?.text) + off;
            }
            if (go.GetComponent<InputField>() is InputField field)
                return $"<{FieldName(field)}: {field.text}{(field.isFocused ? "_" : string.Empty)}>" + off;
            if (go.GetComponent<Dropdown>() is Dropdown list)
                return $"choice [{list.captionText?.text}] of {string.Join(", ", list.options.Select(o => o.text))}" + off;
            if (go.GetComponent<ScrollRect>() is ScrollRect scroll)
                return Rows(scroll);
            if (go.GetComponent<Button>() != null)
                return "[" + Plain(go.GetComponentInChildren<Text>()?.text) + "]" + off;
            if (go.GetComponent<RawImage>() is RawImage picture)
                return Picture(picture);
            if (go.GetComponent<Text>() is Text text)
                return Plain(text.text);
            return null;
        }

        /// <summary>The list's rows shown; the chosen one (drawn in orange) is marked.</summary>
        private static string Rows(ScrollRect scroll)
        {
            var rows = new List<string>();
            foreach (Transform row in scroll.content)
            {
                Text label = row.GetComponentInChildren<Text>();
                if (row.gameObject.activeSelf && label != null)
                    rows.Add(Plain(label.text) + (label.color == GUIManager.Instance.ValheimOrange ? " (chosen)" : string.Empty));
            }
            return "list: " + (rows.Count == 0 ? "no rows" : string.Join(" | ", rows));
        }

        /// <summary>A picture: its texture and, for a camera's target, what stands in that camera's layers.</summary>
        private static string Picture(RawImage picture)
        {
            if (!picture.enabled || picture.texture == null)
                return "picture: none";
            string shown = $"picture: {picture.texture.name} {picture.texture.width}x{picture.texture.height}";
            Camera camera = UnityEngine.Object.FindObjectsByType<Camera>(FindObjectsSortMode.None).FirstOrDefault(c => c.targetTexture == picture.texture);
            if (camera == null)
                return shown;
            Transform stage = camera.transform.root;
            IEnumerable<string> seen = UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None)
                .Where(r => r.enabled && (camera.cullingMask & (1 << r.gameObject.layer)) != 0 && r.transform.root == stage)
                .Select(r =>
                {
                    Transform top = r.transform;
                    while (top.parent != stage)
                        top = top.parent;
                    return top.name;
                }).Distinct();
            return shown + ", showing " + (seen.Any() ? string.Join(", ", seen) : "nothing");
        }
    }
}
