using UnityEngine;

namespace Diva.Interface
{
    /// <summary>
    /// The widget on the master controller: an icon and colour per trackpad direction and a text
    /// in the centre. Nothing is drawn; what is set is kept so it can be read back.
    /// </summary>
    public class ControllerWidgetManager : MonoBehaviour
    {
        // Indexed by (int)ControllerIcon
        public Texture2D[] _icons = new Texture2D[4];
        public Color[] _icon_colors = new Color[4];
        public string _centre_text = "";

        public void SetIcon(ControllerIcon controller_icon, Texture2D texture, Color color)
        {
            _icons[(int)controller_icon] = texture;
            _icon_colors[(int)controller_icon] = color;
        }

        public void SetCentreText(string text)
        {
            _centre_text = text;
        }
    }
}
