/*
 * Checks ContextScene on scenes that ExampleScene builds from files written to temporary folders.
 * It covers the orientation label of a DICOM series, the measure and interact toggles, and how
 * controller clicks and touches reach the active tool. Load builds a scene and asserts that it
 * finished loading. Stack writes a 20×10×5 one-channel 8-bit stack whose value is x.
 * GetRenderVolume finds the RenderVolume by the handle's system id.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

using Diva.Example;
using Diva.Interface;
using Diva.Scene;
using Diva.Scene.Measure.OrientedLandmarks;
using Diva.Scene.View.OrientationLabel;
using Diva.Volume;

namespace Diva.Tests
{
    public class SceneTests
    {
        private static ExampleScene Load(string path)
        {
            ExampleScene scene = ExampleScene.Build(path);
            Assert.True(scene.RunUntilLoaded());
            return scene;
        }

        private static string Stack()
        {
            return VolumeFiles.WriteStack(Path.Combine(VolumeFiles.TempFolder(), "stack.tif"), 20, 10, 5, 1, 8, 1, (x, y, z, c, f) => x);
        }

        private static RenderVolume<Diva.Volume.Volume> GetRenderVolume(ExampleScene scene)
        {
            return scene._startup._context_scene._render_volumes[scene._startup._render_resource_handle._system_id];
        }

        [Fact]
        public void OrientationLabelShowsTheViewedFaceAndFades()
        {
            // Axial series, head first supine: the box turns its bottom face to the camera, and the
            // label moves from the front face ("Top") to it ("Front")
            ExampleScene scene = Load(VolumeFiles.WriteDicomSeries(VolumeFiles.TempFolder(), 8, 8, 4, (x, y, z, a) => x));
            // The series turns the box's parent 90° about x.
            Assert.Equal(Quaternion.Euler(90.0f, 0.0f, 0.0f), GetRenderVolume(scene)._render_volume_info._surrounding_box.parent.rotation);
            GameObject root = GetRenderVolume(scene)._view_instance._orientation_label_instance._root_gameobject;
            Transform label = root.transform.GetChild(0);
            Text text = label.GetComponent<OrientationLabelScript>()._text;
            Assert.True(root.activeSelf);
            Assert.Equal(new Vector3(0.0f, 0.0f, -0.5f), label.localPosition);
            Assert.Equal("Top", text.text);
            Engine.Frame(0.02f);
            Assert.Equal(new Vector3(0.0f, -0.5f, 0.0f), label.localPosition);
            Assert.Equal("Front", text.text);

            // Moving the camera to +x brings the +x face, labelled "Left", into view.
            scene._camera.transform.position = new Vector3(2.0f, 0.0f, 0.0f);
            Engine.Frame(0.02f);
            Assert.Equal(new Vector3(0.5f, 0.0f, 0.0f), label.localPosition);
            Assert.Equal("Left", text.text);
            Assert.Equal(1.0f, text.material.GetColor("_Color").a);
            for (int i = 0; i < 50; i++) Engine.Frame(0.02f);
            // After 50 frames of 0.02 s, one second in all, the label's alpha has fallen from 1 to
            // 0.5.
            Assert.Equal(0.5f, text.material.GetColor("_Color").a, 2);
            scene.Destroy();

            // A TIFF stack has no orientation
            scene = Load(Stack());
            // The label root stays hidden for a stack.
            Assert.False(GetRenderVolume(scene)._view_instance._orientation_label_instance._root_gameobject.activeSelf);
            scene.Destroy();
        }

        [Fact]
        public void ToggleButtonsFlipAndUnknownHandleLogs()
        {
            ExampleScene scene = Load(Stack());
            ContextScene<Diva.Volume.Volume> context_scene = scene._startup._context_scene;
            RenderVolume<Diva.Volume.Volume> render_volume = GetRenderVolume(scene);
            context_scene.ToggleMeasureButton(scene._startup._render_resource_handle);
            context_scene.ToggleInteractButton(scene._startup._render_resource_handle);
            // One toggle each turns both buttons on.
            Assert.True(render_volume._measure_instance._measure_button_enabled);
            Assert.True(render_volume._interact_instance._interact_button_enabled);

            TextWriter console = Console.Out;
            StringWriter log = new StringWriter();
            // Console output is captured so the not-found messages can be counted; the original
            // writer is restored before asserting.
            Console.SetOut(log);
            RenderResourceHandle unknown = new RenderResourceHandle { _system_id = 7 };
            context_scene.ToggleMeasureButton(unknown);
            context_scene.ToggleInteractButton(unknown);
            Console.SetOut(console);
            // Split yields one more piece than there are matches, so this counts two messages, one
            // per call.
            Assert.Equal(2, log.ToString().Split("RenderVolume not found").Length - 1);
            // The unknown handle left the real volume's buttons as they were.
            Assert.True(render_volume._measure_instance._measure_button_enabled);
            Assert.True(render_volume._interact_instance._interact_button_enabled);
            scene.Destroy();
        }

        [Fact]
        public void ClickAndTouchReachTheActiveTool()
        {
            ExampleScene scene = Load(Stack());
            ContextScene<Diva.Volume.Volume> context_scene = scene._startup._context_scene;
            OrientedLandmarksInstance landmarks = GetRenderVolume(scene)._measure_instance._oriented_landmarks_instance;
            int panel_updates = 0;
            context_scene.OnOrientedLandmarksPanelUpdate += (handle, positions, rotations) => panel_updates++;
            context_scene.OnUpdateWidgetPanelData += (handle, widget_type) => panel_updates++;

            // Not the active tool: the click goes to the ruler
            context_scene.SetActiveWidget(scene._startup._render_resource_handle, WidgetType.Ruler);
            scene.MoveController(new Vector3(5.0f, 5.0f, 2.0f));
            scene.Click(new Vector2(0.0f, -1.0f));
            // With the ruler active, South adds no landmark.
            Assert.Empty(landmarks.GetOrientedLandmarksPositionsArray());

            context_scene.SetActiveWidget(scene._startup._render_resource_handle, WidgetType.OrientedLandmarks);
            scene.Click(new Vector2(0.0f, -1.0f));
            // South now places a landmark at the controller position.
            Assert.Equal(new[] { new Vector3(5.0f, 5.0f, 2.0f) }, landmarks.GetOrientedLandmarksPositionsArray());
            // Both subscriptions feed this one counter, which stands at 2 here.
            Assert.Equal(2, panel_updates);

            // Touching the landmark darkens it, leaving restores it
            OrientedLandmarksScript landmark = landmarks.GetOrientedLandmarks()._oriented_landmarks_scripts[0];
            Material material = landmark._sphere_mesh_renderer.material;
            scene.Touch(landmark.gameObject, true);
            for (int i = 0; i < 15; i++) Engine.Frame(0.02f);
            // While touched, the first landmark's colour becomes LABEL_COLORS[1] minus half of
            // white; 15 frames of 0.02 s let the change settle.
            Assert.Equal(Constants.LABEL_COLORS[1] - 0.5f * Color.white, material.GetColor("_Color"));
            scene.Touch(landmark.gameObject, false);
            for (int i = 0; i < 15; i++) Engine.Frame(0.02f);
            Assert.Equal(Constants.LABEL_COLORS[1], material.GetColor("_Color"));

            scene.Touch(landmark.gameObject, true);
            scene.Click(new Vector2(0.0f, 1.0f));
            // North on the touched landmark removes it, adding two more panel events.
            Assert.Empty(landmarks.GetOrientedLandmarksPositionsArray());
            Assert.Equal(4, panel_updates);
            scene.Destroy();
        }
    }
}
