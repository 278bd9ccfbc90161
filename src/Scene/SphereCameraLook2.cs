using UnityEngine;

namespace Diva.Scene
{
    /// <summary>
    /// On a marker sphere: keeps its text (_text, the object with the UI Text) turned toward the
    /// camera, so the number stays readable from wherever the user looks.
    /// </summary>
    public class SphereCameraLook2 : MonoBehaviour
    {
        public Transform _text;

        private void Update()
        {
            _text.LookAt(Globals._camera.transform);
        }
    }
}
