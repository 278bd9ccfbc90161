/*
 * Loads the volume given on the command line into the example scene and prints its size, sample
 * format and placement in the scene. It then picks the projections tool, runs frames until the
 * overlay texture shows any red, and prints that value and the orientation label's text. The exit
 * code is 2 for a wrong argument count, 1 when loading fails or times out, and 0 otherwise.
 */
using System;
using System.Linq;
using UnityEngine;

using Diva.Interface;
using Diva.Scene.View.OrientationLabel;
using Diva.Volume;
using Diva.Widgets;

namespace Diva.Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Exactly one path is accepted; anything else prints the usage line and exits with 2.
            if (args.Length != 1)
            {
                Console.WriteLine("usage: dotnet run --project example -- PATH (a .tif stack, a folder of .tif files, .dcm files or a folder of them)");
                return 2;
            }
            ExampleScene scene = ExampleScene.Build(args[0]);
            // RunUntilLoaded runs at most its default 2000 frames. It returns false both on a
            // failed load and on a timeout, and the status printed tells which.
            if (!scene.RunUntilLoaded())
            {
                Console.WriteLine("Could not load " + args[0] + ": " + scene._startup._load_status);
                return 1;
            }
            VolumeData v = scene._startup._volume._volume_data;
            Console.WriteLine("Loaded " + args[0]);
            Console.WriteLine("  size: " + v._width + " x " + v._height + " x " + v._depth);
            Console.WriteLine("  channels: " + v._number_of_channels + ", bits: " + v._bits_per_sample + ", frames: " + v._number_of_frames);
            // The render volume is looked up in the context scene by the system id of the handle
            // that the start produced.
            Scene.RenderVolume<Volume.Volume> render_volume = scene._startup._context_scene._render_volumes[scene._startup._render_resource_handle._system_id];
            Scene.RenderVolumeInfo info = render_volume._render_volume_info;
            Console.WriteLine("  scene: handle " + scene._startup._render_resource_handle._system_id + ", box " + info._surrounding_box.localScale + ", orientation " + info._volume_orientation + ", patient position " + info._patient_position + ", rotation " + info._surrounding_box.parent.rotation.eulerAngles);

            // The projections tool, as the widget menu picks it: the start then computes the
            // projection from the controller's pose and puts it on the overlay texture.
            scene._startup._context_scene.SetActiveWidget(scene._startup._render_resource_handle, WidgetType.Projections);
            GameObject overlay = render_volume._view_instance._projections_instance._projection_overlay_widget_go;
            Texture texture = overlay.GetComponent<ProjectionOverlayInstance>()._projection.material.GetTexture(Constants.SHADER_ID_MAIN_TEX);
            float brightest = 0.0f;
            // The loop stops on the first frame in which any pixel has red above zero. After 500
            // frames without one, it ends with brightest still 0.
            for (int i = 0; i < 500 && brightest == 0.0f; i++)
            {
                Engine.Frame(0.02f);
                System.Threading.Thread.Sleep(5);
                // Max takes the red channel over every pixel of the overlay texture as it stands
                // after this frame.
                brightest = ((Texture2D)texture).GetPixels().Max(c => c.r);
            }
            Console.WriteLine("  projection on the overlay: " + texture.width + " x " + texture.height + ", brightest red " + brightest);
            // The label text is read from the first child of the orientation label's root object.
            Console.WriteLine("  orientation label: " + render_volume._view_instance._orientation_label_instance._root_gameobject.transform.GetChild(0).GetComponent<OrientationLabelScript>()._text.text);
            return 0;
        }
    }
}
