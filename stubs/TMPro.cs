// Stand-in for TextMesh Pro (Unity.TextMeshPro): the text component Valheim's own menus label
// their buttons with, which src/ reaches as TMP_Text.
namespace TMPro
{
    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text { get; set; } = string.Empty;
    }
}
