// Stand-in for Unity's UnityEngine.UI API: plain C#, no rendering or layout; written for this project's callers.

namespace UnityEngine.UI
{
    /// <summary>A text label component: keeps its string, font settings and material.</summary>
    public class Text : MonoBehaviour
    {
        public string text { get; set; } = "";
        public int fontSize { get; set; } = 14;
        public Font font { get; set; }
        public FontStyle fontStyle { get; set; } = FontStyle.Normal;
        public Material material { get; set; }
    }

    /// <summary>A button component; nothing here clicks it.</summary>
    public class Button : MonoBehaviour
    {
    }
}
