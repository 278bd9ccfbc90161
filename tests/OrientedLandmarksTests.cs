/*
 * Drives oriented landmarks through ContextScene on a loaded 10×8×4 stack. The test loads four
 * landmarks, deletes one by position and one by a controller touch and North click, recolours one
 * and resets. The panel event handler keeps the latest published arrays, and Text reads each
 * landmark's displayed number.
 */
using UnityEngine;
using Xunit;

using Diva.Example;
using Diva.Interface;
using Diva.Scene;
using Diva.Scene.Measure.OrientedLandmarks;
using Diva.Volume;

namespace Diva.Tests
{
    public class OrientedLandmarksTests
    {
        /// <summary>
        /// The number label is reached through the landmark's SphereCameraLook2 component and read
        /// as a UI Text.
        /// </summary>
        static string Text(OrientedLandmarksScript script)
        {
            return script.GetComponent<SphereCameraLook2>()._text.GetComponent<UnityEngine.UI.Text>().text;
        }

        /// <summary>
        /// Loaded landmarks are numbered 1..N; deleting one by position and one by touch through
        /// the controller keeps positions, rotations and numbers together; reset empties them.
        /// </summary>
        [Fact]
        public void LoadDeleteAndResetKeepLandmarksInStep()
        {
            ExampleScene scene = VolumeFiles.LoadStack(10, 8, 4, (x, y, z) => x);
            var context_scene = scene._startup._context_scene;
            RenderResourceHandle h = scene._startup._render_resource_handle;
            Vector3[] positions = { new Vector3(1.3f, 2.7f, 0.3f), new Vector3(4.1f, 3.3f, 1.7f), new Vector3(7.9f, 0.6f, 2.2f), new Vector3(9.3f, 7.1f, 3.9f) };
            Quaternion[] rotations = { Quaternion.Euler(10, 0, 0), Quaternion.Euler(0, 20, 0), Quaternion.Euler(0, 0, 30), Quaternion.Euler(40, 0, 0) };
            context_scene.OrientedLandmarksLoad(h, positions, rotations);
            Vector3[] published = null;
            Quaternion[] published_rotations = null;
            context_scene.OnOrientedLandmarksPanelUpdate += (rrh, p, r) => { published = p; published_rotations = r; };

            OrientedLandmarks landmarks = null;
            // 0 means landmarks exist for the handle and landmarks has been filled in.
            Assert.Equal(0, context_scene.GetOrientedLandmarks(h, ref landmarks));
            Assert.Equal(positions, landmarks._volume_positions);
            Assert.Equal(rotations, landmarks._local_rotations);
            Assert.Equal("4", Text(landmarks._oriented_landmarks_scripts[3]));

            context_scene.OrientedLandmarksDelete(h, positions[2]);
            context_scene.SetActiveWidget(h, WidgetType.OrientedLandmarks);
            scene.MoveController(new Vector3(5, 4, 2));
            // With the controller at (5, 4, 2), landmark 0 is touched, and the North click then
            // deletes the touched landmark.
            scene.Touch(landmarks._oriented_landmarks_scripts[0].gameObject, true);
            scene.Click(new Vector2(0, 1));

            // positions[0] and positions[2] are gone, so the published arrays hold entries 1 and 3
            // in their old order.
            Assert.Equal(new[] { positions[1], positions[3] }, published);
            Assert.Equal(new[] { rotations[1], rotations[3] }, published_rotations);
            // The two remaining landmarks are renumbered from 1.
            Assert.Equal(new[] { "1", "2" }, landmarks._oriented_landmarks_scripts.ConvertAll(Text));
            // A landmark's second child carries its local rotation.
            Assert.Equal(rotations[3], landmarks._oriented_landmarks_scripts[1].transform.GetChild(1).localRotation);
            // A new colour fades in with no collision
            landmarks._oriented_landmarks_scripts[1].SetColor(Constants.LABEL_COLORS[3]);
            // After 0.2 s, the summed absolute difference between the sphere colour and the new
            // colour must be under 0.001.
            Engine.Frame(0.2f);
            Color off = landmarks._oriented_landmarks_scripts[1]._sphere_mesh_renderer.material.GetColor(Constants.SHADER_ID_COLOR) - Constants.LABEL_COLORS[3];
            Assert.True(Mathf.Abs(off.r) + Mathf.Abs(off.g) + Mathf.Abs(off.b) + Mathf.Abs(off.a) < 0.001f, off.ToString());

            context_scene.ResetOrientedLandmarks(h);
            Assert.Empty(context_scene.GetOrientedLandmarksPositionsArray(h));
            // Reset also empties the script list held by the landmarks object.
            Assert.Empty(landmarks._oriented_landmarks_scripts);
            scene.Destroy();
        }
    }
}
