/*
 * Drives the selector widget through the example scene's controller and checks what the scene
 * context reports back. A generated 32 by 24 by 16 stack is loaded, and the panel and widget
 * update events are captured into lists. Controller moves and directional clicks then add, resize,
 * relabel, grey and delete spheres. The captured panel arrays, sizes, per-label voxel counts and
 * sphere scripts are compared with values worked out in the test. Finally the centres and sizes
 * captured before the deletion are loaded back, and the getters must return the earlier results.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;

using Diva.Example;
using Diva.Interface;
using Diva.Scene.Interact.Selector;
using Diva.Volume;

namespace Diva.Tests
{
    public class SelectorTests
    {
        /// <summary>
        /// South adds spheres (two overlapping in label 1, West having grown the size; East moves
        /// to label 2 for one at the border), touching greys a sphere, North deletes it; then the
        /// load round trip.
        /// </summary>
        [Fact]
        public void ControllerPlacesSpheresAndTheyCountAndRoundTrip()
        {
            // Voxel value equals x; here only the box matters, 32 by 24 by 16, which decides where
            // the third sphere is cut off.
            ExampleScene scene = VolumeFiles.LoadStack(32, 24, 16, (x, y, z) => x);
            var context_scene = scene._startup._context_scene;
            RenderResourceHandle h = scene._startup._render_resource_handle;
            List<Vector3[][]> panels = new List<Vector3[][]>();
            List<WidgetType> widgets = new List<WidgetType>();
            // Each event appends its array, so panels[i] is the state after the i-th panel update;
            // the handle argument is ignored.
            context_scene.OnSelectorPanelUpdate += (rrh, a) => panels.Add(a);
            context_scene.OnUpdateWidgetPanelData += (rrh, w) => widgets.Add(w);
            context_scene.SetActiveWidget(h, WidgetType.Selector);
            // The flag starts false and is checked again after SelectorLoad at the end.
            Assert.False(context_scene.SelectorLoaded(h));

            scene.MoveController(new Vector3(10, 10, 8));
            // South places a sphere of size 4 at the controller; West then raises the size, so the
            // next sphere gets 8, as sizes[1] shows below.
            scene.Click(new Vector2(0, -1));
            scene.Click(new Vector2(-1, 0));
            scene.MoveController(new Vector3(16, 12, 8));
            scene.Click(new Vector2(0, -1));
            // East switches the current label from 1 to 2, so the sphere placed at (28, 12, 4)
            // goes into label 2.
            scene.Click(new Vector2(1, 0));
            scene.MoveController(new Vector3(28, 12, 4));
            scene.Click(new Vector2(0, -1));

            // Three widget updates, one per placed sphere; the clicks that change size or label
            // add none.
            Assert.Equal(new[] { WidgetType.Selector, WidgetType.Selector, WidgetType.Selector }, widgets);
            // Panel arrays are indexed by label, and index 2 is the snapshot after the third
            // placement; this copy is kept for the reload at the end.
            Vector3[][] centres = panels[2];
            Assert.Equal(2, centres[1].Length);
            Assert.True(Vector3.Distance(new Vector3(10, 10, 8), centres[1][0]) < 0.001f);
            Assert.True(Vector3.Distance(new Vector3(16, 12, 8), centres[1][1]) < 0.001f);
            Assert.True(Vector3.Distance(new Vector3(28, 12, 4), Assert.Single(centres[2])) < 0.001f);
            uint[][] sizes = context_scene.GetSelectorSizes(h);
            Assert.Equal(new uint[] { 4, 8 }, sizes[1]);
            Assert.Equal(new uint[] { 8 }, sizes[2]);
            Selection[] selections = null;
            Assert.Equal(0, context_scene.GetSelector(h, ref selections));
            SelectorSphereScript sphere = Assert.Single(selections[2]._selector_sphere_scripts);
            Assert.Equal(2u, sphere._label);

            // The voxels whose centre lies in a sphere, the overlap once, the border clipped
            long[] counts = context_scene.GetSelectorVoxelCount(h);
            // Walks every voxel centre (x + 0.5, y + 0.5, z + 0.5). The || counts a voxel that
            // lies in both label-1 spheres only once. Voxels outside the box never enter the loop,
            // so the radius-8 sphere at x 28, z 4 loses everything past x 32 and below z 0.
            long expected_1 = 0, expected_2 = 0;
            for (int z = 0; z < 16; z++)
                for (int y = 0; y < 24; y++)
                    for (int x = 0; x < 32; x++)
                    {
                        Vector3 voxel = new Vector3(x + 0.5f, y + 0.5f, z + 0.5f);
                        if (Vector3.Distance(voxel, new Vector3(10, 10, 8)) <= 4 || Vector3.Distance(voxel, new Vector3(16, 12, 8)) <= 8) expected_1++;
                        if (Vector3.Distance(voxel, new Vector3(28, 12, 4)) <= 8) expected_2++;
                    }
            Assert.Equal(expected_1, counts[1]);
            Assert.Equal(expected_2, counts[2]);

            Material material = sphere._mesh_renderer.material;
            // Touching with true greys the sphere's material, and false restores its label-2
            // colour.
            scene.Touch(sphere.gameObject, true);
            Assert.Equal(Color.gray, material.GetColor(Constants.SHADER_ID_COLOR));
            scene.Touch(sphere.gameObject, false);
            Assert.Equal(Constants.LABEL_COLORS[2], material.GetColor(Constants.SHADER_ID_COLOR));

            scene.Touch(sphere.gameObject, true);
            // North with a sphere touched deletes it; that update is the fourth panel array, where
            // label 2 is empty and label 1 keeps both spheres.
            scene.Click(new Vector2(0, 1));
            Assert.Equal(4, panels.Count);
            Assert.Empty(panels[3][2]);
            Assert.Equal(2, panels[3][1].Length);

            // Reloads from the centres and sizes taken before the deletion, so every getter must
            // match those earlier values, voxel counts included.
            context_scene.SelectorLoad(h, centres, sizes);
            Assert.True(context_scene.SelectorLoaded(h));
            Assert.Equal(centres, context_scene.GetSelectorPositions(h));
            Assert.Equal(sizes, context_scene.GetSelectorSizes(h));
            Assert.Equal(counts, context_scene.GetSelectorVoxelCount(h));
            context_scene.GetSelector(h, ref selections);
            Assert.Equal(2u, Assert.Single(selections[2]._selector_sphere_scripts)._label);
            scene.Destroy();
        }
    }
}
