/*
 * Drives an example scene's counter widget through controller moves and trackpad clicks, then
 * checks the per-label position arrays the scene raises, the count objects it keeps, touch
 * darkening, deletion with renumbering, and the get, reset, load and delete calls on the counter
 * array. Both events are subscribed before the widget is activated, so every update from then on
 * is recorded in order.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

using Diva.Example;
using Diva.Interface;
using Diva.Scene.Measure.Counter;
using Diva.Volume;

namespace Diva.Tests
{
    public class CounterTests
    {
        static void Near(Vector3 expected, Vector3 actual)
        {
            // Passes when the two points lie within 0.001 units of each other; the message shows
            // both.
            Assert.True(Vector3.Distance(expected, actual) < 0.001f, expected + " != " + actual);
        }

        static string Number(CountScript count_script)
        {
            // The number a count displays is the Text on its first child.
            return count_script.transform.GetChild(0).GetComponent<Text>().text;
        }

        /// <summary>
        /// South adds counts to the current label (none outside the box), East moves to the next
        /// label, touching darkens a count, North on it deletes it and renumbers its label; then
        /// the load, get, delete and reset round trips.
        /// </summary>
        [Fact]
        public void ControllerCountsByLabelAndArraysRoundTrip()
        {
            // 10 x 8 x 4 voxels, so a controller at x = 12 is outside the volume.
            ExampleScene scene = VolumeFiles.LoadStack(10, 8, 4, (x, y, z) => x);
            var context_scene = scene._startup._context_scene;
            RenderResourceHandle h = scene._startup._render_resource_handle;
            List<Vector3[][]> panels = new List<Vector3[][]>();
            List<WidgetType> widgets = new List<WidgetType>();
            context_scene.OnCounterPanelUpdate += (rrh, a) => panels.Add(a);
            context_scene.OnUpdateWidgetPanelData += (rrh, w) => widgets.Add(w);
            context_scene.SetActiveWidget(h, WidgetType.Counter);

            // The middle point lies past the width of 10 and must add nothing; the other two go to
            // the starting label, 1.
            foreach (Vector3 point in new[] { new Vector3(1, 2, 3), new Vector3(12, 2, 3), new Vector3(5, 5, 1) })
            {
                scene.MoveController(point);
                scene.Click(new Vector2(0, -1));
            }
            // East (1, 0) moves to label 2, so the next count lands there.
            scene.Click(new Vector2(1, 0));
            scene.MoveController(new Vector3(7, 1, 2));
            scene.Click(new Vector2(0, -1));

            Assert.Equal(new[] { WidgetType.Counter, WidgetType.Counter, WidgetType.Counter, WidgetType.Counter }, widgets);
            // The last panel update before the delete below; it already holds all three counts.
            Vector3[][] array = panels[3];
            Assert.Equal(Constants.LABEL_COLORS.Length, array.Length);
            Assert.Equal(2, array[1].Length);
            Near(new Vector3(1, 2, 3), array[1][0]);
            Near(new Vector3(5, 5, 1), array[1][1]);
            Near(new Vector3(7, 1, 2), Assert.Single(array[2]));
            // Only labels 1 and 2 hold counts; every other slot, label 0 included, is empty.
            Assert.Equal(Constants.LABEL_COLORS.Length - 2, System.Array.FindAll(array, a => a.Length == 0).Length);

            Count[] counts = null;
            Assert.Equal(0, context_scene.GetCount(h, ref counts));
            List<CountScript> first = counts[1]._count_scripts;
            Assert.Equal(new[] { "1", "2" }, first.ConvertAll(Number));
            CountScript other = Assert.Single(counts[2]._count_scripts);
            // Numbering starts again at 1 in each label.
            Assert.Equal(("1", 2u), (Number(other), other._label));
            Assert.Equal(Constants.LABEL_COLORS[2], other._mesh_renderer.material.GetColor(Constants.SHADER_ID_COLOR));
            Assert.Equal(Constants.LABEL_COLORS[2], scene._master_controller.GetComponent<ControllerWidgetManager>()._icon_colors[(int)ControllerIcon.East]);

            Material material = first[0]._mesh_renderer.material;
            scene.Touch(first[0].gameObject, true);
            Engine.Frame(0.2f);
            // The expected dark colour is the label colour with 0.5 taken from every channel,
            // alpha included; dark holds whatever differs from it.
            Color dark = material.GetColor(Constants.SHADER_ID_COLOR) - (Constants.LABEL_COLORS[1] - 0.5f * Color.white);
            Assert.True(Mathf.Abs(dark.r) + Mathf.Abs(dark.g) + Mathf.Abs(dark.b) + Mathf.Abs(dark.a) < 0.001f, dark.ToString());
            scene.Click(new Vector2(0, 1));
            Assert.Equal(5, panels.Count);
            Assert.Equal(5, widgets.Count);
            Near(new Vector3(5, 5, 1), Assert.Single(panels[4][1]));
            // The remaining count, at (5, 5, 1), is renumbered from 2 to 1.
            Assert.Equal(1, Assert.Single(first)._count_number);
            Assert.Equal("1", Number(first[0]));

            array = context_scene.GetCounterArray(h);
            context_scene.ResetCounter(h);
            Assert.All(context_scene.GetCounterArray(h), Assert.Empty);
            context_scene.CounterLoad(h, array);
            Assert.Equal(array, context_scene.GetCounterArray(h));
            // Deleting looks only under the given label: label 1 holds nothing at label 2's point,
            // while label 2's count is still found with the position 0.005 off in z.
            context_scene.CounterDelete(h, 1, array[2][0]);
            context_scene.CounterDelete(h, 2, array[2][0] + new Vector3(0, 0, 0.005f));
            Assert.Empty(context_scene.GetCounterArray(h)[2]);
            Assert.Single(context_scene.GetCounterArray(h)[1]);
            scene.Destroy();
        }
    }
}
