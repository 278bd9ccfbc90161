/*
 * Drives the volumetry widget through the example scene's controller on a 10 by 8 by 4 stack and
 * checks the point arrays that the scene context publishes. Panel and widget update events are
 * captured into lists. Controller moves and clicks add points per label, switch label, and darken
 * and delete a point. The test checks the arrays, the point names and the line mesh that joins a
 * label's points. It then takes the array, resets, loads it back and deletes by label and
 * position.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;

using Diva.Example;
using Diva.Interface;
using Diva.Scene.Measure.Volumetry;
using Diva.Volume;

namespace Diva.Tests
{
    public class VolumetryTests
    {
        /// <summary>
        /// Compares positions within 0.001 and the label in w exactly.
        /// </summary>
        static void Near(Vector4 expected, Vector4 actual)
        {
            Assert.True(Vector3.Distance(expected, actual) < 0.001f && expected.w == actual.w, expected + " != " + actual);
        }

        /// <summary>
        /// South adds points to the current label's volumetry (none outside the box), East moves to
        /// the next label, touching darkens a point, North on it deletes it; then the round trips.
        /// </summary>
        [Fact]
        public void ControllerEditsVolumetriesAndArraysRoundTrip()
        {
            ExampleScene scene = VolumeFiles.LoadStack(10, 8, 4, (x, y, z) => x);
            var context_scene = scene._startup._context_scene;
            RenderResourceHandle h = scene._startup._render_resource_handle;
            List<Vector4[][]> panels = new List<Vector4[][]>();
            List<WidgetType> widgets = new List<WidgetType>();
            context_scene.OnVolumetryPanelUpdate += (rrh, a) => panels.Add(a);
            context_scene.OnUpdateWidgetPanelData += (rrh, w) => widgets.Add(w);
            context_scene.SetActiveWidget(h, WidgetType.Volumetry);

            scene.MoveController(new Vector3(2, 3, 1));
            scene.Click(new Vector2(0, -1));
            scene.MoveController(new Vector3(4, 5, 2));
            scene.Click(new Vector2(0, -1));
            // x 12 lies outside the 10-wide box, so no point is added and no panel update fires,
            // which keeps the count at 2.
            scene.MoveController(new Vector3(12, 5, 2));
            scene.Click(new Vector2(0, -1));
            Assert.Equal(2, panels.Count);
            // East moves to label 2 for the next point.
            scene.Click(new Vector2(1, 0));
            scene.MoveController(new Vector3(6, 1, 3));
            scene.Click(new Vector2(0, -1));

            Assert.Equal(new[] { WidgetType.Volumetry, WidgetType.Volumetry, WidgetType.Volumetry }, widgets);
            // One row per label, with w carrying the label number.
            Vector4[][] array = panels[2];
            Assert.Equal(2, array.Length);
            Assert.Equal(2, array[0].Length);
            Near(new Vector4(2, 3, 1, 1), array[0][0]);
            Near(new Vector4(4, 5, 2, 1), array[0][1]);
            Near(new Vector4(6, 1, 3, 2), Assert.Single(array[1]));

            Volumetry[] volumetries = null;
            Assert.Equal(0, context_scene.GetVolumetry(h, ref volumetries));
            Volumetry first = volumetries[0];
            Assert.Equal(new uint[] { 1, 2 }, new[] { first._label, volumetries[1]._label });
            // Points are named by their place within the label, counting from 1.
            Assert.Equal(new[] { "Volumetry Point 1", "Volumetry Point 2" }, first._volumetry_scripts.ConvertAll(s => s.gameObject.name));
            // The label's points joined one after the other
            Mesh line = first._root_go.GetComponent<MeshFilter>().mesh;
            Assert.Equal(new[] { 0, 1 }, line.GetIndices(0));
            Assert.Equal(first._volumetry_scripts[1].transform.localPosition, line.vertices[1]);

            GameObject point = first._volumetry_scripts[0].gameObject;
            Material material = point.GetComponent<MeshRenderer>().material;
            scene.Touch(point, true);
            // Touching darkens the label-1 colour by half of white; releasing restores it.
            Assert.Equal(Constants.LABEL_COLORS[1] - 0.5f * Color.white, material.GetColor(Constants.SHADER_ID_COLOR));
            scene.Touch(point, false);
            Assert.Equal(Constants.LABEL_COLORS[1], material.GetColor(Constants.SHADER_ID_COLOR));

            scene.Touch(point, true);
            // North on the touched first point deletes it and sends one panel update and one
            // widget update. The remaining point is renamed to 1, and the line keeps a single
            // vertex.
            scene.Click(new Vector2(0, 1));
            Assert.Equal(4, panels.Count);
            Assert.Equal(4, widgets.Count);
            Near(new Vector4(4, 5, 2, 1), Assert.Single(panels[3][0]));
            Assert.Equal("Volumetry Point 1", first._volumetry_scripts[0].gameObject.name);
            Assert.Single(line.vertices);

            // Get, reset, load and delete by label and position
            array = context_scene.GetVolumetryArray(h);
            context_scene.ResetVolumetry(h);
            Assert.Empty(context_scene.GetVolumetryArray(h));
            context_scene.VolumetryLoad(h, array);
            Assert.Equal(array, context_scene.GetVolumetryArray(h));
            // Delete needs both label and position. Label 1 has no point at (6, 1, 3), so nothing
            // changes, while label 2 loses its only point and its row disappears, leaving only
            // label 1's row.
            context_scene.VolumetryDelete(h, 1, new Vector3(6, 1, 3));
            context_scene.VolumetryDelete(h, 2, new Vector3(6, 1, 3));
            Assert.Equal(new[] { array[0] }, context_scene.GetVolumetryArray(h));
            scene.Destroy();
        }
    }
}
