using UnityEngine;

namespace Diva.Interface
{
    /// <summary>
    /// The widget on the master controller: an icon and colour per trackpad direction and a text
    /// in the centre. Nothing is drawn; the colours and the text are kept so they can be read back.
    /// </summary>
    public class ControllerWidgetManager : MonoBehaviour
    {
        // Indexed by (int)ControllerIcon
        public Color[] _icon_colors = new Color[4];
        public string _centre_text = "";

        public void SetIcon(ControllerIcon controller_icon, Texture2D texture, Color color)
        {
            _icon_colors[(int)controller_icon] = color;
        }

        public void SetCentreText(string text)
        {
            _centre_text = text;
        }
    }
}
