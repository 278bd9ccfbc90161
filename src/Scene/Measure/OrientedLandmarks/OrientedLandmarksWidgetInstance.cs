/*
 * Holds the delete and add Button references for the oriented landmarks widget.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Diva.Scene.Measure.OrientedLandmarks
{ 
    public class OrientedLandmarksWidgetInstance : MonoBehaviour
    {
        public Button _delete;
        public Button _add;
    }
}
