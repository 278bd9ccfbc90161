/*
 * Draws rulers with controller clicks and touches on a loaded 10×8×4 stack, recording every ruler
 * panel array and widget panel event. It then checks the load, get, delete and reset calls on
 * ContextScene. Near compares point arrays, allowing a distance of 0.001 per point.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;

using Diva.Example;
using Diva.Interface;
using Diva.Scene.Measure.Ruler;
using Diva.Volume;

namespace Diva.Tests
{
    public class RulerTests
    {
        static void Near(Vector3[] expected, Vector3[] actual)
        {
            Assert.Equal(expected.Length, actual.Length);
            for (int i = 0; i < expected.Length; i++)
                Assert.True(Vector3.Distance(expected[i], actual[i]) < 0.001f, expected[i] + " != " + actual[i]);
        }

        /// <summary>
        /// South adds points (none outside the box), West undoes the last, East keeps the ruler,
        /// North elsewhere cancels the one in progress; touching a line shows its length and North
        /// on it deletes the ruler; then the load, get, delete and reset round trips.
        /// </summary>
        [Fact]
        public void ControllerDrawsRulersAndArraysRoundTrip()
        {
            ExampleScene scene = VolumeFiles.LoadStack(10, 8, 4, (x, y, z) => x);
            var context_scene = scene._startup._context_scene;
            RenderResourceHandle h = scene._startup._render_resource_handle;
            List<Vector3[][]> panels = new List<Vector3[][]>();
            List<WidgetType> widgets = new List<WidgetType>();
            context_scene.OnRulerPanelUpdate += (rrh, a) => panels.Add(a);
            context_scene.OnUpdateWidgetPanelData += (rrh, w) => widgets.Add(w);
            context_scene.SetActiveWidget(h, WidgetType.Ruler);

            // The third point, at x = 12, is outside the 10-wide box and is not added, leaving (1,
            // 1, 1), (4, 5, 1) and (4, 5, 3).
            foreach (Vector3 point in new[] { new Vector3(1, 1, 1), new Vector3(4, 5, 1), new Vector3(12, 5, 1), new Vector3(4, 5, 3) })
            {
                scene.MoveController(point);
                scene.Click(new Vector2(0, -1));
            }
            // No ruler is finished yet, so nothing has been published.
            Assert.Empty(panels);
            scene.Click(new Vector2(-1, 0));
            // West drops (4, 5, 3), and East keeps the two-point ruler, which is 5 long (the
            // square root of 3² + 4²).
            scene.Click(new Vector2(1, 0));
            scene.MoveController(new Vector3(2, 2, 2));
            // Two points of a second ruler are placed at (2, 2, 2), and North away from any line
            // then cancels that ruler.
            scene.Click(new Vector2(0, -1));
            scene.Click(new Vector2(0, -1));
            scene.Click(new Vector2(0, 1));

            Assert.Equal(new[] { WidgetType.Ruler }, widgets);
            Near(new[] { new Vector3(1, 1, 1), new Vector3(4, 5, 1) }, Assert.Single(panels[0]));
            RulerSegment[] segments = null;
            Assert.Equal(0, context_scene.GetRulers(h, ref segments));
            LineScript line = Assert.Single(Assert.Single(segments)._line_scripts);
            Assert.Equal(5.0f, line._line_length, 3);
            // The cancelled ruler leaves no segment in progress.
            Assert.Null(context_scene._render_volumes[h._system_id]._measure_instance._ruler_instance._current_segment);

            ControllerWidgetManager widget_manager = scene._master_controller.GetComponent<ControllerWidgetManager>();
            Material material = line.GetComponent<MeshRenderer>().material;
            scene.Touch(line.gameObject, true);
            Assert.Equal(Color.green, material.GetColor(Constants.SHADER_ID_COLOR));
            // The centre text shows the length with two decimals, "5.00".
            Assert.Equal(line._line_length.ToString("F2"), widget_manager._centre_text);
            scene.Touch(line.gameObject, false);
            Assert.Equal(Color.grey, material.GetColor(Constants.SHADER_ID_COLOR));
            Assert.Equal("", widget_manager._centre_text);

            scene.Touch(line.gameObject, true);
            scene.Click(new Vector2(0, 1));
            // North on the touched line deletes the ruler, so the second publish is empty.
            Assert.Empty(panels[1]);
            Assert.Equal(2, widgets.Count);

            Vector3[][] rulers = { new[] { new Vector3(0, 0, 0), new Vector3(3, 4, 0), new Vector3(3, 4, 2) }, new[] { new Vector3(1, 1, 1), new Vector3(2, 1, 1) } };
            context_scene.RulerLoad(h, rulers);
            Assert.Equal(rulers, context_scene.GetRulerArray(h));
            context_scene.GetRulers(h, ref segments);
            // The first loaded ruler runs 5 and then 2, 7 in all.
            Assert.Equal(7.0f, segments[0]._length, 3);
            // A point 0.005 from the first ruler's end selects that ruler for deletion, leaving
            // only the second.
            context_scene.RulerDelete(h, new Vector3(3, 4, 2.005f));
            Assert.Equal(new[] { rulers[1] }, context_scene.GetRulerArray(h));
            context_scene.ResetRuler(h);
            Assert.Empty(context_scene.GetRulerArray(h));
            scene.Destroy();
        }
    }
}
