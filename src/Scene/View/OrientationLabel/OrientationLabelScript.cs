/*
 * On Awake, sets a label's Text to size 20 and bold, with the assigned font and a material of its
 * own made from the Diva/Font Shader.
 */
using UnityEngine;
using UnityEngine.UI;
using Diva.Volume;
using Diva.Compute;
using Diva.Scene.Interaction;
using Diva.Util;
using Diva.Utilities;

namespace Diva.Scene.View.OrientationLabel {

public class OrientationLabelScript : MonoBehaviour
{
  public Text          _text;
  public Font          _font;

  private void Awake() {
    _text.fontSize = 20;
    _text.material = new Material(Shader.Find("Diva/Font Shader"));
    _text.font = _font;
    _text.fontStyle = FontStyle.Bold;
  }
}
}
